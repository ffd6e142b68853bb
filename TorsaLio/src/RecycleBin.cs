using System.Runtime.Versioning;
using Microsoft.VisualBasic.FileIO;

namespace TorsaLio.UI;

/// <summary>
/// Windows' Recycle Bin, where a deleted file can be taken back. Elsewhere there is none
/// (Available is false), so a deletion is for good and the recovery dialog says so.
/// </summary>
internal static class RecycleBin
{
    public static bool Available => OperatingSystem.IsWindows();

    /// Sends the file to the Recycle Bin; true when it went. Recovery.Discard checks that the
    /// file is really gone before it counts as recycled.
    public static bool Send(string path)
    {
        if (!OperatingSystem.IsWindows() || !File.Exists(path)) return false;
        return SendOnWindows(path);
    }

    [SupportedOSPlatform("windows")]
    private static bool SendOnWindows(string path)
    {
        FileSystem.DeleteFile(path, UIOption.OnlyErrorDialogs, RecycleOption.SendToRecycleBin);
        return !File.Exists(path);
    }
}
