/*
 * Turns a SignRequest into a signed license. Sign builds the info through BuildInfo, which
 * normalizes the machine code, trims text and stamps the issue time. It then serializes the info
 * to UTF-8 JSON, signs those exact bytes with Sm2 and Base64-encodes the same bytes as the
 * payload. Serialize then writes the envelope as JSON. The verifier checks the decoded payload
 * bytes instead of re-serializing, so JSON formatting here cannot affect verification.
 */
using System;
using System.Text.Json;

namespace Melritia.Infrastructure.Licensing;

/// <summary>授权签发请求。</summary>
public sealed class SignRequest
{
    /// <summary>
    /// BuildInfo runs this through MachineCode.Normalize, so "mc-abc" and "ABC" produce the same
    /// binding.
    /// </summary>
    public string MachineCode { get; set; } = "";
    public string Customer { get; set; } = "";
    public string Serial { get; set; } = "";
    public DateTimeOffset NotBefore { get; set; }
    public DateTimeOffset ExpireAt { get; set; }
    /// <summary>
    /// Blank text lets BuildInfo derive one from the dates.
    /// </summary>
    public string PeriodText { get; set; } = "";
    /// <summary>
    /// Must name a key LicenseVerifier trusts whose public half matches privateHex, otherwise
    /// verification fails with KEY_UNKNOWN or SIGNATURE_INVALID.
    /// </summary>
    public string Kid { get; set; } = BuiltinPublicKey.Kid;
    public int Seats { get; set; } = 1;
    public string IssuedBy { get; set; } = "Melritia";
    public string? Remark { get; set; }
}

/// <summary>授权签发器（供离线生成台 / 命令行工具 / 服务端 复用）。</summary>
public static class LicenseSigner
{
    /// <summary>构建 LicenseInfo（机器码规范化、签发时间 now）。</summary>
    public static LicenseInfo BuildInfo(SignRequest req) => new()
    {
        MachineCode = MachineCode.Normalize(req.MachineCode),
        Customer = req.Customer.Trim(),
        Serial = req.Serial.Trim(),
        IssuedAt = DateTimeOffset.Now,
        NotBefore = req.NotBefore,
        ExpireAt = req.ExpireAt,
        PeriodText = string.IsNullOrWhiteSpace(req.PeriodText) ? PeriodText(ExpireByMonths(req.NotBefore, 1) == req.ExpireAt ? 1 : 0) : req.PeriodText.Trim(),
        Seats = req.Seats,
        IssuedBy = req.IssuedBy,
        Remark = req.Remark,
        Features = null
    };

    /// <summary>notBefore 当天零点起算 months 个月后的到期时间。</summary>
    public static DateTimeOffset ExpireByMonths(DateTimeOffset notBefore, int months) =>
        new DateTimeOffset(notBefore.Year, notBefore.Month, notBefore.Day, 0, 0, 0, DateTimeOffset.Now.Offset).AddMonths(months);

    /// <summary>把授期月数转成展示文本。</summary>
    public static string PeriodText(int months) => months switch
    {
        3 => "按季：79 元/季度（2026-一、二、三月）",
        6 => "半年：129 元/半年（2026-一至六月）",
        12 => "一年：199 元/年（全年 12 个月）",
        _ => "自定义 " + months + " 个月"
    };

    /// <summary>签发 lic 字符串（严格顺序：序列化 payload → SM2 签名）。</summary>
    public static (LicenseEnvelope Envelope, LicenseInfo Info) Sign(string privateHex, SignRequest req)
    {
        // With a blank PeriodText, BuildInfo writes "自定义 1 个月" when ExpireAt equals midnight of
        // the NotBefore day plus one month in the current offset, else "自定义 0 个月"; AddMonths
        // clamps the day, so a start on the 31st lands on the last day of a shorter month.
        var info = BuildInfo(req);
        var json = JsonSerializer.Serialize(info, LicenseJson.Options);
        // These bytes are both signed and Base64-encoded into the payload; any change between
        // those two steps would make the signature fail.
        var payloadRaw = System.Text.Encoding.UTF8.GetBytes(json);
        var sig = Sm2.Sign(privateHex, payloadRaw);

        var env = new LicenseEnvelope
        {
            Kid = req.Kid,
            Payload = Convert.ToBase64String(payloadRaw),
            Sig = sig
        };
        // The info goes back with the envelope so callers can record exactly what was signed,
        // including the generated IssuedAt.
        return (env, info);
    }

    /// <summary>信封文件内容（JSON）。</summary>
    public static string Serialize(LicenseEnvelope env) =>
        JsonSerializer.Serialize(env, LicenseJson.Options);
}
