using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json;

namespace Ozeki.Ext.EvsaZa.Whiteboard;

/// <summary>
/// A drawing surface made of strokes that can be serialized and rendered to PNG.
/// </summary>
public sealed class WhiteboardModel
{
    private readonly object       _sync    = new();
    private readonly List<WhiteboardStroke> _strokes = new();

    /// <summary>Returns a snapshot of all strokes.</summary>
    public IReadOnlyList<WhiteboardStroke> Strokes
    {
        // A copied list lets callers enumerate while strokes are added. The stroke objects
        // themselves are shared.
        get { lock (_sync) return _strokes.ToList(); }
    }

    /// <summary>Starts a new stroke.</summary>
    public WhiteboardStroke BeginStroke(string color, float width, bool erase = false)
    {
        WhiteboardStroke stroke = new WhiteboardStroke { Color = color, Width = width, Erase = erase };
        // The stroke is listed immediately, even with no points. RenderPng skips it until it has
        // at least one.
        lock (_sync) _strokes.Add(stroke);
        return stroke;
    }

    /// <summary>Appends a point to a stroke.</summary>
    public void AddPoint(WhiteboardStroke stroke, float x, float y)
    {
        // Uses the same lock RenderPng takes when copying points, so points should be added only
        // through this method.
        lock (_sync) stroke.Points.Add(new WhiteboardPoint { X = x, Y = y });
    }

    /// <summary>Clears the whiteboard.</summary>
    public void Clear()
    {
        lock (_sync) _strokes.Clear();
    }

    /// <summary>Serializes the whiteboard to JSON bytes.</summary>
    public byte[] ToJson()
    {
        // Serialized under the lock so a concurrent BeginStroke or AddPoint cannot change the list
        // mid-write.
        lock (_sync) return Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(_strokes));
    }

    /// <summary>Deserializes whiteboard data and replaces current content.</summary>
    public void FromJson(byte[] json)
    {
        // Parsing happens outside the lock; only the swap below holds it.
        List<WhiteboardStroke>? strokes = JsonConvert.DeserializeObject<List<WhiteboardStroke>>(Encoding.UTF8.GetString(json));
        // A JSON literal null gives null here and leaves the current strokes untouched.
        if (strokes == null) return;
        lock (_sync)
        {
            _strokes.Clear();
            _strokes.AddRange(strokes);
        }
    }

    /// <summary>Renders the whiteboard to a PNG image of the given size.</summary>
    public byte[] RenderPng(int width, int height, Color background)
    {
        using Bitmap bitmap = new Bitmap(Math.Max(1, width), Math.Max(1, height), PixelFormat.Format32bppArgb);
        using (Graphics graphics = Graphics.FromImage(bitmap))
        {
            graphics.Clear(background);
            graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            foreach (WhiteboardStroke stroke in Strokes)
            {
                if (stroke.Points.Count == 0) continue;
                // Erasing paints the background colour rather than clearing pixels.
                Color strokeColor = stroke.Erase ? background : ColorTranslator.FromHtml(stroke.Color);
                using Pen pen = new Pen(strokeColor, stroke.Width)
                {
                    LineJoin = System.Drawing.Drawing2D.LineJoin.Round,
                    StartCap = System.Drawing.Drawing2D.LineCap.Round,
                    EndCap = System.Drawing.Drawing2D.LineCap.Round,
                };
                PointF[] points;
                // Coordinates are fractions of the image size. For example, x = 0.25 at width 800
                // lands at 200 px.
                lock (_sync) points = stroke.Points.Select(p => new PointF(p.X * width, p.Y * height)).ToArray();
                if (points.Length == 1)
                {
                    // Single tap draws a dot so taps are visible.
                    using SolidBrush brush = new SolidBrush(strokeColor);
                    // The dot is centred on the point. Width 3 at (100, 50) fills a 3×3 ellipse
                    // from (98.5, 48.5).
                    graphics.FillEllipse(brush, points[0].X - stroke.Width / 2f, points[0].Y - stroke.Width / 2f, stroke.Width, stroke.Width);
                }
                else
                {
                    // DrawLines needs at least two points, which is why a single point takes the
                    // dot branch above.
                    graphics.DrawLines(pen, points);
                }
            }
        }

        using MemoryStream ms = new MemoryStream();
        // The Graphics is already disposed here, so all drawing is complete before encoding.
        bitmap.Save(ms, ImageFormat.Png);
        return ms.ToArray();
    }
}
