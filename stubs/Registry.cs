// 替身：Windows 注册表（Microsoft.Win32.Registry / RegistryKey）。
// 非 Windows 构建时编入，仅含 MachineCode 调用的成员；值取自本机（OS 描述、处理器），其余名称返回 null。
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace Microsoft.Win32;

internal static class Registry
{
    public static readonly RegistryKey LocalMachine = new();
}

internal sealed class RegistryKey : IDisposable
{
    /// <summary>
    /// Any name gives back this same key and never null, whereas the real OpenSubKey returns null
    /// for a missing subkey.
    /// </summary>
    public RegistryKey? OpenSubKey(string name) => this;

    public object? GetValue(string name) => name switch
    {
        "ProductName" => RuntimeInformation.OSDescription,
        "ProcessorNameString" => CpuModel() ?? RuntimeInformation.ProcessArchitecture.ToString(),
        _ => null
    };

    private static string? CpuModel() => File.Exists("/proc/cpuinfo")
        ? File.ReadLines("/proc/cpuinfo").FirstOrDefault(l => l.StartsWith("model name"))?.Split(':', 2)[1].Trim()
        : null;

    public void Dispose() { }
}
