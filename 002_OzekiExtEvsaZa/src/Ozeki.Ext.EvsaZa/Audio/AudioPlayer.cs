using Ozeki.Ext.EvsaZa.Core;

namespace Ozeki.Ext.EvsaZa.Audio;

/// <summary>Plays the host's sound on the viewer.</summary>
public sealed class AudioPlayer : IDisposable
{
    public void Add(AudioPacket packet) { }
    public void Stop() { }
    public void Dispose() { }
}
