/*
 * A modal window that creates or edits one bibliography source, held as an XML element in the B
 * namespace. The constructor fills its controls from an existing element, if one is given. On OK
 * it validates the input and builds a new element through NewSource, and only then is that element
 * stored in Result. People parses "Last, First Middle; ..." text and PeopleText writes a role back
 * in that same form, so names survive a round trip through the dialog. Describe is separate and
 * renders a one-line summary of any source.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Avalonia.Controls;
using TorsaLio.Citations;
using static TorsaLio.L10n.L;
using static TorsaLio.Citations.WordSources;

namespace TorsaLio.UI;

public sealed class SourceDialog : Window
{
    /// <summary>
    /// Stays null unless OK succeeds, because it is set just before Close(true).
    /// </summary>
    public XElement Result { get; private set; }

    private static readonly XNamespace B = WordSources.B;

    /// <summary>
    /// The ComboBox index and this array's index must match, since the constructor and the OK
    /// handler both map one to the other. Key is what is written to SourceType, and Text is
    /// translated only for display.
    /// </summary>
    private static readonly (string Key, string Text)[] Types =
    [
        ("Book", "Book"), ("BookSection", "Book Section"), ("JournalArticle", "Journal Article"),
        ("ArticleInAPeriodical", "Article in a Periodical"), ("ConferenceProceedings", "Conference Proceedings"),
        ("Report", "Report"), ("InternetSite", "Web site"), ("DocumentFromInternetSite", "Document From Web site"),
        ("ElectronicSource", "Electronic Source"), ("Art", "Art"), ("SoundRecording", "Sound Recording"),
        ("Performance", "Performance"), ("Film", "Film"), ("Interview", "Interview"), ("Patent", "Patent"),
        ("Case", "Case"), ("Misc", "Miscellaneous"),
    ];

    private static List<string> TypeNames() =>
        Types.Select(t => T(t.Text)).ToList();

    /// <summary>
    /// Tag is the child element name read and written for each box. Labels come from FieldLabels
    /// and are matched to boxes by array index.
    /// </summary>
    private static readonly (string Tag, string Label)[] FieldBoxes =
    [
        ("Title", "Title:"), ("BookTitle", "Book, journal or site title:"), ("Year", "Year:"), ("Month", "Month:"),
        ("Day", "Day:"), ("City", "City:"), ("Publisher", "Publisher:"), ("Volume", "Volume:"), ("Issue", "Issue:"),
        ("Pages", "Pages:"), ("Edition", "Edition:"), ("URL", "URL:"), ("DOI", "DOI:"),
    ];

    private static string[] FieldLabels() =>
        FieldBoxes.Select(f => T(f.Label)).ToArray();

    /// <summary>
    /// Example: "Smith, John Paul; Doe" gives ("Smith","John","Paul") and ("Doe","",""). Everything
    /// after the first space of the given names becomes the middle part. Entries whose last name is
    /// empty, such as ", Ann", are dropped.
    /// </summary>
    public static List<(string, string, string)> People(string text) =>
        text.Split(';', StringSplitOptions.RemoveEmptyEntries).Select(p =>
        {
            var parts = p.Split(',', 2);
            var bits = (parts.Length > 1 ? parts[1].Trim() : "").Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
            return (parts[0].Trim(), bits.Length > 0 ? bits[0] : "", bits.Length > 1 ? bits[1] : "");
        }).Where(x => x.Item1.Length > 0).ToList();

    /// <summary>
    /// A null role or missing NameList yields "". Empty first or middle names are filtered, so Last
    /// "Smith" and First "Ann" gives "Smith, Ann" with no trailing space.
    /// </summary>
    private static string PeopleText(XElement role) => role == null
        ? "" : string.Join("; ", role.Element(B + "NameList")?.Elements(B + "Person").Select(p =>
            (string)p.Element(B + "Last") + ", " + string.Join(" ",
                new[] { (string)p.Element(B + "First") ?? "", (string)p.Element(B + "Middle") ?? "" }
                    .Where(x => x.Length > 0))) ?? []);

    public SourceDialog(XElement existing, IEnumerable<string> tagsInUse)
    {
        Ui.NameOnShow(this);
        Title = existing == null ? T("Create Source") : T("Edit Source");
        Width = 560;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        KeyDown += (_, e) => { if (e.Key == Avalonia.Input.Key.Escape) Close(); };

        // FindIndex returns -1 for a missing or unknown type, and Math.Max clamps that to index 0,
        // which is Book.
        var wordType = (string)existing?.Element(B + "SourceType") ?? "Book";
        var type = new ComboBox { ItemsSource = TypeNames(), SelectedIndex = Math.Max(0, Array.FindIndex(Types, t => t.Key == wordType)), Width = 260 };
        Avalonia.Automation.AutomationProperties.SetName(type, T("Type of source:").TrimEnd(':'));
        // The author role sits at Author/Author. A non-empty Corporate name replaces the person
        // list in the box and ticks the organisation check.
        var authorRole = existing?.Element(B + "Author")?.Element(B + "Author");
        var corporate = (string)authorRole?.Element(B + "Corporate") ?? "";
        var corp = Ui.Check(T("The author is an organisation"), corporate.Length > 0);
        var authors = new TextBox { Width = 360, Text = corporate.Length > 0 ? corporate : PeopleText(authorRole), Watermark = T("Last, First Middle; Last, First") };
        var editors = new TextBox { Width = 360, Text = PeopleText(existing?.Element(B + "Author")?.Element(B + "Editor")), Watermark = T("Last, First Middle; Last, First") };
        var boxes = FieldBoxes.ToDictionary(f => f.Tag, f =>
        {
            var value = (string)existing?.Element(B + f.Tag) ?? "";
            // OK writes this box under a type-specific element name, so on load it is filled from
            // whichever of those names the source uses.
            if (f.Tag == "BookTitle" && value.Length == 0)
                value = (string)existing?.Element(B + "JournalName") ?? (string)existing?.Element(B + "InternetSiteTitle") ?? (string)existing?.Element(B + "PeriodicalTitle") ?? "";
            return new TextBox { Width = 360, Text = value };
        });
        var problem = Ui.Problem();
        // Comparison ignores case, so "Smi19" and "smi19" count as the same tag.
        var tags = new HashSet<string>(tagsInUse, StringComparer.OrdinalIgnoreCase);

        var panel = Ui.Column(6);
        panel.Children.Add(Ui.Labeled(T("Type of source:"), type));
        panel.Children.Add(Ui.Labeled(T("Author:"), authors));
        panel.Children.Add(corp);
        panel.Children.Add(Ui.Labeled(T("Editor:"), editors));
        string[] labels = FieldLabels();
        for (var i = 0; i < FieldBoxes.Length; i++) panel.Children.Add(Ui.Labeled(labels[i], boxes[FieldBoxes[i].Tag]));
        panel.Children.Add(problem);
        panel.Children.Add(Ui.Buttons(Ui.Button(T("OK"), () =>
        {
            var key = Types[Math.Max(0, type.SelectedIndex)].Key;
            var title = (boxes["Title"].Text ?? "").Trim();
            var author = (authors.Text ?? "").Trim();
            // Either a title or an author is enough to continue.
            if (title.Length == 0 && author.Length == 0) { problem.Text = T("Give the source a title or an author."); return; }
            // An existing tag is kept, so editing a source never renames it.
            var tag = (string)existing?.Element(B + "Tag") ?? "";
            if (tag.Length == 0)
            {
                // On an empty person list, FirstOrDefault gives a default tuple whose Item1 is
                // null, so the title is used. Example: author "Smith, Ann" with year "2019" gives
                // "Smi" + "19" = "Smi19"; if that tag is taken, "Smi19a", "Smi19b" and so on are
                // tried.
                var basis = corp.IsChecked == true ? author : (People(author).FirstOrDefault().Item1 ?? title);
                var stem = new string(basis.Where(char.IsLetter).Take(3).ToArray());
                if (stem.Length == 0) stem = "Src";
                var year = (boxes["Year"].Text ?? "").Trim();
                var baseTag = stem + (year.Length >= 2 ? year[^2..] : "");
                tag = baseTag;
                var letter = 0;
                while (tags.Contains(tag)) tag = baseTag + (char)('a' + letter++);
            }

            // Each entry holds a role name, its person list and a corporate name, and the
            // corporate name is used only for an organisation author.
            var roles = new List<(string, List<(string, string, string)>, string)>();
            if (corp.IsChecked == true) roles.Add(("Author", [], author)); else roles.Add(("Author", People(author), ""));
            if ((editors.Text ?? "").Trim().Length > 0) roles.Add(("Editor", People(editors.Text), ""));
            // The single container box is saved under the name that matches the chosen type.
            var containerField = key switch { "JournalArticle" => "JournalName", "ArticleInAPeriodical" => "PeriodicalTitle",
                "InternetSite" or "DocumentFromInternetSite" => "InternetSiteTitle", _ => "BookTitle" };
            var fields = FieldBoxes.Select(f => (f.Tag == "BookTitle" ? containerField : f.Tag, boxes[f.Tag].Text ?? "")!);
            var source = NewSource(tag, key, roles, fields);
            // Carries over child elements the dialog neither produced nor manages, so data it
            // cannot edit is kept. Managed names are excluded even when NewSource did not emit
            // them, so a field cleared here is not restored from the old element.
            if (existing != null)
                foreach (var e in existing.Elements())
                    if (source.Element(e.Name) == null && !(e.Name.LocalName is "Author" or "Tag" or "SourceType")
                        && !FieldBoxes.Any(f => f.Tag == e.Name.LocalName)
                        && e.Name.LocalName is not ("JournalName" or "PeriodicalTitle" or "InternetSiteTitle"))
                        source.Add(new XElement(e));
            Result = source;
            Close(true);
        }, true), Ui.Button(T("Cancel"), () => Close(false), false)));

        Content = Ui.Scrolling(panel);
        Opened += (_, _) => authors.Focus();
    }

    /// <summary>
    /// Uses Author/Author, otherwise the first role under Author, such as an editor. A corporate
    /// name is preferred over the comma-joined last names. Example: Smith and Doe, year 2020, title
    /// "X" gives "Smith, Doe (2020). X". With no author it gives "—. X".
    /// </summary>
    public static string Describe(XElement s)
    {
        var author = s.Element(B + "Author")?.Element(B + "Author")
                     ?? s.Element(B + "Author")?.Elements().FirstOrDefault();
        var set = (string)author?.Element(B + "Corporate")
                  ?? string.Join(", ", author?.Element(B + "NameList")?.Elements(B + "Person").Select(p => (string)p.Element(B + "Last") ?? "") ?? []);
        var year = (string)s.Element(B + "Year") ?? "";
        var title = (string)s.Element(B + "Title") ?? "";
        return (set.Length > 0 ? set : "—") + (year.Length > 0 ? " (" + year + ")" : "") + ". " + title;
    }
}
