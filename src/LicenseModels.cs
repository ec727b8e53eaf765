/*
 * Defines the JSON shapes of a license: the envelope on disk carries format version, algorithm,
 * key id, a Base64 payload and a Base64 signature, and the payload decodes to LicenseInfo JSON.
 * JsonPropertyName attributes pin the wire names, so renaming a C# property leaves the format
 * unchanged while editing an attribute stops existing files from reading back. LicenseSigner and
 * LicenseVerifier both go through LicenseJson.Options.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Melritia.Infrastructure.Licensing;

/// <summary>授权外壳：磁盘上的 lic 文件内容（公开部分，不敏感）。</summary>
public sealed class LicenseEnvelope
{
    /// <summary>
    /// Format version; it defaults to 1 and LicenseVerifier does not check it.
    /// </summary>
    [JsonPropertyName("v")] public int V { get; set; } = 1;
    /// <summary>
    /// LicenseVerifier rejects any value other than this exact string.
    /// </summary>
    [JsonPropertyName("alg")] public string Alg { get; set; } = "sm2-with-sm3";
    /// <summary>
    /// Selects the public key from LicenseVerifier.TrustedKeys; an unknown value fails
    /// verification.
    /// </summary>
    [JsonPropertyName("kid")] public string Kid { get; set; } = "";
    /// <summary>payload = Base64 of UTF-8 JSON(LicenseInfo)。</summary>
    [JsonPropertyName("payload")] public string Payload { get; set; } = "";
    /// <summary>Base64 of SM2 signature over the raw payload UTF-8 bytes.</summary>
    [JsonPropertyName("sig")] public string Sig { get; set; } = "";
}

/// <summary>授权载荷（签发与校验共用字段）。</summary>
public sealed class LicenseInfo
{
    /// <summary>机器码绑定。历史授权可能为空。</summary>
    [JsonPropertyName("machineCode")] public string MachineCode { get; set; } = "";
    [JsonPropertyName("customer")] public string Customer { get; set; } = "";
    [JsonPropertyName("serial")] public string Serial { get; set; } = "";
    /// <summary>
    /// Times are written with their offset, so comparisons after reading work on instants, not on
    /// local clock readings.
    /// </summary>
    [JsonPropertyName("issuedAt")] public DateTimeOffset IssuedAt { get; set; }
    [JsonPropertyName("notBefore")] public DateTimeOffset NotBefore { get; set; }
    [JsonPropertyName("expireAt")] public DateTimeOffset ExpireAt { get; set; }
    /// <summary>授期文本，例如 "使用天数：400（2026-08-25-2027-09-29）"。</summary>
    [JsonPropertyName("periodText")] public string PeriodText { get; set; } = "";
    [JsonPropertyName("seats")] public int Seats { get; set; } = 1;
    [JsonPropertyName("features")] public string[]? Features { get; set; }
    [JsonPropertyName("issuedBy")] public string IssuedBy { get; set; } = "Melritia";
    [JsonPropertyName("remark")] public string? Remark { get; set; }
}

/// <summary>全局 JSON 序列化选项：属性名按字段原样（不做 camelCase 转换）。</summary>
public static class LicenseJson
{
    /// <summary>
    /// With a null naming policy the names from the attributes are used unchanged.
    /// </summary>
    public static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = null,
    };
}
