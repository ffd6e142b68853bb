using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using TorsaLio.Io;
using TorsaLio.Model;

namespace TorsaLio;

public static class Recovery
{
    public const string Suffix = ".recovery.docx";

    public static string Folder => Path.Combine(Preferences.Folder,
        "recovery");

    public static string PathFor(Document doc, string? name = null)
        => RecoveryNames.PathFor(Folder, doc, name);

    public static bool IsInFolder(string path)
    {
        // Null or empty is never in the folder, and a path that GetFullPath rejects also gives
        // false through the catch.
        if (string.IsNullOrEmpty(path)) return false;
        try
        {
            // Both the suffix and the parent folder must match, ignoring case. The folder's
            // trailing separator is trimmed because the directory taken from a file path has none.
            return path.EndsWith(Suffix,
                    StringComparison.OrdinalIgnoreCase)
                && string.Equals(
                    Path.GetFullPath(Path.GetDirectoryName(path) ?? ""),
                    Path.GetFullPath(Folder).TrimEnd(
                        Path.DirectorySeparatorChar),
                    StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }
    }

    public static IReadOnlyList<FileInfo> Pending()
        => RecoveryNames.Pending(Folder);

    public static IReadOnlyList<FileInfo> Waiting()
        => RecoveryNames.Waiting(Folder);

    public static string DisplayName(FileInfo f)
        => RecoveryNames.DisplayName(f.Name);

    /// <summary>
    /// Where each recovery piece goes, decided in one place: the piece's own
    /// name when nothing in the target folder has it, otherwise the same name
    /// with the date and time the piece itself was last written. A third
    /// sharing both still gets a number after that.
    /// </summary>
    public static IReadOnlyList<(FileInfo Piece, string Name)> PlanNames(
        IReadOnlyList<FileInfo> pieces, Func<string, bool> exists)
    {
        // Holds the names handed out earlier in this same list, so two pieces with one display
        // name never get the same file even though neither exists yet.
        var taken = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        bool Free(string n) => !taken.Contains(n) && !exists(n);
        var plan = new List<(FileInfo, string)>();
        foreach (var piece in pieces)
        {
            var name = DisplayName(piece);
            if (string.IsNullOrWhiteSpace(name)) name = "Unsaved";
            var file = name + ".docx";
            // The suffix uses the piece's local last-write time to the minute, in the form
            // yyyy-MM-dd HHmm.
            if (!Free(file))
                file = $"{name} (unsaved " +
                       $"{piece.LastWriteTime:yyyy-MM-dd HHmm}).docx";
            // Numbers run from 2 up to 999 for pieces that share both a name and a minute.
            for (int k = 2; !Free(file) && k < 1000; k++)
                file = $"{name} (unsaved " +
                       $"{piece.LastWriteTime:yyyy-MM-dd HHmm}) {k}.docx";
            taken.Add(file);
            plan.Add((piece, file));
        }
        return plan;
    }

    /// <returns>How many were saved, the name of the first one that was not,
    /// why, and the names actually written.</returns>
    public static async Task<SavedOut> SaveAllAsync(
        IReadOnlyList<FileInfo> pieces, Func<string, bool> exists,
        Func<string, Task<Stream>> openWrite, Func<string, Task<Stream>> openRead)
    {
        var plan = PlanNames(pieces, exists);
        var names = new List<string>();
        foreach (var (piece, name) in plan)
        {
            try
            {
                // The copy is read back and compared by SHA-256 rather than
                // by size alone, which a copy cut off at the same length
                // would pass.
                byte[] want;
                // The expected hash comes from the piece itself, before anything is written.
                await using (var src = piece.OpenRead())
                    want = await SHA256.HashDataAsync(src);

                await using (var src = piece.OpenRead())
                await using (var dst = await openWrite(name))
                {
                    await src.CopyToAsync(dst);
                    await dst.FlushAsync();
                }
                byte[] got;
                await using (var back = await openRead(name))
                    got = await SHA256.HashDataAsync(back);
                // On a mismatch or an error the run stops. Pieces written so far stay written and
                // counted, and no piece is cleared.
                if (!want.AsSpan().SequenceEqual(got))
                    return new SavedOut(names.Count, DisplayName(piece),
                        "the copy read back is not the same as the piece",
                        names);
                names.Add(name);
            }
            catch (Exception e) { return new SavedOut(names.Count,
                DisplayName(piece), e.Message, names); }
        }

        // Only once the whole list is down, and only after every read-back.
        // Clearing one at a time meant a failure in the middle of the set
        // had already thrown away whatever had been written before it.
        foreach (var (piece, _) in plan) Clear(piece.FullName);
        return new SavedOut(names.Count, null, null, names);
    }

    /// <summary>
    /// CreateNew makes the open fail, rather than overwrite, if a file of that name appears between
    /// planning and writing.
    /// </summary>
    public static Task<SavedOut> SaveAllToFolderAsync(
        IReadOnlyList<FileInfo> pieces, string folder)
        => SaveAllAsync(pieces,
            n => File.Exists(Path.Combine(folder, n)),
            n => Task.FromResult<Stream>(new FileStream(
                Path.Combine(folder, n), FileMode.CreateNew,
                FileAccess.Write, FileShare.None)),
            n => Task.FromResult<Stream>(new FileStream(
                Path.Combine(folder, n), FileMode.Open,
                FileAccess.Read, FileShare.Read)));

    /// <summary>
    /// The pieces are copied to a folder of our own and saved from there by
    /// <paramref name="saveWindow"/>, and the bytes it reads back are checked
    /// against what was sent before the recovery pieces are swept away.
    /// </summary>
    public static async Task<SavedOut> SaveAllThroughAsync(
        IReadOnlyList<FileInfo> pieces,
        Func<IReadOnlyList<string>, Task<IReadOnlyList<byte[]?>?>> saveWindow)
    {
        // The work folder is new and empty, so only clashes within the list itself need renaming.
        var plan = PlanNames(pieces, _ => false);
        var work = Path.Combine(Path.GetTempPath(),
            "TorsaLio-save-" + Guid.NewGuid().ToString("N")[..8]);
        try
        {
            Directory.CreateDirectory(work);
            var files = new List<string>();
            var want = new List<string>();
            foreach (var (piece, name) in plan)
            {
                var dest = Path.Combine(work, name);
                File.Copy(piece.FullName, dest, overwrite: false);
                files.Add(dest);
                // Hashed from the original piece rather than the copy just made.
                want.Add(Convert.ToHexString(SHA256.HashData(
                    await File.ReadAllBytesAsync(piece.FullName))));
            }

            // Null means no reply arrived, not that a file was wrong.
            var got = await saveWindow(files);
            // That null is returned to the caller despite the declared type.
            if (got is null) return null!;

            var have = new List<string>();
            // Null entries are files that did not come back, and they add no hash.
            foreach (var g in got)
                if (g is not null) have.Add(Convert.ToHexString(
                    SHA256.HashData(g)));
            var names = new List<string>();
            for (int k = 0; k < plan.Count; k++)
            {
                // Matching ignores order. Each returned hash is used up by one piece, so two
                // identical pieces need two matching files back.
                if (!have.Remove(want[k]))
                {
                    var i = names.Count;
                    // The wording blames the content only when every file came back. A short or
                    // gappy reply means something could not be read.
                    return new SavedOut(i, DisplayName(plan[k].Piece),
                        got.Count >= plan.Count && !got.Any(b => b is null)
                            ? "the copy read back is not the same as the piece"
                            : "the saved copy could not be read back",
                        names);
                }
                names.Add(plan[k].Name);
            }
            foreach (var (piece, _) in plan) Clear(piece.FullName);
            return new SavedOut(names.Count, null, null, names);
        }
        catch (Exception e)
        {
            // Any exception reports nothing saved and names the first piece, whichever step
            // failed, and nothing is cleared.
            return new SavedOut(0, plan.Count > 0
                ? DisplayName(plan[0].Piece) : "", e.Message, []);
        }
        finally
        {
            // The work folder is removed in every outcome, including a null reply. A failure to
            // delete it is ignored.
            try { if (Directory.Exists(work)) Directory.Delete(work, true); }
            catch { }
        }
    }

    /// <summary>
    /// Throws away a piece of waiting unsaved work: handed to
    /// <paramref name="recycle"/> when there is one, deleted from our own
    /// folder when there is not or it did not take it. Says whether the piece
    /// is gone, whether it went through <paramref name="recycle"/>, and
    /// otherwise why not.
    /// </summary>
    public static (bool Done, bool FromTrash, string? Why) Discard(
        string path, Func<string, bool>? recycle = null)
    {
        // Only a file ending in the recovery suffix, directly inside the recovery folder, may be
        // discarded.
        if (!IsInFolder(path))
            return (false, false,
                "not a piece of unsaved work in TorsaLio's own folder");
        // Only a piece that Waiting lists qualifies, compared by full path ignoring case.
        if (!Waiting().Any(f => string.Equals(f.FullName, path,
                StringComparison.OrdinalIgnoreCase)))
            return (false, false,
                "it is open in a TorsaLio window, or already gone");
        try
        {
            var fromTrash = false;
            if (recycle is not null)
            {
                // Recycling counts only if it reports success and the file is really gone. A throw
                // counts as not taken.
                try { fromTrash = recycle(path) && !File.Exists(path); }
                catch { fromTrash = false; }
            }
            if (!fromTrash && File.Exists(path)) File.Delete(path);

            // The owner record is dropped whichever route removed the file.
            TorsaLio.Io.RecoveryNames.DropOwner(path);
            return (!File.Exists(path), fromTrash, null);
        }
        catch (Exception e) { return (false, false, e.Message); }
    }

    public static void Clear(string recoveryPath)
    {
        if (string.IsNullOrEmpty(recoveryPath)) return;
        try
        {
            // Any other path is left alone, and all errors here are swallowed.
            if (!recoveryPath.EndsWith(Suffix,
                    StringComparison.OrdinalIgnoreCase)) return;
            if (File.Exists(recoveryPath)) File.Delete(recoveryPath);
            TorsaLio.Io.RecoveryNames.DropOwner(recoveryPath);
        }
        catch { }
    }

    /// <summary>
    /// FailedName and Why are null on success. Names lists the files written, in order.
    /// </summary>
    public sealed record SavedOut(int Saved, string? FailedName,
        string? Why, IReadOnlyList<string> Names);
}
