using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Controls;
using TorsaLio.Model;
using TorsaLio.Publishing;

namespace TorsaLio.UI;

/// <summary>The combo that offers the paper for the cover, filled against the destination's binding — each offering
/// only the paper that binding supports, so a choice that cannot be printed never appears.</summary>
internal sealed class PaperChoice(Document doc)
{
    public readonly ComboBox Box = new() { Width = 400 };
    private List<CoverPaper> _papers = [];

    public void Fill(Destination d)
    {
        // A destination that is not printed falls back to the default one, so the list and the word always come from
        // a print binding.
        var e = PublishingRules.IsPrint(d) ? d : default(Destination);
        var papers = CoverPapers.For(e).ToList();
        // Left alone when the list is unchanged: pushing a new ItemsSource would throw the selection away.
        if (papers.SequenceEqual(_papers) && Box.ItemsSource is not null) return;
        _papers = papers;
        Box.ItemsSource = papers.Select(CoverPapers.DisplayName).ToList();
        // The paper the document holds already, on the binding's own scale, so the box opens on that; otherwise on
        // the first paper.
        var current = CoverPapers.Parse(doc.PrintPaper, e);
        // A stored paper that this binding does not offer opens the box on the first entry.
        Box.SelectedIndex = current is { } p && papers.Contains(p) ? papers.IndexOf(p) : 0;
    }

    /// <summary>The paper in the box on the binding-independent scale — <see cref="CoverPapers.Word"/>.</summary>
    public string Word => CoverPapers.Word(_papers[Math.Max(0, Math.Min(Box.SelectedIndex, _papers.Count - 1))]);
}
