/*
 * Derives a device code from the operating system name, the processor name, a list of network
 * MACs, a check on the C: volume and a value taken from a previously cached code. Collect checks
 * OS and CPU first, then gathers the other three, and on any failed or blank value falls back
 * either to the cached code or to a fixed all-A code marked Degraded. When everything succeeds it
 * hashes a key=value string of the five values with SM3 and encodes the first 10 bytes after
 * "MC-". Normalize yields the comparable form that LicenseSigner and LicenseVerifier use.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Net.NetworkInformation;
using Microsoft.Win32;

namespace Melritia.Infrastructure.Licensing;

/// <summary>设备标识（机器码）。5 个维度 SM3 哈希取前 10 字节 → "MC-" + Base32(80 bit)。</summary>
public static class MachineCode
{
    /// <summary>采集结果。Parts 的私有维度值仅在客户端内存使用（签发服务器只能看到 Code）。</summary>
    public sealed record Result(string Code, IReadOnlyDictionary<string, string> Parts, bool Degraded);

    /// <summary>采集本机机器码。任何单个维度取不到则视为整机不可用（返回 Degraded=true，Code 用固定值兜底）。</summary>
    /// <param name="cachedCode">已有的机器码文件（首行优先）；维度取不到且有缓存时复用缓存。</param>
    public static Result Collect(string? cachedCode = null)
    {
        // The CPU probe runs only after the OS probe succeeded; otherwise cpu is a placeholder
        // marked failed, so the branch below takes the fallback.
        var (os, osDeg) = BuildOs();
        var (cpu, cpuDeg) = osDeg ? ("MC-stub-cpu$" + (cachedCode ?? ""), true) : BuildCpu(os);

        // os 或 cpu 任一失败 → 整机异常（稳态机器码）+ 此时若本地已有合法机器码就回退到本地的（兼容历史授权）
        if (osDeg || cpuDeg)
        {
            // A cached code beginning with MC- in any case is returned normalized, with Degraded
            // false and no parts, e.g. " mc-k3x9 " gives "MC-K3X9"; without one the fixed code MC-
            // plus sixteen A's comes back with Degraded true.
            if (!string.IsNullOrWhiteSpace(cachedCode) && cachedCode.Trim().StartsWith("MC-", StringComparison.OrdinalIgnoreCase))
                return new Result("MC-" + Normalize(cachedCode), new Dictionary<string, string>(), Degraded: false);
            return new Result("MC-" + new string('A', 16), new Dictionary<string, string>(), Degraded: true);
        }

        // os 或 cpu 为空 → 整机异常
        if (string.IsNullOrWhiteSpace(os) || string.IsNullOrWhiteSpace(cpu))
            return new Result("MC-" + new string('A', 16), new Dictionary<string, string>(), Degraded: true);

        // Wrap turns an exception inside these probes into a failed result instead of letting it
        // escape.
        var (mac, macDeg) = Wrap(BuildMacAddrs);
        var (disk, diskDeg) = Wrap(BuildDiskSerials);
        // This value depends only on cachedCode, so without a suitable cached code the collection
        // ends in the fallback below.
        var (machFile, machDeg) = BuildMachineFileHash(cachedCode);

        // 任一维度取不到 → 整机异常
        if (macDeg || diskDeg || machDeg || string.IsNullOrWhiteSpace(mac) || string.IsNullOrWhiteSpace(disk))
        {
            if (!string.IsNullOrWhiteSpace(cachedCode) && cachedCode.Trim().StartsWith("MC-", StringComparison.OrdinalIgnoreCase))
                return new Result("MC-" + Normalize(cachedCode), new Dictionary<string, string>(), Degraded: false);
            return new Result("MC-" + new string('A', 16), new Dictionary<string, string>(), Degraded: true);
        }

        var parts = new Dictionary<string, string>
        {
            ["os"] = os, ["cpu"] = cpu, ["mac"] = mac, ["disk"] = disk, ["mach"] = machFile,
        };
        // The order and spelling of this string determine every code; changing either gives each
        // machine a new code that no longer matches bindings in issued licenses.
        var raw = $"os={os};cpu={cpu};mac={mac};disk={disk};mach={machFile}";
        var h = Sm2.Hash(System.Text.Encoding.UTF8.GetBytes(raw));
        // A full code is therefore 19 characters: the three-character prefix plus 16 Base32
        // characters.
        return new Result("MC-" + Sm2.ToBase32(h[..10]), parts, Degraded: false);
    }

    /// <summary>规范化：去掉 "MC-" 前缀与空格、统一大写。</summary>
    public static string Normalize(string code)
    {
        // Only surrounding whitespace is removed, and one leading MC- is stripped after
        // upper-casing, e.g. " mc-ab12 " gives "AB12"; inner spaces stay.
        if (code is null) return "";
        var s = code.Trim().ToUpperInvariant();
        if (s.StartsWith("MC-")) s = s[3..];
        return s;
    }

    // ---- 5 个维度（取不到则返回 null/空，由调用方判 Degraded）----

    private static (string? Value, bool Degraded) Wrap(Func<(string, bool)> f)
    {
        try { return f(); }
        catch { return (null, true); }
    }

    private static (string Os, bool Degraded) BuildOs()
    {
        try
        {
            using var k = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
            if (k is null) return ("", true);
            // DisplayVersion is read only when ProductName is absent, not when it is present but
            // blank; a blank result counts as success with an empty name, which Collect then
            // rejects.
            var os = k.GetValue("ProductName")?.ToString()
                     ?? k.GetValue("DisplayVersion")?.ToString();
            return (!string.IsNullOrWhiteSpace(os) ? os.Trim() : "", false);
        }
        catch { return ("", true); }
    }

    private static (string Cpu, bool Degraded) BuildCpu(string os)
    {
        string name;
        var trusted = true;
        try
        {
            using var k = Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\CentralProcessor\0");
            // The trimmed registry processor name wins; the PROCESSOR_IDENTIFIER environment
            // variable is used only when that value is missing or empty.
            var reg = k?.GetValue("ProcessorNameString")?.ToString()?.Trim() ?? "";
            var env = Environment.GetEnvironmentVariable("PROCESSOR_IDENTIFIER") ?? "";
            if (string.IsNullOrWhiteSpace(reg) && string.IsNullOrWhiteSpace(env))
            { trusted = false; name = ""; }
            else
            {
                name = reg.Length > 0 ? reg : env;
            }
        }
        catch { name = ""; trusted = false; }
        // Failure and an empty name both count as degraded, so whenever deg is false the name is
        // non-blank.
        var deg = !trusted || string.IsNullOrWhiteSpace(name);
        return (name, deg);
    }

    private static (string Mac, bool Degraded) BuildMacAddrs()
    {
        // 命令优先（更稳定，毫秒级； MAC 跨运行可缓存）
        string list;
        // ipconfig output is used only when the command exits with code 0. That path gives
        // colon-separated pairs sorted by adapter name, while the fallback gives bare hex digits
        // sorted as strings, so which path runs changes the resulting code.
        if (RunConsole("ipconfig", "/all", out var raw))
            list = ParseMacFromIpConfig(raw);
        else
        {
            // 降级 GetAllNetworkInterfaces，挂掉也有值
            var nics = NetworkInterface.GetAllNetworkInterfaces();
            var macs = new List<string>();
            foreach (var ni in nics)
            {
                if (ni.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
                // Skips loopback, adapters that report no speed, names starting with vEthernet or
                // containing virtual, and empty addresses.
                if (ni.Speed <= 0) continue;
                var nm = ni.Name ?? "";
                if (nm.StartsWith("vEthernet", StringComparison.OrdinalIgnoreCase) ||
                    nm.Contains("virtual", StringComparison.OrdinalIgnoreCase)) continue;
                var m = ni.GetPhysicalAddress().ToString();
                if (string.IsNullOrWhiteSpace(m) || m.Replace(":", "").Replace("-", "").Trim().Length == 0) continue;
                macs.Add(m);
            }
            macs.Sort();
            list = string.Join(",", macs);
        }
        // An empty list from either path marks this value failed.
        var deg = string.IsNullOrWhiteSpace(list);
        return (list, deg);
    }

    private static (string Disk, bool Degraded) BuildDiskSerials()
    {
        bool any = false;
        try
        {
            // Queries only the C: logical disk; the value is the letter C when its volume serial
            // is non-blank and has no run of eight zeros, and empty otherwise, so the serial
            // itself never enters the hash. Any exception also leaves it empty.
            var mo = new ManagementObject(@"win32_logicaldisk.deviceid=""C:""");
            mo.Get();
            var s = (mo["VolumeSerialNumber"] as string)?.Trim();
            if (!string.IsNullOrWhiteSpace(s) && !s.Contains("00000000", StringComparison.Ordinal))
            { any = true; }
        }
        catch { }
        var list = any ? "C" : "";
        return (list, !any);
    }

    private static (string MachFile, bool Degraded) BuildMachineFileHash(string? cachedCode)
    {
        // 取已有机器码的最后 12 字符做 SM3 哈希，保留前 12 位 hex
        string? src = null;
        var normalized = (cachedCode ?? "").Trim().ToUpperInvariant();
        // Requires the trimmed, upper-cased cached code to start with MC- and be at least 28
        // characters long; otherwise this value fails.
        if (normalized.StartsWith("MC-") && normalized.Length >= 28)
            src = normalized[3..];
        if (string.IsNullOrWhiteSpace(src))
            return ("", true);
        // Hashes at most the last 12 characters after the prefix and keeps the first 12 lowercase
        // hex digits, which are 6 bytes of the SM3 digest.
        var tail = src.Length > 12 ? src[^12..] : src;
        return (Sm2.HashHex(tail)[..12], false);
    }

    /// <summary>解析 ipconfig /all，返回按网卡名排序后的物理 MAC 列表 "MAC1,MAC2"。</summary>
    private static string ParseMacFromIpConfig(string output)
    {
        var nics = new List<(string Name, string Mac)>();
        bool inBlock = false;
        string curName = "";
        // A non-empty line starting with a letter and containing a colon opens a new adapter block
        // named by the text before its first colon; other lines belong to the current block.
        foreach (var line in output.Split('\n'))
        {
            var t = line.TrimEnd('\r');
            if (t.Length == 0) continue;
            if (char.IsLetter(t[0]) && t.Contains(':'))     // 称呼 + ":"
            {
                curName = t.Split(':')[0].Trim();
                inBlock = true;
            }
            else if (inBlock)
            {
                // 常规 "  Physical Address. . . . . . .: 2C-FD-A1-..."
                var colon = t.IndexOf(':');
                var value = (colon >= 0 ? t[(colon + 1)..] : t).Trim();
                // Any value shaped as six dash-separated hex pairs counts as a MAC, whatever
                // language the label is in.
                var isMac = System.Text.RegularExpressions.Regex.IsMatch(value, @"^[0-9A-Fa-f]{2}(-[0-9A-Fa-f]{2}){5}$");
                if (isMac)
                {
                    // 两两分组 MAC
                    var mac = value.Replace("-", "");
                    var pairs = System.Text.RegularExpressions.Regex.Matches(mac, @"[0-9A-Fa-f]{2}");
                    // Rejoined with colons, e.g. AA-BB-CC-DD-EE-FF becomes AA:BB:CC:DD:EE:FF;
                    // letter case stays as ipconfig printed it.
                    if (pairs.Count >= 6) mac = string.Join(":", pairs.Select(p => p.Value).Take(6));
                    nics.Add((curName, mac));
                }
            }
        }

        // Sorting by adapter name, ignoring case, keeps the list independent of the order in which
        // ipconfig prints adapters.
        nics.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase));
        var list = nics.Select(n => n.Mac);
        return string.Join(",", list);
    }

    // ---- 外部命令（System.Diagnostics.Process）----

    private static bool RunConsole(string exe, string args, out string output)
    {
        output = "";
        try
        {
            var psi = new ProcessStartInfo(exe, args)
            {
                RedirectStandardOutput = true, UseShellExecute = false, CreateNoWindow = true,
                WorkingDirectory = Path.GetTempPath(),
            };
            using var p = Process.Start(psi);
            if (p is null) return false;
            // Reading all output before waiting keeps the child process from blocking on a full
            // output pipe.
            output = p.StandardOutput.ReadToEnd();
            p.WaitForExit(5_000);
            // If the process has not exited within five seconds, reading ExitCode throws and the
            // catch reports false.
            return p.ExitCode == 0;
        }
        catch { return false; }
    }
}
