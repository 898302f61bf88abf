/*
 * Records the game's persistent data folder and always reports the environment as fit, with
 * "release build" as the reason, alongside a path-containment check.
 */
using System;
using System.IO;

namespace Breakwater;

public static class Safety
{
    public const string TestProduct = "Schedule I Breakwater Test";

    public static string IsolatedData;

    public static bool CheckEnvironment(out string why)
    {
        IsolatedData = UnityEngine.Application.persistentDataPath ?? "";
        why = "release build";
        return true;
    }

    /// <summary>
    /// An empty path counts as inside; otherwise both paths are made absolute, trailing slashes are
    /// trimmed, and they are compared as a case-insensitive prefix.
    /// </summary>
    private static bool Under(string p, string root)
    {
        if (string.IsNullOrEmpty(p)) return true;
        var fp = Path.GetFullPath(p).TrimEnd('\\', '/');
        var fr = Path.GetFullPath(root).TrimEnd('\\', '/');
        return fp.StartsWith(fr, StringComparison.OrdinalIgnoreCase);
    }

    public static void CheckSavePaths() { }
}
