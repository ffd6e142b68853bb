using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Microsoft.Win32;
using TorsaLio.L10n;

namespace TorsaLio.Platform;

/// <summary>
/// What installing the program into Windows does. Windows does not care where a
/// program is put: registering it is what lets TorsaLio be offered for the
/// files it is meant to open and be listed among the installed applications.
/// </summary>
public static class WindowsRegistration
{
    public const string AppKeyName = "TorsaLio.exe";
    public const string ProgIdPrefix = "TorsaLio";

    /// <summary>
    /// One document type: the extension it claims, the progid suffix, the name
    /// Windows shows for it, and the MIME type the extension stands for.
    /// </summary>
    private static readonly (string Ext, string Prog, string Title, string Mime)[] Types = new[]
    {
        (".docx", "Docx", L.N("Word Document"), "application/vnd.openxmlformats-officedocument.wordprocessingml.document"),
        (".doc", "Doc", L.N("Word 97-2003 Document"), "application/msword"),
        (".odt", "Odt", L.N("OpenDocument Text"), "application/vnd.oasis.opendocument.text"),
        (".pdf", "Pdf", L.N("PDF Document"), "application/pdf"),
        (".txt", "Txt", L.N("Text Document"), "text/plain"),
        (".md", "Md", L.N("Markdown Document"), "text/markdown"),
        (".rtf", "Rtf", L.N("Rich Text Document"), "application/rtf"),
        (".html", "Html", L.N("Web Page"), "text/html"),
        (".skyelicense", "Licence", L.N("TorsaLio Licence"), "application/octet-stream"),
    };

    public static IReadOnlyList<string> Extensions => Types.Select(t => t.Ext).ToList();

    /// <summary>
    /// The open command that Register found on this program's application key
    /// before writing its own. Null when TorsaLio's command was already there,
    /// or when nothing was.
    /// </summary>
    public static string? LastReplaced { get; private set; }

    /// <summary>
    /// The launcher a person opens, when this program is the real one Velopack
    /// installed: the sibling one folder up (app/current → app/TorsaLio.exe).
    /// Null when the program does not sit in a "current" folder, or no such
    /// launcher exists.
    /// </summary>
    public static string? StubPath(string? exePath = null)
    {
        // The command-line path is mapped first, so the launcher looked for is named TorsaLio.exe:
        // app/current/TorsaLio-cli.exe becomes app/current/TorsaLio.exe, then app/TorsaLio.exe if
        // that file exists.
        exePath = WindowExe(exePath ?? Environment.ProcessPath);
        if (string.IsNullOrEmpty(exePath)) return null;
        var folder = Path.GetDirectoryName(exePath);
        // Only a folder named exactly "current", in any case, counts as the installed layout; any
        // other folder means there is no launcher.
        if (folder is null || !string.Equals(Path.GetFileName(folder), "current", StringComparison.OrdinalIgnoreCase)) return null;
        var appFolder = Path.GetDirectoryName(folder);
        if (appFolder is null) return null;
        var stub = Path.Combine(appFolder, Path.GetFileName(exePath));
        return File.Exists(stub) ? stub : null;
    }

    /// <summary>
    /// The command-line program and the program a person opens are the same
    /// program in two shapes; the command-line one's path is mapped to the
    /// windowed program beside it.
    /// </summary>
    private static string? WindowExe(string? exePath)
    {
        if (exePath is null || !string.Equals(Path.GetFileName(exePath), "TorsaLio-cli.exe", StringComparison.OrdinalIgnoreCase)) return exePath;
        return Path.Combine(Path.GetDirectoryName(exePath) ?? "", AppKeyName);
    }

    /// <summary>
    /// Writes the registry entries for the current person: the application key,
    /// a progid per document type, the extensions' open-with lists, and the
    /// capabilities that list the program among the registered applications.
    /// </summary>
    /// <returns>The program the entries now point at.</returns>
    public static string Register(string? exePath = null)
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("Windows registration only applies on Windows.");
        exePath = Target(exePath);
        // For example "C:\Apps\TorsaLio.exe" "%1": the quotes keep a path with spaces as one
        // argument, and Windows puts the document's path in place of %1.
        var command = $"\"{exePath}\" \"%1\"";

        // Whatever the application key's open command was, when it named
        // something other than this command.
        using (var known = Registry.CurrentUser.OpenSubKey(@"Software\Classes\Applications\" + AppKeyName + @"\shell\open\command"))
        {
            var previous = known?.GetValue("") as string;
            // This must be read before the writes below replace the value. Equal commands compare
            // without regard to case, and then nothing counts as replaced.
            LastReplaced = previous is not null && !string.Equals(previous, command, StringComparison.OrdinalIgnoreCase) ? previous : null;
        }

        // Opened once for all the class entries and disposed in the finally, after NotifyShell,
        // even when a write throws.
        var cu = Registry.CurrentUser.CreateSubKey(@"Software\Classes", true);
        try
        {
        using (var key = cu.CreateSubKey(@"Applications\" + AppKeyName)!)
        {
            key.SetValue("FriendlyAppName", ProgIdPrefix);
            key.SetValue("ApplicationCompany", "Brarerex Evvetec Software");
            using (var open = key.CreateSubKey(@"shell\open\command")!)
                open.SetValue("", command);
            using (var icon = key.CreateSubKey("DefaultIcon")!)
                icon.SetValue("", $"\"{exePath}\",0");
            using var supported = key.CreateSubKey("SupportedTypes")!;
            // Only the value names matter here; each value is left empty.
            foreach (var t in Types) supported.SetValue(t.Ext, "");
        }

        foreach (var t in Types)
        {
            var progId = ProgIdPrefix + "." + t.Prog;
            using (var key = cu.CreateSubKey(progId)!)
            {
                // Titles go through L.T here, when Register runs, not when the table is built.
                key.SetValue("", L.T("TorsaLio {0}", L.T(t.Title)));
                key.SetValue("FriendlyTypeName", L.T("TorsaLio {0}", L.T(t.Title)));
                using (var icon = key.CreateSubKey("DefaultIcon")!)
                    icon.SetValue("", $"\"{exePath}\",0");
                using (var open = key.CreateSubKey(@"shell\open\command")!)
                    open.SetValue("", command);
            }
            using var ext = cu.CreateSubKey(t.Ext)!;
            using var progids = ext.CreateSubKey("OpenWithProgids")!;
            // The progid's name is what adds TorsaLio to the open-with list; the value holds no
            // data. The extension's default value is never written, so the current default program
            // stays the default.
            progids.SetValue(progId, Array.Empty<byte>(), RegistryValueKind.None);
            // The format's MIME type, only where the extension does not have one yet.
            if (ext.GetValue("Content Type") is null) ext.SetValue("Content Type", t.Mime);
        }

        // RegisteredApplications below points at this same path, and Unregister deletes it, so all
        // three strings must stay identical.
        using (var caps = Registry.CurrentUser.CreateSubKey(@"Software\Brarerex Evvetec Software\" + ProgIdPrefix + @"\Capabilities")!)
        {
            caps.SetValue("ApplicationName", ProgIdPrefix);
            caps.SetValue("ApplicationDescription", L.T("Word processor and publishing engine for authors and publishers."));
            using var fileassoc = caps.CreateSubKey("FileAssociations")!;
            foreach (var t in Types) fileassoc.SetValue(t.Ext, ProgIdPrefix + "." + t.Prog);
        }

        using (var reg = Registry.CurrentUser.CreateSubKey(@"Software\RegisteredApplications")!)
            reg.SetValue(ProgIdPrefix, @"Software\Brarerex Evvetec Software\" + ProgIdPrefix + @"\Capabilities");

        // Reached only when every write has succeeded; a failed write throws before Explorer is
        // told anything.
        NotifyShell();
        return exePath;
        }
        finally { cu.Dispose(); }
    }

    /// <summary>
    /// Every delete passes false, so keys or values that are already gone raise no error and this
    /// can run any number of times. The extension keys and their Content Type values stay; only
    /// this program's progid names are taken out of them.
    /// </summary>
    public static void Unregister()
    {
        if (!OperatingSystem.IsWindows()) return;
        using var cu = Registry.CurrentUser.OpenSubKey(@"Software\Classes", writable: true);
        if (cu is not null)
        {
            cu.DeleteSubKeyTree(@"Applications\" + AppKeyName, false);
            foreach (var t in Types)
            {
                cu.DeleteSubKeyTree(ProgIdPrefix + "." + t.Prog, false);
                using var ext = cu.OpenSubKey(t.Ext + @"\OpenWithProgids", writable: true);
                ext?.DeleteValue(ProgIdPrefix + "." + t.Prog, false);
            }
        }
        using (var sw = Registry.CurrentUser.OpenSubKey(@"Software\RegisteredApplications", writable: true))
            sw?.DeleteValue(ProgIdPrefix, false);
        using (var sw = Registry.CurrentUser.OpenSubKey(@"Software\Brarerex Evvetec Software", writable: true))
            sw?.DeleteSubKeyTree(ProgIdPrefix, false);
        NotifyShell();
    }

    /// <summary>The program every entry is pointed at: the launcher a person opens when there is one, the program itself otherwise.</summary>
    public static string Target(string? exePath = null) =>
        StubPath(exePath) ?? WindowExe(exePath ?? Environment.ProcessPath) ?? throw new InvalidOperationException("The executable path is unknown.");

    /// <summary>
    /// Whether an open-command string names the same program as target: with or
    /// without the quotes around the path, in any case, with or without the
    /// document's %1 on the end.
    /// </summary>
    public static bool CommandNames(string? command, string target)
    {
        // A quoted command is read up to its closing quote. An unquoted one is read up to the
        // first space, so C:\Program Files\TorsaLio.exe unquoted is read as C:\Program and does
        // not match.
        if (string.IsNullOrWhiteSpace(command)) return false;
        var text = command.Trim();
        string path;
        if (text.StartsWith('"'))
        {
            var close = text.IndexOf('"', 1);
            // An opening quote with no closing one is not a command this can read.
            if (close < 0) return false;
            path = text.Substring(1, close - 1);
        }
        else
        {
            var space = text.IndexOf(' ');
            path = space < 0 ? text : text.Substring(0, space);
        }
        // GetFullPath settles relative parts such as ..\ before comparing; a path it rejects
        // counts as no match.
        try { return string.Equals(Path.GetFullPath(path), Path.GetFullPath(target), StringComparison.OrdinalIgnoreCase); }
        catch { return false; }
    }

    public static bool IsRegistered(string? exePath = null)
    {
        if (!OperatingSystem.IsWindows()) return false;
        string target;
        // An unknown program path counts as not registered instead of throwing.
        try { target = Target(exePath); } catch { return false; }
        using var key = Registry.CurrentUser.OpenSubKey(@"Software\Classes\Applications\" + AppKeyName + @"\shell\open\command");
        return CommandNames(key?.GetValue("") as string, target);
    }

    [System.Runtime.InteropServices.DllImport("shell32.dll")]
    private static extern void SHChangeNotify(uint wEventId, uint uFlags, IntPtr dwItem1, IntPtr dwItem2);

    private static void NotifyShell()
    {
        // Tells Explorer that associations changed, so the new entries show without signing out. A
        // failure is ignored because the registry is already written.
        try { SHChangeNotify(0x08000000, 0, IntPtr.Zero, IntPtr.Zero); } // SHCNE_ASSOCCHANGED
        catch { }
    }
}
