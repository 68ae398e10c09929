using System.Security.Cryptography;

namespace Ozeki.Ext.EvsaZa.Base;

public static class ByteUtils
{
    /// <summary>
    /// Each character is drawn uniformly from this set by the cryptographic generator.
    /// </summary>
    private const string TokenAlphabet = "abcdefghijkmnpqrstuvwxyzABCDEFGHJKLMNPQRSTUVWXYZ23456789";

    /// <summary>A random token of letters and digits, without look-alike characters.</summary>
    public static string RandomToken(int length)
        => RandomNumberGenerator.GetString(TokenAlphabet, length);
}
