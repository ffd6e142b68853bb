namespace TorsaLio.Io;

using System.Buffers.Binary;
using System.Diagnostics;
using System.Text;

/// <summary>
/// The document's edit lock: the .~lock.name# file LibreOffice writes and the
/// ~$ owner file Word writes beside a document, in their formats — who has
/// it, on what machine, and since when.
/// </summary>
/// <remarks>
/// Check reads either; Acquire writes both, marked as ours, and Release
/// clears only our own.
/// </remarks>
public static class DocumentLock
{
    /// <summary>
    /// The program name written in the lock's last field and reported as the
    /// program of our own owner files.
    /// </summary>
    public const string Marker = "TorsaLio";

    // Word's owner file: the Latin-1 name's length at 0 and the name from 1,
    // the UTF-16 name's length at 54 and the name from 56; our mark at 148,
    // the process id at 152 and the user identity at 156.
    internal const int OwnerSize = 162;
    /// <summary>
    /// 46 UTF-16 characters from offset 56 take 92 bytes and end at 148, where our mark begins. The
    /// same 46 Latin-1 bytes from offset 1 stay below the wide count at 54.
    /// </summary>
    internal const int OwnerNameMax = 46;
    internal const int WideNameAt = 56;
    internal const int SignatureAt = 148;

    internal static uint Identity(string login, string host)
    {
        // FNV-1a, runtime-independent (String.GetHashCode is randomized).
        var key = login.ToLowerInvariant() + "\n" + host.ToLowerInvariant();
        // Unchecked so the multiply wraps modulo 2^32 and never throws in a checked build.
        unchecked
        {
            uint h = 2166136261;
            foreach (var b in Encoding.UTF8.GetBytes(key))
            {
                h ^= b;
                h *= 16777619;
            }
            return h;
        }
    }

    /// <summary>The owner file's bytes — what the hold writes, and what the
    /// tests ask for, so the constants live in one place.</summary>
    internal static byte[] OwnerBytes(string user,
                                      int? processId = null, uint? identity = null)
    {
        var b = new byte[OwnerSize];
        if (user.Length > OwnerNameMax)
            user = user[..OwnerNameMax];
        var latin = Encoding.Latin1.GetBytes(user);
        // Both counts are characters, not bytes: the UTF-16 count is half its byte length. At most
        // 46, so each fits in one byte.
        b[0] = (byte)latin.Length;
        Array.Copy(latin, 0, b, 1, latin.Length);
        var wide = Encoding.Unicode.GetBytes(user);
        b[54] = (byte)(wide.Length / 2);
        Array.Copy(wide, 0, b, WideNameAt, wide.Length);
        OwnerMark.CopyTo(b, SignatureAt);
        BinaryPrimitives.WriteInt32LittleEndian(
            b.AsSpan(152), processId ?? Environment.ProcessId);
        BinaryPrimitives.WriteUInt32LittleEndian(
            b.AsSpan(156), identity ?? Identity(Environment.UserName, Environment.MachineName));
        return b;
    }

    // Our mark in the owner file at SignatureAt: "SkW\x01".
    private static readonly byte[] OwnerMark = { 83, 107, 87, 1 };

    /// <summary>Word's owner file, read: the Latin-1 name, or the UTF-16 one
    /// where it agrees with it; ours when it carries our mark.</summary>
    private static Info? OwnerInfo(string ownerPath)
    {
        try
        {
            if (!File.Exists(ownerPath))
                return null;
            var d = File.ReadAllBytes(ownerPath);
            var name = "";
            // A count of 54 or more would run into the wide count, and the count must fit within
            // the file's length.
            if (d.Length > 1 && d[0] > 0 && d[0] < 54 && d[0] + 1 <= d.Length)
                name = Encoding.Latin1.GetString(d, 1, d[0]);
            // The wide name is read only when its count equals the Latin-1 count and the byte
            // after it is zero.
            if (d.Length > WideNameAt && d[54] == d[0] && d[55] == 0
                && WideNameAt + d[54] * 2 <= d.Length)
            {
                var wide = Encoding.Unicode.GetString(d, WideNameAt, d[54] * 2);
                // Same letters in the same order, with "?" or a wider letter
                // standing for what Latin-1 can't carry.
                var same = wide.Length == name.Length;
                for (var i = 0; same && i < wide.Length; i++)
                    same = wide[i] == name[i] || name[i] == '?' || wide[i] > 255;
                // When the two disagree, the Latin-1 name is kept.
                if (same)
                    name = wide;
            }
            // Padding nulls and spaces around the name are dropped.
            name = name.Trim('\0', ' ');

            // Ours carries the mark and our identifiers inside Word's format.
            if (d.Length >= OwnerSize
                && d.AsSpan(SignatureAt, OwnerMark.Length).SequenceEqual(OwnerMark))
            {
                var pid = BinaryPrimitives.ReadInt32LittleEndian(d.AsSpan(152));
                // The identity decides whether user and host are reported as ours. When it
                // differs, the host is empty, so IsOurs is false and the lock is never treated as
                // ours.
                var ours = BinaryPrimitives.ReadUInt32LittleEndian(d.AsSpan(156))
                           == Identity(Environment.UserName, Environment.MachineName);
                return new Info(Marker, ours ? Environment.UserName : name,
                    ours ? Environment.MachineName : "", "", ownerPath)
                    { ProcessId = pid, Name = name };
            }
            // An owner file without our mark is reported as Word's, with no host or time.
            return new Info("Word", name, "", "", ownerPath);
        }
        catch { return null; }
    }

    /// <summary>The held locks by document path.</summary>
    private static readonly Dictionary<string, Held> _held
        = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Per-document state. Hold is the read stream. Owner is set only for an owner file this class
    /// wrote. Body is the exact LibreOffice lock text we wrote, and Name is the name it carries.
    /// </summary>
    private sealed class Held
    {
        public FileStream? Hold;
        public string? Owner;
        public string? Body;
        public string? Name;
    }

    /// <summary>Whether Word can run on this platform. Only tests set the
    /// override.</summary>
    internal static bool? WordRunsHereOverride;

    /// <summary>
    /// The override wins, so tests decide independently of the operating system.
    /// </summary>
    public static bool WordRunsHere =>
        WordRunsHereOverride
        ?? (OperatingSystem.IsWindows() || OperatingSystem.IsMacOS());

    /// <summary>Remove a file, taking the hidden bit off first.</summary>
    private static void DeleteHidden(string path)
    {
        // The attribute change may fail, for example when the file is already gone. The delete is
        // still tried, and its exceptions reach the caller.
        try { File.SetAttributes(path, FileAttributes.Normal); } catch { }
        File.Delete(path);
    }

    /// <summary>A name trimmed, with control characters removed.</summary>
    private static string Person(string? name) =>
        new string((name ?? "").Trim().Where(c => !char.IsControl(c)).ToArray());

    /// <summary>Hold the document open for reading and, once, write Word's
    /// owner file beside it where none is there — a stale one is removed
    /// first. Best effort.</summary>
    private static void OpenHold(string docPath)
    {
        if (!_held.TryGetValue(docPath, out var held))
            _held[docPath] = held = new Held();
        try
        {
            // FileShare.Read still lets other processes read the document but not open it for
            // writing. A failed hold is ignored.
            if (held.Hold is null)
                held.Hold = new FileStream(docPath, FileMode.Open,
                    FileAccess.Read, FileShare.Read);
        }
        catch { }

        // Owner stays null unless we write the file, so another program's owner file is never
        // adopted. The next OpenHold from Resume or Acquire tries again.
        if (held.Owner is null)
        {
            try
            {
                // Word's shortened name: "Report.docx" gives "~$port.docx".
                var owner = WordPaths(docPath).First();
                var person = Person(held.Name);
                if (person.Length == 0)
                    person = Environment.UserName;
                var present = OwnerInfo(owner);
                // IsStale holds only for an owner file recognised as ours, so only our own
                // leftover is removed here.
                if (present is { IsStale: true })
                    try { DeleteHidden(owner); } catch { }
                if (!File.Exists(owner))
                {
                    File.WriteAllBytes(owner, OwnerBytes(person));
                    try
                    {
                        File.SetAttributes(owner,
                            File.GetAttributes(owner) | FileAttributes.Hidden);
                    }
                    catch { }
                    held.Owner = owner;
                }
            }
            catch { }
        }
    }

    /// <summary>Drop the read hold; with dropOwner, also remove our owner
    /// file from this process and forget the document.</summary>
    private static void CloseHold(string docPath, bool dropOwner)
    {
        if (!_held.TryGetValue(docPath, out var held))
            return;
        try { held.Hold?.Dispose(); } catch { }
        held.Hold = null;
        if (dropOwner)
        {
            if (held.Owner is { } owner)
            {
                var have = OwnerInfo(owner);
                // Deleted only while it still carries our mark and this process's id. A file
                // replaced since then is left alone.
                if (have is { Program: Marker, ProcessId: var pid }
                    && pid == Environment.ProcessId)
                    try { DeleteHidden(owner); } catch { }
            }
            // Only a full release forgets the document. Suspend keeps the entry so Resume can find
            // it.
            _held.Remove(docPath);
        }
    }

    /// <summary>Let go of the read hold for a while, keeping the document's
    /// lock state.</summary>
    public static void Suspend(string docPath)
    {
        if (!string.IsNullOrEmpty(docPath))
            CloseHold(docPath, false);
    }

    /// <summary>Take the hold back for a document still held.</summary>
    public static void Resume(string docPath)
    {
        // Documents already released are not held again.
        if (!string.IsNullOrEmpty(docPath) && _held.ContainsKey(docPath))
            OpenHold(docPath);
    }

    /// <summary>Whether the LibreOffice lock file beside the document is still
    /// the one we wrote.</summary>
    public static bool WroteLock(string docPath)
    {
        try
        {
            // Compares the exact text, so any rewrite by another program means the lock is no
            // longer the one we wrote.
            return _held.TryGetValue(docPath, out var held)
                && held.Body is { } body
                && File.Exists(LibreOfficePath(docPath))
                && File.ReadAllText(LibreOfficePath(docPath)) == body;
        }
        catch { return false; }
    }

    // LibreOffice's lock is comma-separated fields ending in a semicolon; a
    // backslash escapes the next character.

    /// <summary>The lock's fields: split at unescaped commas, up to the
    /// semicolon.</summary>
    private static List<string> Fields(string text)
    {
        var fields = new List<string>();
        var cur = new StringBuilder();
        for (int i = 0; i < text.Length; i++)
        {
            var c = text[i];
            // A backslash at the very end has nothing to escape and is kept as text.
            if (c == '\\' && i + 1 < text.Length)
                cur.Append(text[++i]); // the escaped character
            else if (c == ',')
            {
                fields.Add(cur.ToString().Trim());
                cur.Clear();
            }
            else if (c == ';')
                break;
            else
                cur.Append(c);
        }
        // The last field is added even without a closing comma, so "a,b\,c;" gives ["a", "b,c"]
        // and empty text gives one empty field.
        fields.Add(cur.ToString().Trim());
        return fields;
    }

    /// <summary>One field's text escaped for the lock.</summary>
    private static string Escape(string s) =>
        s.Replace("\\", "\\\\").Replace(",", "\\,").Replace(";", "\\;");

    /// <summary>
    /// "Report.docx" gives ".~lock.Report.docx#".
    /// </summary>
    private static string LibreOfficePath(string docPath) =>
        Path.Combine(Path.GetDirectoryName(docPath) ?? "",
            ".~lock." + Path.GetFileName(docPath) + "#");

    private static IEnumerable<string> WordPaths(string docPath)
    {
        var dir = Path.GetDirectoryName(docPath) ?? "";
        var name = Path.GetFileName(docPath);
        // Names of two characters or fewer are not shortened, so both paths are then the same.
        yield return Path.Combine(dir, "~$" + (name.Length <= 2 ? name : name.Substring(2)));
        yield return Path.Combine(dir, "~$" + name);
    }

    /// <summary>Who has this document open, or null: LibreOffice's lock
    /// first, then Word's owner files.</summary>
    public static Info? Check(string docPath)
    {
        try
        {
            {
                // LibreOffice Writer's lock file.
                var lk = LibreOfficePath(docPath);
                if (File.Exists(lk))
                {
                    // The fields are name, user, host, time and program. They are padded to five
                    // so a short lock reads the missing ones as empty.
                    var f = Fields(File.ReadAllText(lk).Trim());
                    while (f.Count < 5)
                        f.Add("");
                    var (named, user, host, ts, org) = (f[0], f[1], f[2], f[3], f[4]);
                    // Only the part after the last slash is kept as the user.
                    var slash = user.LastIndexOf('/');
                    if (slash >= 0)
                        user = user[(slash + 1)..];
                    // "TorsaLio:4120" is ours with process id 4120. A bare "TorsaLio", or an id
                    // that fails to parse, leaves the id at 0.
                    var mine = org == Marker || org.StartsWith(Marker + ":", StringComparison.Ordinal);
                    var pid = 0;
                    if (mine && org.Length > Marker.Length + 1)
                        int.TryParse(org[(Marker.Length + 1)..], out pid);
                    return new Info(mine ? Marker : "LibreOffice", user, host, ts, lk)
                        { ProcessId = pid, Name = named };
                }
            }

            // Word's owner files.
            foreach (var owner in WordPaths(docPath))
            {
                // An owner file that cannot be read gives null, and the next path is tried.
                if (OwnerInfo(owner) is { } info)
                    return info;
            }
        }
        catch { }
        // Any failure while reading is reported as no lock.
        return null;
    }

    /// <summary>Whether Check's lock may be replaced: none, or ours from this
    /// process, without a process id, or stale.</summary>
    private static bool MayReplace(Info? lk) =>
        lk is null || (lk.IsOurs && (lk.ProcessId == Environment.ProcessId
                                     || lk.ProcessId == 0
                                     || lk.IsStale));

    /// <summary>Write LibreOffice's lock unless someone else's is there, note
    /// it, and hold the document with Word's owner file. Returns whether it
    /// got that far.</summary>
    public static bool Acquire(string docPath, string? name = null)
    {
        try
        {
            var lk = LibreOfficePath(docPath);

            _held.TryGetValue(docPath, out var held);
            var know = held?.Body;
            if (know is not null)
            {
                if (!File.Exists(lk) || File.ReadAllText(lk) != know)
                    know = null; // ours went or changed
            }
            // A lock we still know is not rewritten. Someone else's lock is left in place; Body
            // then stays null, so WroteLock is false.
            if (know is null && (!File.Exists(lk) || MayReplace(Check(docPath))))
            {
                if (File.Exists(lk))
                {
                    try
                    {
                        File.SetAttributes(lk, FileAttributes.Normal);
                        File.Delete(lk);
                    }
                    catch { }
                }
                // The last field, the marker, a colon and this process's id, is what Check parses
                // to recognise the lock as ours.
                var body = $"{Escape(Person(name))},{Environment.UserName},{Environment.MachineName}," +
                           $"{DateTime.Now:yyyy-MM-dd HH:mm},{Marker}:{Environment.ProcessId};";
                File.WriteAllText(lk, body);
                try { File.SetAttributes(lk, File.GetAttributes(lk) | FileAttributes.Hidden); }
                catch { }
                know = body;
            }
            if (held is null)
                _held[docPath] = held = new Held();
            // Set even when no lock was written, since OpenHold uses it for Word's owner file.
            held.Name = name;
            held.Body = know;
            OpenHold(docPath);
            // True once the hold has been attempted, whether or not our lock was written.
            return true;
        }
        catch { return false; }
    }

    /// <summary>Let go of the hold and remove our own LibreOffice lock — the
    /// one we wrote, or one from this process. Best effort.</summary>
    public static void Release(string docPath)
    {
        if (string.IsNullOrEmpty(docPath))
            return;
        try
        {
            {
                // Read before CloseHold removes the entry, because Body is needed afterwards.
                _held.TryGetValue(docPath, out var held);
                CloseHold(docPath, true);

                var lk = LibreOfficePath(docPath);
                if (!File.Exists(lk))
                    return;
                var body = held?.Body;
                var ours = body is not null && File.ReadAllText(lk) == body
                    || Check(docPath) is { IsOurs: true } mine && mine.ProcessId == Environment.ProcessId;
                if (ours)
                {
                    try { File.SetAttributes(lk, FileAttributes.Normal); } catch { }
                    File.Delete(lk);
                }
            }
        }
        catch { }
    }

    /// <summary>Remove stale locks, at most three; returns whether any
    /// went.</summary>
    public static bool RemoveStale(string docPath)
    {
        var any = false;
        try
        {
            // Check reports one lock at a time, in order. Three passes cover the LibreOffice lock
            // and both owner-file paths. The loop stops at the first lock that is not stale.
            for (var i = 0; i < 3; i++)
            {
                var have = Check(docPath);
                if (have is not { IsStale: true })
                    break;
                // A failed delete ends the loop through the catch, and what went so far is still
                // reported.
                DeleteHidden(have.LockPath);
                any = true;
            }
        }
        catch { }
        return any;
    }

    /// <summary>Who has what open, for the message that names them.</summary>
    public sealed record Info(string Program, string User, string Host, string When,
                              string LockPath)
    {
        /// <summary>The process behind our own lock; 0 where none is
        /// recorded.</summary>
        public int ProcessId { get; init; }

        /// <summary>The name in the lock.</summary>
        public string Name { get; init; } = "";

        /// <summary>Ours, with a process that is gone or no longer this
        /// program.</summary>
        public bool IsStale
        {
            get
            {
                // Someone else's lock, or ours without a process id, is never considered stale.
                if (!IsOurs || ProcessId <= 0)
                    return false;
                try
                {
                    using var p = Process.GetProcessById(ProcessId);
                    // A live process with this id but another name means the id now belongs to
                    // something else.
                    return !p.ProcessName.StartsWith(Marker, StringComparison.OrdinalIgnoreCase);
                }
                catch (ArgumentException) { return true; } // no process
                catch { return false; }
            }
        }

        /// <summary>Written by this program, for this user on this
        /// machine.</summary>
        public bool IsOurs =>
            Program == Marker
            && string.Equals(User, Environment.UserName, StringComparison.OrdinalIgnoreCase)
            && string.Equals(Host, Environment.MachineName, StringComparison.OrdinalIgnoreCase);

        public string Describe()
        {
            if (IsOurs)
                return TorsaLio.L10n.L.T("open in another TorsaLio window");
            // The name in the lock is preferred over the login.
            var who = Name.Length > 0 ? Name : User;
            // Where Word cannot run here, its owner file is attributed to "another program".
            return Program == "Word"
                ? (!WordRunsHere
                    ? (who.Length > 0 ? TorsaLio.L10n.L.T("open in another program by {0}", who) : TorsaLio.L10n.L.T("open in another program"))
                    : (who.Length > 0 ? TorsaLio.L10n.L.T("open in Word by {0}", who) : TorsaLio.L10n.L.T("open in Word")))
                : Host.Length == 0
                    ? (who.Length > 0 ? TorsaLio.L10n.L.T("open in {0} by {1}", Program, who) : TorsaLio.L10n.L.T("open in {0}", Program))
                : TorsaLio.L10n.L.T("open in {0} by {1} on {2} since {3}", Program, who, Host, When);
        }

        /// <summary>The same, as a note after another message.</summary>
        public string AlsoNote() => TorsaLio.L10n.L.T("  (also {0})", Describe());
    }
}
