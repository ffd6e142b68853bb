using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace TorsaLio.L10n;

/// The keyboard shortcuts, and the named sets that move some of them to where
/// Word in another language puts them.
///
/// The default remains the English set, just as the default UI remains
/// English. A person who learned the keyboard in another Word may choose
/// that one; a command the chosen set changes answers to that set's gestures.
public static class Shortcuts
{
    /// <summary>
    /// Main is the gesture that Gesture, Say and the moved index follow; Also gestures reach only
    /// CommandFor and AlsoKeys.
    /// </summary>
    public sealed record Keys(string Main, string[] Also);

    /// <summary>
    /// The commands and the standard gestures for each.
    /// </summary>
    public static readonly IReadOnlyList<(string Command, Keys K)> Standard =
    [
        ("New", K("Ctrl+N")), ("Open", K("Ctrl+O")), ("Save", K("Ctrl+S")),
        ("SaveAs", K("Ctrl+Shift+S")),
        ("Print", K("Ctrl+P")), ("PrintPreview", K("Ctrl+F2")),
        ("Undo", K("Ctrl+Z")), ("Redo", K("Ctrl+Y", "Ctrl+Shift+Z")),
        ("Cut", K("Ctrl+X")), ("Copy", K("Ctrl+C")),
        ("Paste", K("Ctrl+V")), ("PasteText", K("Ctrl+Shift+V")),
        ("SelectAll", K("Ctrl+A")), ("Find", K("Ctrl+F", "Ctrl+H")),
        ("GoTo", K("Ctrl+G", "F5")),
        ("ViewSingle", K("Ctrl+D1")), ("ViewContinuous", K("Ctrl+D2")),
        ("ViewGrid", K("Ctrl+D3")), ("ViewSpread", K("Ctrl+D4")),
        ("ZoomIn", K("Ctrl+OemPlus")), ("ZoomOut", K("Ctrl+OemMinus")), ("Zoom100", K("Ctrl+D0")),
        ("PageBreak", K("Ctrl+Enter")), ("ColumnBreak", K("Ctrl+Shift+Enter")),
        ("Footnote", K("Ctrl+Alt+F")), ("Endnote", K("Ctrl+Alt+D")),
        ("NonBreakingSpace", K("Ctrl+Shift+Space")), ("Hyperlink", K("Ctrl+K")),
        ("Bold", K("Ctrl+B", "Ctrl+Shift+B")), ("Italic", K("Ctrl+I", "Ctrl+Shift+I")),
        ("Underline", K("Ctrl+U", "Ctrl+Shift+U")),
        ("Font", K("Ctrl+D")), ("RevealFormatting", K("Shift+F1")),("MarkIndexEntry", K("Alt+Shift+X")),
        ("AlignLeft", K("Ctrl+L")), ("Center", K("Ctrl+E")),
        ("AlignRight", K("Ctrl+R")), ("Justify", K("Ctrl+J")),
        ("ClearFormatting", K("Ctrl+Space")), ("CopyFormat", K("Ctrl+Alt+C", "Ctrl+Shift+C")), ("PasteFormat", K("Ctrl+Alt+V")),
        ("FormattingMarks", K("Ctrl+Shift+D8")),
        ("Navigator", K("Ctrl+Shift+O")),
        ("TrackChanges", K("Ctrl+Shift+E")),
        ("NextChange", K("Alt+N")), ("PreviousChange", K("Alt+P")),
        ("Comment", K("Ctrl+Alt+M")),
        ("ReadAloud", K("Ctrl+Alt+Space")),
        ("Spelling", K("F7")), ("Dictate", K("Win+H")),
        ("Thesaurus", K("Shift+F7")),
        ("UpdateField", K("F9", "Alt+Shift+U")),
        ("ToggleFieldCodes", K("Shift+F9")), ("ToggleAllFieldCodes", K("Alt+F9")),
        ("LockField", K("Ctrl+F11")), ("UnlockField", K("Ctrl+Shift+F11")),
        ("NextField", K("F11", "Alt+F1")), ("PreviousField", K("Shift+F11", "Alt+Shift+F1")),
        ("InsertField", K("Ctrl+F9")), ("InsertDateField", K("Alt+Shift+D")),
        ("InsertTimeField", K("Alt+Shift+T")), ("InsertPageField", K("Alt+Shift+P")),
    ];

    /// <summary>
    /// What the German set changes.
    /// </summary>
    static Dictionary<string, Keys> GermanChanges() => new()
    {
        ["Bold"] = K("Ctrl+Shift+F"),
        ["Italic"] = K("Ctrl+Shift+K"),
        ["Underline"] = K("Ctrl+Shift+U"),
        ["Justify"] = K("Ctrl+B"),
    };

    /// The set in effect.
    public static KeySet Current { get; private set; } = null!;
    /// Gesture → command name, for every gesture of the current set.
    static Dictionary<string, string> _commandByKey = new();

    /// <summary>
    /// standard gesture → the gesture the chosen set puts that command on. A
    /// set only says what it *changes*, so only the commands it moves are here.
    /// </summary>
    static Dictionary<string, string> _moved = new();

    public static bool IsStandard => Current.Id.Length == 0;

    /// Raised when <see cref="Use"/> installs a different set, after the
    /// indexes that describe it are in place.
    public static event Action? Changed;

    /// <summary>
    /// The sets a person may choose; the first is the standard one.
    /// </summary>
    public static readonly IReadOnlyList<KeySet> Sets =
    [
        // The first set is the one that was here all along, and what a person who
        // chooses nothing gets.
        new("", L.N("Standard (as Word in English)"), "Word in English, measured with FindKey (verify/keymap_en-US.tsv)", new Dictionary<string, Keys>()),
        new("word-fr", L.N("As Word in French"),
            "French Word's shipped key table, WWINTL.DLL 1036, Word 16.0.20326 (verify/keytab/)",
            new Dictionary<string, Keys>
            {
                ["Bold"] = K("Ctrl+G", "Ctrl+Shift+B"),
                ["AlignLeft"] = K("Ctrl+Shift+G"),
                ["AlignRight"] = K("Ctrl+Shift+D"),
                // Ctrl+G is Bold here, so Go To moves to Ctrl+B.
                ["GoTo"] = K("Ctrl+B", "F5"),
                ["TrackChanges"] = K("Ctrl+Shift+R"),
                ["Footnote"] = K("Ctrl+Alt+B"),
                ["Endnote"] = K("Ctrl+Alt+F"),
                ["InsertTimeField"] = K("Alt+Shift+H"),
            }),
        new("word-es", L.N("As Word in Spanish"),
            "Spanish Word's shipped key table, WWINTL.DLL 3082, Word 16.0.20326 (verify/keytab/)",
            new Dictionary<string, Keys>
            {
                ["New"] = K("Ctrl+U"),       // Ctrl+N is Bold
                ["Open"] = K("Ctrl+A"),
                ["Save"] = K("Ctrl+G"),       // Ctrl+S is Underline
                ["SaveAs"] = K("F12"),
                ["SelectAll"] = K("Ctrl+E"),  // Ctrl+A is Open
                ["Find"] = K("Ctrl+B", "Ctrl+L"),
                ["GoTo"] = K("Ctrl+I", "F5"),
                ["Bold"] = K("Ctrl+N", "Ctrl+Shift+N"),
                ["Italic"] = K("Ctrl+K", "Ctrl+Shift+K"),
                ["Underline"] = K("Ctrl+S", "Ctrl+Shift+S"),
                ["Font"] = K("Ctrl+M"),       // Ctrl+D is Align Right
                ["AlignLeft"] = K("Ctrl+Q"),
                ["Center"] = K("Ctrl+T"),     // Ctrl+E is Select All
                ["AlignRight"] = K("Ctrl+D"),
                ["Hyperlink"] = K("Ctrl+Alt+K"),
                ["Footnote"] = K("Ctrl+Alt+O"),
                ["Endnote"] = K("Ctrl+Alt+L"),
                ["Comment"] = K("Ctrl+Alt+A"),
                ["InsertDateField"] = K("Alt+Shift+F"),
                ["InsertTimeField"] = K("Alt+Shift+H"),
                ["PasteFormat"] = K("Ctrl+Alt+G"),
            }),
        new("word-de", L.N("As Word in German"),
            "NOT MEASURED: German Word's keys as independent German references agree on them, 2026-09-23 (verify/keytab/README.md names them); German Word is not installed on this PC",
            GermanChanges()),
    ];

    /// <summary>
    /// Field initializers run before this body, so Standard and Sets are already built. Current is
    /// set here before any member can read it.
    /// </summary>
    static Shortcuts() => Use("");


    /// Switches the keyboard and rebuilds the two indexes. Returns the id of
    /// the set in effect. <see cref="Changed"/> is raised only when the key
    /// set actually changes, and by then the indexes it describes are
    /// installed.
    public static string Use(string? id)
    {
        // No match is the Standard set, not an exception: a value left in the
        // settings by a build that has since dropped or renamed a set must open.
        var chosen = Sets.FirstOrDefault(s => s.Id.Equals(id?.Trim() ?? "", StringComparison.OrdinalIgnoreCase)) ?? Sets[0];
        // On the first call Current is still null, so the set chosen by the static constructor
        // counts as a change. Choosing the set already in effect rebuilds the indexes but raises
        // nothing.
        bool changed = !ReferenceEquals(chosen, Current);
        Current = chosen;
        _commandByKey = BuildIndex(chosen);
        _moved = new(StringComparer.Ordinal);
        // Only a moved Main is recorded: French Bold gives Ctrl+B → Ctrl+G. A change that keeps
        // Main and alters only Also adds nothing here.
        foreach (var (cmd, std) in Standard)
            if (chosen.Changes.TryGetValue(cmd, out var k) && k.Main != std.Main)
                _moved[std.Main] = k.Main;

        // A throwing handler is caught here so the switch still stands and Use still returns.
        // Handlers after it in the invocation list are not called.
        if (changed) try { Changed?.Invoke(); } catch { }

        // An unknown id returns "", the standard set's id, so a caller can store the set really in
        // use.
        return chosen.Id;
    }

    public static Keys KeysOf(string command, KeySet? set = null)
    {
        set ??= Current;
        // A set's entry replaces the command's whole Keys. A changed command keeps a standard
        // alias only if the set lists it again, as the Spanish GoTo repeats F5.
        if (set.Changes.TryGetValue(command, out var k)) return k;
        foreach (var (cmd, std) in Standard)
            if (cmd == command) return std;
        // Reached only when the command is in neither the set's changes nor Standard.
        throw new ArgumentException("no such command: " + command);
    }

    static Dictionary<string, string> BuildIndex(KeySet set)
    {
        // Ordinal is enough because every stored gesture went through Canon, and CommandFor
        // canonicalizes the keystroke first.
        var h = new Dictionary<string, string>(StringComparer.Ordinal);
        // each command's gestures in the chosen set; the first command to
        // claim a gesture keeps it.
        foreach (var (cmd, _) in Standard)
        {
            var k = KeysOf(cmd, set);
            // Standard's order decides, so an earlier command's Also gesture beats a later
            // command's Main. Problems reports every such clash.
            h.TryAdd(k.Main, cmd);
            foreach (var a in k.Also) h.TryAdd(a, cmd);
        }
        return h;
    }

    /// The command a keystroke asks for, or null if it is not ours.
    public static string? CommandFor(string gesture)
        => _commandByKey.TryGetValue(Canon(gesture), out var c) ? c : null;

    /// The gesture the current set puts on the command whose standard gesture
    /// is given, canonical spelling.
    public static string Gesture(string standardGesture)
    {
        var c = Canon(standardGesture);
        // Only a command's standard Main is looked up. Any other gesture, and every gesture under
        // the standard set, comes back re-spelled only: "ctrl+b" gives "Ctrl+B".
        return _moved.TryGetValue(c, out var gesture) ? gesture : c;
    }

    /// For the manual: the other gestures, in the current set, of the command
    /// whose standard gesture is given. Empty when no command has that gesture.
    public static IReadOnlyList<string> AlsoKeys(string standardGesture)
    {
        var c = Canon(standardGesture);
        // Matches on Main only, so a command's Also gesture gives an empty list. The list comes
        // from the current set.
        foreach (var (cmd, std) in Standard)
            if (std.Main == c) return KeysOf(cmd).Also;
        return [];
    }

    /// Every way this set can go wrong, in English, for the tests and for
    /// anyone adding a set. A collision here would give one keystroke two
    /// jobs; a command with no key is a command you cannot reach; an unknown
    /// changed command is one this file never heard of.
    public static List<string> Problems(KeySet set)
    {
        var p = new List<string>();
        var owner = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var (cmd, _) in Standard)
        {
            var k = KeysOf(cmd, set);
            // continue also skips the Also gestures, so their clashes go unchecked for this
            // command.
            if (string.IsNullOrEmpty(k.Main)) { p.Add(cmd + " has no key"); continue; }
            // Main is checked before Also. A gesture listed twice by one command is not reported,
            // and after a clash the first owner stays, as in BuildIndex.
            foreach (var g in k.Also.Prepend(k.Main))
                if (owner.TryGetValue(g, out var was) && was != cmd)
                    p.Add($"{g}: {was} and {cmd}");
                else owner[g] = cmd;
        }
        // Only Standard's commands are asked for, so a changed command absent from Standard never
        // reaches the indexes; it is reported here.
        foreach (var cmd in set.Changes.Keys)
            if (!Standard.Any(s => s.Command == cmd))
                p.Add("unknown command " + cmd);
        return p;
    }

    /// <summary>
    /// Whether Ctrl+Alt with this key typed a character (as AltGr does) rather
    /// than asking for a shortcut: the symbol is printable, not white space,
    /// and not just the key's own letter or digit.
    /// </summary>
    public static bool TypesACharacter(bool ctrl, bool alt, string key, string symbol)
    {
        // Both Ctrl and Alt must be down; Shift and Win are not looked at.
        if (!ctrl || !alt || string.IsNullOrEmpty(symbol)) return false;
        // One control or white-space character in the symbol is enough to treat the keystroke as a
        // shortcut.
        foreach (var c in symbol) if (char.IsControl(c) || char.IsWhiteSpace(c)) return false;
        var k = Canon(key);
        // Only a one-character key or a D-digit key has a name the symbol can echo; for F5 or
        // OemPlus, any printable symbol counts as typed. Ctrl+Alt+E giving "€" is true, giving "e"
        // is false, and Ctrl+Alt+D2 giving "2" is false.
        var name = k.Length == 1 ? k : (k.Length == 2 && k[0] == 'D' && char.IsDigit(k[1]) ? k[1..] : null);
        return name is null || !symbol.Equals(name, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The one spelling every alias reads as: the modifiers in the order Ctrl,
    /// Alt, Shift, Win, then the key by its standard name. Modifier names that
    /// are not known are left out.
    /// </summary>
    public static string Canon(string gesture)
    {
        if (string.IsNullOrWhiteSpace(gesture)) return "";
        var parts = gesture.Trim().Split('+');
        // A final empty part is the plus key itself ("Ctrl++").
        var symbol = parts[^1].Length == 0 && parts.Length >= 2 ? "OemPlus" : parts[^1].Trim();
        // Bit flags make modifier order and repeats irrelevant: "shift+ctrl+ctrl+s" gives
        // "Ctrl+Shift+S". The bits are 1 Ctrl, 2 Alt, 4 Shift and 8 Win.
        int mods = 0;
        for (int i = 0; i < parts.Length - 1; i++)
        {
            switch (parts[i].Trim().ToLowerInvariant())
            {
                // "Ctrl++" splits into "Ctrl", "" and ""; the middle empty part lands here.
                case "": break;              // tolerate "Ctrl++"
                case "ctrl" or "strg" or "control" or "ctl": mods |= 1; break;
                case "alt": mods |= 2; break;
                case "shift" or "umschalt" or "umsch" or "maj" or "mayús" or "mayus": mods |= 4; break;
                case "win" or "meta" or "cmd": mods |= 8; break;
                default: break;
            }
        }
        // Case is folded only for the names below. Any other key name stays as written, so "tab"
        // and "Tab" differ. A lone "f" is the letter F, because a function key needs digits after
        // the F.
        symbol = symbol.ToLowerInvariant() switch
        {
            "space" or "spacebar" or "espacio" or "espace" or "leertaste" => "Space",
            "enter" or "entrar" or "entrée" or "eingabe" or "eingabetaste" or "entree" or "return" => "Enter",
            "+" or "plus" => "OemPlus",
            "-" or "minus" => "OemMinus",
            _ when symbol is [var n] && char.IsDigit(n) => "D" + symbol,
            _ when symbol is [var ch] && char.IsLetter(ch) => symbol.ToUpperInvariant(),
            _ when symbol.Length >= 2 && (symbol[0] is 'f' or 'F') && symbol[1..].All(char.IsDigit) => "F" + symbol[1..],
            _ when symbol is ['d' or 'D', var d] && char.IsDigit(d) => "D" + d,
            _ => symbol
        };
        var sb = new StringBuilder();
        if ((mods & 1) != 0) sb.Append("Ctrl+");
        if ((mods & 2) != 0) sb.Append("Alt+");
        if ((mods & 4) != 0) sb.Append("Shift+");
        if ((mods & 8) != 0) sb.Append("Win+");
        return sb.Append(symbol).ToString();
    }

    /// For menus: <c>Ctrl+Shift+S</c> → <c>Strg+Umschalt+S</c>, <c>D1</c> → <c>1</c>.
    public static string Display(string gesture, string? language = null)
    {
        var lang = language ?? L.Language;
        // Canon first, so every alias prints one way.
        var parts = Canon(gesture).Split('+');
        var sb = new StringBuilder();
        for (int i = 0; i < parts.Length; i++)
        {
            if (i > 0) sb.Append('+');
            var p = parts[i];
            // Words translate only in their own position: modifier names when not last, Space and
            // Enter only as the key. Alt and Win print the same everywhere, and lang must be
            // exactly "de", "fr" or "es". "Ctrl+Shift+D8" in "de" gives "Strg+Umschalt+8".
            bool last = i == parts.Length - 1;
            sb.Append(p switch
            {
                "Ctrl" when !last && lang == "de" => "Strg",
                "Shift" when !last && lang == "de" => "Umschalt",
                "Shift" when !last && lang == "fr" => "Maj",
                "Shift" when !last && lang == "es" => "Mayús",
                "Space" when last && lang == "es" => "Espacio",
                "Enter" when last && lang == "es" => "Entrar",
                "Space" when last && lang == "de" => "Leertaste",
                "Space" when last && lang == "fr" => "Espace",
                "Enter" when last && lang == "de" => "Eingabe",
                "Enter" when last && lang == "fr" => "Entrée",
                "OemPlus" when last => "+",
                "OemMinus" when last => "-",
                _ when last && p.Length == 2 && p[0] == 'D' && char.IsDigit(p[1]) => p[1..],
                _ => p
            });
        }
        return sb.ToString();
    }

    /// <summary>
    /// A gesture written in a text, in any of the spellings <see cref="Display"/>
    /// uses.
    /// </summary>
    static readonly Regex _named =
        new(@"(?<![\p{L}\p{N}+])((?:(?:Ctrl|Strg|Alt|Shift|Umschalt|Maj|Mayús|Win)\+)+)(F1[0-2]|F[1-9]|Space|Leertaste|Espace|Espacio|Enter|Eingabe|Entrée|Entrar|[A-Z0-9])(?![\p{L}\p{N}])",
        RegexOptions.CultureInvariant);

    /// The text with every gesture the current set moved rewritten to where
    /// it is now, spelled as <see cref="Display"/> spells it; any other
    /// gesture stays exactly as written.
    public static string Say(string text)
    {
        // Every gesture the pattern matches contains '+', so text without one has nothing to
        // rewrite.
        if (_moved.Count == 0 || string.IsNullOrEmpty(text) || !text.Contains('+')) return text;
        // Canon reads back the names Display writes. Under the German set with L.Language "de",
        // "Strg+U" becomes "Strg+Umschalt+U". The pattern is case-sensitive, so "ctrl+u" is left
        // as written.
        return _named.Replace(text, m =>
            _moved.TryGetValue(Canon(m.Value), out var g) ? Display(g) : m.Value);
    }
    /// A named set: where its keys came from, and only what it changes.
    public sealed record KeySet(string Id, string Name, string Source,
        IReadOnlyDictionary<string, Keys> Changes);

    /// <summary>
    /// Canonicalizing here lets the tables use any alias and lets the indexes compare ordinally.
    /// Standard's initializer calls this before later fields exist, so Canon must not read static
    /// state.
    /// </summary>
    static Keys K(string main, params string[] also)
        => new(Canon(main), also.Select(Canon).ToArray());
}
