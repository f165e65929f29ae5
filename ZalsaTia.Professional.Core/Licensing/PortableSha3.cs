using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Macs;
using Org.BouncyCastle.Crypto.Parameters;

namespace ZalsaTia.Professional.Core.Licensing;

/// <summary>
/// SHA3 through BouncyCastle, so it works where the operating system offers no SHA3.
/// </summary>
public static class PortableSha3
{
    /// <summary>
    /// HMAC-SHA3-256 of the data under the key: 32 bytes.
    /// </summary>
    public static byte[] Hmac256(byte[] key, byte[] data)
    {
        ArgumentNullException.ThrowIfNull(key);
        ArgumentNullException.ThrowIfNull(data);

        var hmac = new HMac(new Sha3Digest(256));
        hmac.Init(new KeyParameter(key));
        hmac.BlockUpdate(data, 0, data.Length);
        var result = new byte[hmac.GetMacSize()];
        hmac.DoFinal(result, 0);
        return result;
    }
}
