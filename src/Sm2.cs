/*
 * Wraps BouncyCastle for SM2 signing and verification on the sm2p256v1 curve, SM3 hashing and
 * HMAC-SM3, plus hex and Base32 helpers. Keys travel as hex strings: private keys as 64 digits,
 * public keys as 128 digits without the 04 prefix or 130 with it. The user ID goes into the digest
 * that is signed, so Sign and Verify only agree when both get the same one. LicenseSigner and
 * LicenseVerifier use Sign and Verify; MachineCode and PayloadHash rely on the hash and encoding
 * helpers.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using Org.BouncyCastle.Asn1.GM;
using Org.BouncyCastle.Asn1.X9;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Crypto.Macs;

namespace Melritia.Infrastructure.Licensing;

/// <summary>SM2 工具：签名（sm2-with-sm3）/ 验签 / 密钥对（用于离线生成台）。</summary>
public static class Sm2
{
    /// <summary>
    /// The curve parameters are built once and shared by every key operation.
    /// </summary>
    private static readonly X9ECParameters Domain = GMNamedCurves.GetByName("sm2p256v1");
    private static readonly ECDomainParameters DomainParams =
        new(Domain.Curve, Domain.G, Domain.N, Domain.H, Domain.GetSeed());

    /// <summary>标准 SM2 DefaultUserID：ASCII "1234567812345678"。</summary>
    public static readonly byte[] DefaultUserId = Encoding.UTF8.GetBytes("1234567812345678");

    /// <summary>SM2 密钥对（Hex，不含 04 前缀：私钥 64 hex | 公钥 128 hex）。</summary>
    public sealed record KeyPair(string PrivateHex, string PublicHex);

    /// <summary>生成 SM2 密钥对。</summary>
    public static KeyPair GenerateKeyPair()
    {
        // Generates an EC key pair over the SM2 curve from a fresh SecureRandom.
        var gen = GeneratorUtilities.GetKeyPairGenerator("EC");
        gen.Init(new ECKeyGenerationParameters(DomainParams, new SecureRandom()));
        var pair = gen.GenerateKeyPair();
        var priv = (ECPrivateKeyParameters)pair.Private;
        var pub = (ECPublicKeyParameters)pair.Public;
        // A small private scalar would give fewer than 64 hex digits, hence the left padding. The
        // public point is encoded uncompressed and its leading 04 byte dropped, leaving 128
        // digits.
        return new KeyPair(ToHex(priv.D.ToByteArrayUnsigned()).PadLeft(64, '0'), ToHex(pub.Q.GetEncoded(false)[1..]));
    }

    /// <summary>
    /// 签名（sm2-with-sm3）。
    /// userId=null → 标准 1234567812345678。
    /// userId=用户指定 → 自定义 ID（Za 计算用 UID，验签必须用同一个 userId）——签发端用自定义 ID 时，
    /// 验证端必须从信封拿到 userId 透传进来，否则 Za 不一致验签失败。
    /// </summary>
    public static string Sign(string privateHex, byte[] message, byte[]? userId = null)
    {
        // Sign value 1 makes BigInteger read the bytes as a positive number; FromHex throws on
        // malformed hex.
        var priv = new ECPrivateKeyParameters(new BigInteger(1, FromHex(privateHex)), DomainParams);
        var signer = new SM2Signer();
        signer.Init(true, new ParametersWithID(priv, userId ?? DefaultUserId));
        signer.BlockUpdate(message, 0, message.Length);
        var sig = signer.GenerateSignature();
        return Convert.ToBase64String(sig);
    }

    /// <summary>
    /// 验签（sm2-with-sm3）。
    /// userId=null → 标准 1234567812345678（打包版默认）。
    /// userId≠null → 用信封携带的自定义 ID（自定义 uidHex 模式签发）。
    /// </summary>
    public static bool Verify(string publicHex, byte[] message, string signatureBase64, byte[]? userId = null)
    {
        try
        {
            // A 128-digit key gets the 04 uncompressed prefix; any other length is decoded as
            // given, so the 130-digit built-in key works too.
            var pubHex = publicHex.Length == 128 ? "04" + publicHex : publicHex;
            var pub = new ECPublicKeyParameters(Domain.Curve.DecodePoint(FromHex(pubHex)), DomainParams);
            var signer = new SM2Signer();
            signer.Init(false, new ParametersWithID(pub, userId ?? DefaultUserId));
            signer.BlockUpdate(message, 0, message.Length);
            return signer.VerifySignature(Convert.FromBase64String(signatureBase64));
        }
        catch (Exception ex)
        {
            // Bad hex, an invalid point or bad Base64 all land here, are logged to standard error
            // and count as a failed check.
            Console.Error.WriteLine($"[Sm2.Verify] 异常：{ex.Message}");
            return false;
        }
    }

    /// <summary>SM3 哈希（32 字节）。</summary>
    public static byte[] Hash(byte[] data)
    {
        var digest = new SM3Digest();
        digest.BlockUpdate(data, 0, data.Length);
        // SM3 output is 32 bytes.
        var output = new byte[digest.GetDigestSize()];
        digest.DoFinal(output, 0);
        return output;
    }

    /// <summary>SM3 哈希 Hex 小写。</summary>
    public static string HashHex(string text) => ToHex(Hash(Encoding.UTF8.GetBytes(text)));

    /// <summary>HMAC-SM3（32 字节）。</summary>
    public static byte[] Hmac(byte[] key, byte[] data)
    {
        var mac = new HMac(new SM3Digest());
        mac.Init(new KeyParameter(key));
        mac.BlockUpdate(data, 0, data.Length);
        var output = new byte[mac.GetMacSize()];
        mac.DoFinal(output, 0);
        return output;
    }

    /// <summary>HMAC-SM3 Hex 小写。</summary>
    public static string HmacHex(byte[] key, string text) => ToHex(Hmac(key, Encoding.UTF8.GetBytes(text)));

    /// <summary>每 5 字节 → 8 个 Crockford Base32 字符（10 字节 = 80 bit → 16 字符）。</summary>
    public static string ToBase32(byte[] data)
    {
        // Crockford's alphabet leaves out I, L, O and U so that similar-looking characters don't
        // get confused.
        const string Alphabet = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";
        var sb = new StringBuilder();
        for (int i = 0; i < data.Length; i += 5)
        {
            // Up to five bytes are packed big-endian into 40 bits and emitted as eight 5-bit
            // characters, high bits first. A final chunk shorter than five bytes is not shifted
            // left, so its bits sit at the low end and its leading characters come out as 0.
            long chunk = 0; for (int j = 0; j < 5 && i + j < data.Length; j++) chunk = (chunk << 8) | data[i + j];
            sb.Append(Alphabet[(int)((chunk >> 35) & 0x1F)]);
            sb.Append(Alphabet[(int)((chunk >> 30) & 0x1F)]);
            sb.Append(Alphabet[(int)((chunk >> 25) & 0x1F)]);
            sb.Append(Alphabet[(int)((chunk >> 20) & 0x1F)]);
            sb.Append(Alphabet[(int)((chunk >> 15) & 0x1F)]);
            sb.Append(Alphabet[(int)((chunk >> 10) & 0x1F)]);
            sb.Append(Alphabet[(int)((chunk >> 5) & 0x1F)]);
            sb.Append(Alphabet[(int)(chunk & 0x1F)]);
        }
        return sb.ToString();
    }

    /// <summary>字节 → hex 小写。</summary>
    public static string ToHex(byte[] data) => BitConverter.ToString(data).Replace("-", "").ToLowerInvariant();

    /// <summary>hex 字符串 → 字节。</summary>
    public static byte[] FromHex(string hex) => Convert.FromHexString(hex);
}
