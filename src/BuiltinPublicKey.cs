namespace Melritia.Infrastructure.Licensing;

/// <summary>内置 SM2 公钥（0.2.0 默认内置一个 LIC-2026）。</summary>
public static class BuiltinPublicKey
{
    /// <summary>表头的 kid（与 lic 信封中 kid 字段名一致）。</summary>
    public const string Kid = "LIC-2026";

    /// <summary>含 04 前缀的未压缩 Hex 公钥（65 字节）。</summary>
    public const string Hex = "04c1c5372714fca8736ef09fd7ab67dbabe388362aa1d2609ece03f63fa032ff42c7a717e9ab04b6221b32520e4c8a90b0518a3e46ee402dd7b2ba04dbe89857d2";
}
