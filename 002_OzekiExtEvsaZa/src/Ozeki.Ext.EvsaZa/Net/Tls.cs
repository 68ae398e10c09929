using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Ozeki.Ext.EvsaZa.Core;

namespace Ozeki.Ext.EvsaZa.Net;

/// <summary>
/// TLS on every EvsaZa connection. The server side uses one self-signed certificate kept at
/// <see cref="AppPaths.CertificateFile"/>; clients accept it, since hosts are proven by their password
/// and relays only forward encrypted bytes.
/// </summary>
public static class Tls
{
    private static readonly object Sync = new();
    private static X509Certificate2? _certificate;

    public static Task<SslStream> ConnectAsync(TcpClient client, string targetHost, CancellationToken ct)
        => ConnectOverStreamAsync(client.GetStream(), targetHost, ct);

    public static async Task<SslStream> ConnectOverStreamAsync(Stream stream, string targetHost, CancellationToken ct)
    {
        var ssl = new SslStream(stream, false);
        try
        {
            await ssl.AuthenticateAsClientAsync(new SslClientAuthenticationOptions
            {
                TargetHost = targetHost,
                EnabledSslProtocols = SslProtocols.None,
                RemoteCertificateValidationCallback = (_, _, _, _) => true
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

    private static X509Certificate2 Certificate
    {
        get
        {
            lock (Sync)
            {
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
                if (stored.HasPrivateKey && stored.NotAfter > DateTime.Now) return stored;
            }
            catch (Exception ex)
            {
                Log.Warn("Stored TLS certificate could not be loaded, creating a new one: " + ex.Message);
            }
        }
        using var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=EvsaZa Host", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        using var created = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(10));
        var pfx = created.Export(X509ContentType.Pfx);
        File.WriteAllBytes(file, pfx);
        Log.Info("Created the host's TLS certificate at " + file + ".");
        return X509CertificateLoader.LoadPkcs12(pfx, null);
    }
}
