// 替身：WMI 对象（System.Management.ManagementObject）。
// 非 Windows 构建时编入，仅含 MachineCode 调用的成员；VolumeSerialNumber 取本机 /etc/machine-id 前 8 位，无则为 null。
using System.IO;

namespace System.Management;

internal sealed class ManagementObject
{
    private string? _serial;

    public ManagementObject(string path) { }

    public void Get()
    {
        var id = File.Exists("/etc/machine-id") ? File.ReadAllText("/etc/machine-id").Trim() : "";
        _serial = id.Length >= 8 ? id[..8].ToUpperInvariant() : null;
    }

    public object? this[string name] => name == "VolumeSerialNumber" ? _serial : null;
}
