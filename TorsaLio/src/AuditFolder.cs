using System;
using System.IO;
using System.Linq;

namespace TorsaLio.UI;

/// <summary>
/// Scratch folders for the audits.
///
/// <para>Each must be handed out empty, and cope when the old one cannot be emptied: another process
/// may still hold a file inside it.</para>
/// </summary>
internal static class AuditFolder
{
    /// <summary>
    /// An empty folder for this kind and process.
    ///
    /// <para>The folder named after the kind and the process id is removed first. If something in it
    /// survives the delete (a file another process still holds open), a fresh name stamped with the
    /// current ticks is used beside it instead.</para>
    /// </summary>
    public static string Fresh(string kind)
    {
        // The process id keeps concurrent runs of the same kind out of each other's folders.
        string folder = Path.Combine(Path.GetTempPath(), kind + "-" + Environment.ProcessId);
        try
        {
            if (Directory.Exists(folder))
            {
                // A file held open can make this throw partway through; the check below decides
                // what happens next.
                Directory.Delete(folder, true);
            }
        }
        catch { }
        // A folder that survived but is empty is reused; only leftover entries force a new name.
        if (Directory.Exists(folder) && Directory.EnumerateFileSystemEntries(folder).Any())
        {
            folder = folder + "-" + DateTime.UtcNow.Ticks.ToString("x");
        }
        // This is a no-op when the folder already exists.
        Directory.CreateDirectory(folder);

        return folder;
    }

    /// <summary>
    /// Checks that a folder left with another run's files comes back empty, and that a folder with a
    /// file held open still yields an empty folder.
    /// </summary>
    internal static (bool ok, string? error) SelfCheck()
    {
        // This is the same path Fresh builds for this kind, so the seeded files stand in for
        // another run's leavings.
        string scratch = Path.Combine(Path.GetTempPath(), "torsalio-auditfolder-" + Environment.ProcessId);
        string first = scratch;
        string second = scratch;
        try
        {
            Directory.CreateDirectory(scratch);
            File.WriteAllText(Path.Combine(scratch, ".~lock.keys.docx#"), "left by another run");
            string leavings = Path.Combine(scratch, "~$ys.docx");
            File.WriteAllText(leavings, "left by another run");
            // Hidden on Windows so the check also covers entries that plain listings might skip.
            if (OperatingSystem.IsWindows())
                File.SetAttributes(leavings, FileAttributes.Hidden);

            first = Fresh("torsalio-auditfolder");
            bool allGone = Directory.Exists(first) && Directory.EnumerateFileSystemEntries(first).Count() == 0;

            bool foldedIn = false;
            // FileShare.None keeps the file locked while Fresh runs, so the delete should fail and
            // a stamped folder come back.
            using (new FileStream(Path.Combine(first, "held.txt"), FileMode.Create, FileAccess.Write, FileShare.None))
            {
                second = Fresh("torsalio-auditfolder");
                foldedIn = Directory.Exists(second) && Directory.EnumerateFileSystemEntries(second).Count() == 0;
            }

            return allGone && foldedIn
                ? (true, null)
                : (false, "after another run's leavings the folder was "
                        + (allGone ? "empty" : "NOT empty") + "; with a file held open it was "
                        + (foldedIn ? "empty" : "NOT empty"));
        }
        catch (Exception ex)
        {
            return (false, ex.GetType().Name + ": " + ex.Message);
        }
        finally
        {
            // first equals scratch unless it was stamped, and second differs only when stamped, so
            // each distinct folder is deleted once.
            try { Directory.Delete(first, true); } catch { }
            if (second != first)
            {
                try { Directory.Delete(second, true); } catch { }
            }
            if (scratch != first)
            {
                try { Directory.Delete(scratch, true); } catch { }
            }
        }
    }
}
