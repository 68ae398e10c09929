/*
 * Copies a list of file and directory paths into one staging folder per call and writes a JSON
 * manifest there that lists what was copied, so the copies can be handed on and later removed
 * together. Stage resolves each path, gets a free name from UniqueTarget, copies a file directly
 * or a whole tree through CopyDirectory, and records each success. Cleanup deletes the folder the
 * manifest names.
 */
using Newtonsoft.Json;
using Ozeki.Ext.EvsaZa.Core;

namespace Ozeki.Ext.EvsaZa.ClipboardFile;

public static class ClipboardFileStager
{
    private const string ManifestFileName = "manifest.json";

    public static ClipboardFileManifest Stage(IEnumerable<string> paths, string? stagingRoot = null)
    {
        // With no root given, a new GUID subfolder ("N" format, 32 hex digits) keeps separate
        // calls apart.
        var root = stagingRoot ?? Path.Combine(AppPaths.DataDirectory, "clipboard-stage", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(root);
        var manifest = new ClipboardFileManifest { StagingDirectory = root };
        foreach (var source in paths)
        {
            // A failure on one path is logged and skipped. Paths that are neither a file nor a
            // directory are skipped without a log entry, so the manifest lists only what was
            // copied.
            try
            {
                var full = Path.GetFullPath(source);
                if (File.Exists(full))
                {
                    var info = new FileInfo(full);
                    var target = UniqueTarget(root, info.Name);
                    File.Copy(full, target, overwrite: false);
                    manifest.Items.Add(new ClipboardFileItem { Name = Path.GetFileName(target), Size = info.Length, SourcePath = full });
                }
                else if (Directory.Exists(full))
                {
                    var info = new DirectoryInfo(full);
                    var target = UniqueTarget(root, info.Name);
                    CopyDirectory(full, target);
                    manifest.Items.Add(new ClipboardFileItem { Name = Path.GetFileName(target), IsDirectory = true, SourcePath = full });
                }
            }
            catch (Exception ex)
            {
                Log.Warn($"Clipboard file staging failed for {source}: {ex.Message}");
            }
        }
        // This is written after the loop, so it covers every staged item. UniqueTarget keeps this
        // name free for it.
        File.WriteAllText(Path.Combine(root, ManifestFileName), JsonConvert.SerializeObject(manifest, Formatting.Indented));
        Log.Info($"Staged {manifest.Items.Count} clipboard file item(s) in {root}.");
        return manifest;
    }

    public static void Cleanup(ClipboardFileManifest manifest)
    {
        // Errors are logged at debug level and swallowed, so a failed deletion does not throw.
        try { if (Directory.Exists(manifest.StagingDirectory)) Directory.Delete(manifest.StagingDirectory, recursive: true); }
        catch (Exception ex) { Log.Debug($"Clipboard staging cleanup failed: {ex.Message}"); }
    }

    private static string UniqueTarget(string root, string name)
    {
        var candidate = Path.Combine(root, name);
        // That name is kept for the manifest itself.
        if (!string.Equals(name, ManifestFileName, StringComparison.OrdinalIgnoreCase) && !File.Exists(candidate) && !Directory.Exists(candidate)) return candidate;
        var stem = Path.GetFileNameWithoutExtension(name);
        var extension = Path.GetExtension(name);
        // For "report.txt" this tries "report (1).txt" through "report (999).txt". If all of those
        // are taken, it returns the original path, which may already exist.
        for (var i = 1; i < 1000; i++)
        {
            candidate = Path.Combine(root, $"{stem} ({i}){extension}");
            if (!File.Exists(candidate) && !Directory.Exists(candidate)) return candidate;
        }
        return Path.Combine(root, name);
    }

    private static void CopyDirectory(string source, string destination)
    {
        Directory.CreateDirectory(destination);
        foreach (var file in Directory.EnumerateFiles(source))
            File.Copy(file, Path.Combine(destination, Path.GetFileName(file)), overwrite: true);
        foreach (var directory in Directory.EnumerateDirectories(source))
            CopyDirectory(directory, Path.Combine(destination, Path.GetFileName(directory)));
    }
}
