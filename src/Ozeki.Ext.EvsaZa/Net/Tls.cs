using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Newtonsoft.Json;
using Ozeki.Ext.EvsaZa.Core;

namespace Ozeki.Ext.EvsaZa.Net;

/// <summary>
/// TLS on every EvsaZa connection. The server side uses one self-signed certificate kept at
/// <see cref="AppPaths.CertificateFile"/>. Clients trust it on first use: the first certificate a host
/// (an address:port, or a host ID over a relay or UDP) shows is kept in known-hosts.json in the data
/// folder, and a different one from the same host later is refused.
/// </summary>
public static class Tls
{
    private static readonly object Sync = new();
    private static X509Certificate2? _certificate;

    /// <summary>
    /// The pin key is the name as given plus the remote port, for example "myhost:35800". The same
    /// name on another port is pinned separately.
    /// </summary>
    public static Task<SslStream> ConnectAsync(TcpClient client, string targetHost, CancellationToken ct)
        => ConnectOverStreamAsync(client.GetStream(), targetHost, ct,
            targetHost + ":" + ((IPEndPoint)client.Client.RemoteEndPoint!).Port);

    public static async Task<SslStream> ConnectOverStreamAsync(Stream stream, string targetHost, CancellationToken ct,
        string? knownHost = null)
    {
        // leaveInnerStreamOpen is false, so disposing the SslStream also disposes the stream
        // beneath it.
        var ssl = new SslStream(stream, false);
        try
        {
            await ssl.AuthenticateAsClientAsync(new SslClientAuthenticationOptions
            {
                TargetHost = targetHost,
                EnabledSslProtocols = SslProtocols.None,
                RemoteCertificateValidationCallback = (_, certificate, _, _) => IsKnownHost(knownHost ?? targetHost, certificate)
            }, ct).ConfigureAwait(false);
            return ssl;
        }
        catch
        {
            await ssl.DisposeAsync().ConfigureAwait(false);
            throw;
        }
    }

    public static Task<SslStream> AcceptAsync(TcpClient client, CancellationToken ct)
        => AcceptOverStreamAsync(client.GetStream(), ct);

    public static async Task<SslStream> AcceptOverStreamAsync(Stream stream, CancellationToken ct)
    {
        var ssl = new SslStream(stream, false);
        try
        {
            await ssl.AuthenticateAsServerAsync(new SslServerAuthenticationOptions
            {
                ServerCertificate = Certificate,
                ClientCertificateRequired = false,
                EnabledSslProtocols = SslProtocols.None
            }, ct).ConfigureAwait(false);
            return ssl;
        }
        catch
        {
            await ssl.DisposeAsync().ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>Pins the first certificate seen from a host and accepts only that one from it later.</summary>
    private static bool IsKnownHost(string host, X509Certificate? certificate)
    {
        if (certificate is null) return false;
        // The thumbprint is the SHA-256 of the raw certificate bytes, as 64 hex characters.
        var thumbprint = Convert.ToHexString(SHA256.HashData(certificate.GetRawCertData()));
        var file = AppPaths.KnownHostsFile;
        // The lock keeps read-modify-write of the file whole within this process. A file that
        // deserializes to null is treated as empty.
        lock (Sync)
        {
            var known = File.Exists(file)
                ? JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(file)) ?? new()
                : new Dictionary<string, string>();
            if (known.TryGetValue(host, out var pinned))
            {
                if (pinned == thumbprint) return true;
                Log.Warn($"The TLS certificate of {host} is not the one it showed before; the connection is refused. " +
                    $"If that host was set up anew, remove its entry from {file}.");
                return false;
            }
            // First contact: the thumbprint is stored and the connection accepted.
            known[host] = thumbprint;
            File.WriteAllText(file, JsonConvert.SerializeObject(known, Formatting.Indented));
            return true;
        }
    }

    private static X509Certificate2 Certificate
    {
        get
        {
            lock (Sync)
            {
                // Created or loaded once per process, on first use by the server side.
                return _certificate ??= LoadOrCreate();
            }
        }
    }

    private static X509Certificate2 LoadOrCreate()
    {
        var file = AppPaths.CertificateFile;
        if (File.Exists(file))
        {
            try
            {
                var stored = X509CertificateLoader.LoadPkcs12FromFile(file, null);
                // A certificate without a private key, or one that has expired, is replaced by a
                // new one below.
                if (stored.HasPrivateKey && stored.NotAfter > DateTime.Now) return stored;
            }
            catch (Exception ex)
            {
                Log.Warn("Stored TLS certificate could not be loaded, creating a new one: " + ex.Message);
            }
        }
        using var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=EvsaZa Host", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        // Backdated one day so a peer whose clock runs slightly behind still sees it as valid. It
        // lasts ten years.
        using var created = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(10));
        var pfx = created.Export(X509ContentType.Pfx);
        // A new certificate has a new thumbprint, so clients that pinned the old one will refuse
        // this host until their entry is removed.
        File.WriteAllBytes(file, pfx);
        Log.Info("Created the host's TLS certificate at " + file + ".");
        // Reloaded from the PFX bytes so the returned certificate carries the exported private
        // key, which SslStream needs on Windows.
        return X509CertificateLoader.LoadPkcs12(pfx, null);
    }
}
