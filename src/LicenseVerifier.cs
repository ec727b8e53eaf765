/*
 * Checks a license's text offline and reports the first failing step as a VerifyResult with a
 * reason code or message. The steps run in a fixed order: envelope JSON, algorithm name, trusted
 * key by kid, Base64 payload, SM2 signature over the decoded bytes, then payload JSON, machine
 * binding and validity window. The payload content is interpreted only after its signature
 * matches, and Info is set only when every check passes. PayloadHash derives the SM3 fingerprint
 * of the payload for the ledger.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.Json;

namespace Melritia.Infrastructure.Licensing;

/// <summary>验签结果。</summary>
public readonly record struct VerifyResult(bool Ok, string Reason, LicenseInfo? Info, string Kid = "");

/// <summary>授权校验器（离线验签）。入参由调用方注入（本类不读盘）。</summary>
public static class LicenseVerifier
{
    /// <summary>可信公钥集合（kid → Hex）。0.2.0 内置一个 LIC-2026。</summary>
    public static readonly Dictionary<string, string> TrustedKeys = new() { [BuiltinPublicKey.Kid] = BuiltinPublicKey.Hex };

    /// <summary>验签：解析 JSON → 校验 alg → 查公钥 → Base64 → SM2 验签 → 机器码绑定与有效期校验。</summary>
    public static VerifyResult Verify(string content, string currentMachineCode)
    {
        LicenseEnvelope? env;
        try { env = JsonSerializer.Deserialize<LicenseEnvelope>(content, LicenseJson.Options); }
        catch (Exception ex) { return new VerifyResult(false, "文件不是合法授权：" + ex.Message, null); }
        // A JSON literal null deserializes to null instead of throwing, hence this separate check.
        if (env is null) return new VerifyResult(false, "文件不是合法授权：空 JSON", null);

        if (env.Alg != "sm2-with-sm3") return new VerifyResult(false, "ALG_NOT_SUPPORTED", null, env.Kid);
        if (!TrustedKeys.TryGetValue(env.Kid, out var pub)) return new VerifyResult(false, "KEY_UNKNOWN", null, env.Kid);

        byte[] payloadRaw;
        // A blank payload becomes zero bytes instead of an error, so it fails later at the
        // signature check or the payload parse.
        try { payloadRaw = string.IsNullOrWhiteSpace(env.Payload) ? Array.Empty<byte>() : Convert.FromBase64String(env.Payload.Trim()); }
        catch (FormatException ex) { return new VerifyResult(false, "文件不是合法授权：" + ex.Message, null, env.Kid); }
        // Sm2.Verify returns false for malformed keys or signatures instead of throwing, so all of
        // these end as SIGNATURE_INVALID.
        var okSig = Sm2.Verify(pub, payloadRaw, env.Sig);
        if (!okSig) return new VerifyResult(false, "SIGNATURE_INVALID", null, env.Kid);

        LicenseInfo? info;
        try { info = JsonSerializer.Deserialize<LicenseInfo>(Encoding.UTF8.GetString(payloadRaw), LicenseJson.Options); }
        catch (Exception ex) { return new VerifyResult(false, "授权内容无法解析：" + ex.Message, null, env.Kid); }
        if (info is null) return new VerifyResult(false, "授权内容无法解析：空 JSON", null, env.Kid);

        // 历史授权可能未绑定机器码（为空），此时不做机器码比对
        var boundCode = MachineCode.Normalize(info.MachineCode);
        // Both sides are normalized, so prefix and case differences don't count; e.g. a bound
        // "ABC" matches a current "mc-abc".
        if (boundCode.Length > 0 &&
            !string.Equals(boundCode, MachineCode.Normalize(currentMachineCode), StringComparison.Ordinal))
            return new VerifyResult(false, "MACHINE_MISMATCH", null, env.Kid);

        var now = DateTimeOffset.Now;
        // NotBefore is inclusive and ExpireAt exclusive: at exactly ExpireAt the result is
        // EXPIRED.
        if (now < info.NotBefore) return new VerifyResult(false, "NOT_YET_VALID", null, env.Kid);
        if (now >= info.ExpireAt) return new VerifyResult(false, "EXPIRED", null, env.Kid);

        return new VerifyResult(true, "OK", info, env.Kid);
    }

    /// <summary>payload 原始字节的 SM3 Hex（授权台账记录文件指纹）。</summary>
    public static string PayloadHash(string content)
    {
        try
        {
            // Bad JSON, a null payload or invalid Base64 all end in the empty string instead of an
            // exception; success gives 64 lowercase hex digits.
            var o = JsonSerializer.Deserialize<LicenseEnvelope>(content, LicenseJson.Options);
            if (o is null) return "";
            return Sm2.ToHex(Sm2.Hash(Convert.FromBase64String(o.Payload.Trim())));
        }
        catch { return ""; }
    }
}
