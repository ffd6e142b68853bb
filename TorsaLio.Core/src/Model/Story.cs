#nullable disable
using System.Collections.Generic;

namespace TorsaLio.Model;

// A flow of paragraphs of one kind, presented under an edit context and tied to an anchor.
public sealed record Story(StoryKind Kind, List<Paragraph> Paragraphs,
                           TorsaLio.Layout.EditContext Context, int Anchor);
