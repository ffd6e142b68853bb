using System;
using System.IO;
using System.Threading.Tasks;
using Avalonia.Threading;

namespace TorsaLio.UI;

/// <summary>
/// What a store purchase attempt came to, with an optional message.
/// </summary>
public readonly record struct StoreResult(StoreOutcome Outcome, string? Message = null);

/// <summary>
/// The paid-edition purchase, phone-side. A store purchase is kept apart from the licence
/// file path <see cref="AboutInfo.Install"/> serves.
/// </summary>
public static class StorePurchase
{
    /// <summary>
    /// The store the purchase is made through, or null where the build has none. Set by the
    /// shell project that knows its store.
    /// </summary>
    public static IStorePurchase? Store { get; set; }

    /// <summary>
    /// Lets a test apply the phone purchase rules off a phone.
    /// </summary>
    public static bool PhoneRulesForTest { get; set; }

    /// <summary>Whether the purchase rules apply: an Android or iOS process, or a test that
    /// says so.</summary>
    public static bool PhoneRules => OperatingSystem.IsAndroid() || OperatingSystem.IsIOS() || PhoneRulesForTest;

    /// <summary>
    /// The marker in the editor's own folder that remembers an owned unlock across restarts.
    /// </summary>
    private static string FactFile => Path.Combine(Preferences.Folder, "store-unlock");

    /// <summary>
    /// False whenever Store is null, even if a marker is on disk. The marker must begin with
    /// "owned", matched ordinally; an unreadable file counts as not owned.
    /// </summary>
    public static bool Owned
    {
        get
        {
            if (Store == null) return false;
            try { return File.Exists(FactFile) && File.ReadAllText(FactFile).StartsWith("owned", StringComparison.Ordinal); }
            catch { return false; }
        }
    }

    /// <summary>Carries a store's answer forward: an owned unlock writes the marker, a
    /// confirmed not-owned answer removes it; any other answer leaves it as it is.</summary>
    public static void Remember(StoreResult answer)
    {
        switch (answer.Outcome)
        {
            // Only a definite answer touches the marker; any other outcome leaves it as it was.
            case StoreOutcome.Owned or StoreOutcome.NotOwned:
                try
                {
                    if (answer.Outcome == StoreOutcome.Owned)
                    {
                        // The folder may not exist yet on a first run.
                        Directory.CreateDirectory(Preferences.Folder);
                        // The store name is only a suffix; Owned reads just the "owned" prefix.
                        File.WriteAllText(FactFile, "owned " + (Store?.StoreName));
                    }
                    else if (File.Exists(FactFile))
                        File.Delete(FactFile);
                }
                catch { }
                break;
        }
    }

    /// <summary>Asks the store to restore the purchase and remembers its answer. A failure
    /// leaves the remembered fact untouched.</summary>
    public static async Task RefreshAsync()
    {
        // A local copy, so reassigning Store during the await does not change which store answers.
        var store = Store;
        if (store == null) return;
        // A thrown restore is swallowed before Remember runs, leaving the marker untouched.
        try { Remember(await store.RestoreAsync()); }
        catch { }
    }

    /// <summary>Whether the build offers to install a pasted licence at all.</summary>
    public static bool KeyEntryOffered { get; set; } = true;
}
