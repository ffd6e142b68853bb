using System.IO;
using System.Reflection;

namespace TorsaLio.QuickStart;

/// <summary>
/// The quick start guide out of the embedded resources: one PDF per
/// device, in every translation that exists.
/// </summary>
public static class QuickStartGuide
{
    /// <summary>The devices a guide is written for.</summary>
    public static readonly string[] Devices = { "windows", "linux", "android", "iphone-ipad" };

    /// <summary>
    /// This device's, whose steps describe what the device does.
    /// Null where none are written for this platform, so the menu
    /// can leave the item off rather than guess.
    /// </summary>
    public static string? Device() =>
        OperatingSystem.IsAndroid() ? "android"
        : OperatingSystem.IsIOS() ? "iphone-ipad"
        : OperatingSystem.IsWindows() ? "windows"
        : OperatingSystem.IsLinux() ? "linux"
        : null;

    /// <summary>
    /// The resource for a device and a language: that language where it
    /// exists, else its bare language tag, else US English. Null where
    /// there is none for that device.
    /// </summary>
    public static string? ResourceFor(string device, string language)
    {
        // The list of embedded names is fetched again on every call.
        var have = typeof(QuickStartGuide).Assembly.GetManifestResourceNames()
            .Where(n => n.StartsWith("QuickStart/", StringComparison.Ordinal)).ToList();
        var tags = new List<string>();
        if (!string.IsNullOrWhiteSpace(language))
        {
            tags.Add(language);
            int dash = language.IndexOf('-');
            // "pt-BR" tries "pt-BR", then "pt", then "en-US". Only the part before the first dash
            // is used as the fallback.
            if (dash > 0) tags.Add(language[..dash]);
        }
        tags.Add("en-US");
        foreach (var tag in tags)
        {
            string want = "QuickStart/" + tag + "/" + device + ".pdf";
            // The comparison ignores case, so the embedded name's casing can differ from the
            // request.
            var hit = have.FirstOrDefault(n => string.Equals(Slashed(n), want, StringComparison.OrdinalIgnoreCase));
            if (hit != null) return hit;
        }
        return null;
    }

    /// <summary>Manifest names may use backslashes; compare with forward slashes.</summary>
    private static string Slashed(string n) => n.Replace('\\', '/');

    /// <summary>
    /// Copy the guide, best language first, into the folder as
    /// "TorsaLio Quick Start.pdf", or under a numbered name when
    /// that file is held open by another program.
    ///
    /// Returns the path written, or null when there is none for
    /// this device, or where it couldn't go.
    ///
    /// The same bytes already there are left alone rather than
    /// rewritten.
    /// </summary>
    public static string? Extract(string device, string language, string folder)
    {
        var res = ResourceFor(device, language);
        if (res == null) return null;
        using var stream = typeof(QuickStartGuide).Assembly.GetManifestResourceStream(res);
        if (stream == null) return null;
        Directory.CreateDirectory(folder);
        using var ms = new MemoryStream();
        stream.CopyTo(ms);
        var bytes = ms.ToArray();
        // Nine names at most: the plain one, then "(2)" to "(9)". If all are held or fail, the
        // result is null.
        for (int n = 1; n <= 9; n++)
        {
            string path = Path.Combine(folder,
                n == 1 ? "TorsaLio Quick Start.pdf" : "TorsaLio Quick Start (" + n + ").pdf");
            try
            {
                if (File.Exists(path))
                {
                    // A copy another program still holds is passed over
                    // for the next name.
                    try { using var probe = new FileStream(path, FileMode.Open,
                              FileAccess.ReadWrite, FileShare.None); }
                    catch (IOException) { continue; }
                    catch (UnauthorizedAccessException) { continue; }
                    // Identical content returns the existing path without writing.
                    if (SameBytes(path, bytes)) return path;
                }
                // A file that is not held but differs is overwritten.
                File.WriteAllBytes(path, bytes);
                return path;
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
        return null;
    }

    private static bool SameBytes(string path, byte[] bytes)
    {
        try
        {
            using var f = new FileStream(path, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete);
            // A different length means different content, so nothing is read.
            if (f.Length != bytes.Length) return false;
            var other = new byte[bytes.Length];
            int got = 0;
            while (got < other.Length)
            {
                int n = f.Read(other, got, other.Length - got);
                // A short read leaves got below the length, so the check below fails.
                if (n <= 0) break;
                got += n;
            }
            return got == bytes.Length && other.AsSpan().SequenceEqual(bytes);
        }
        // Held or gone fails the comparison.
        catch (IOException) { return false; }
    }
}
