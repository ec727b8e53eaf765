using System.IO;

namespace Melritia.Infrastructure.Licensing;

/// <summary>应用路径工具。</summary>
public static class AppPaths
{
    /// <summary>folder 下 fileName 的完整路径。</summary>
    public static string Under(string folder, string fileName) => Path.Combine(folder, fileName);
}
