/*
 * Immutable value holding an edit context, a start and end document position, a story kind and an
 * integer anchor.
 */
using TorsaLio.Layout;
using TorsaLio.Model;

namespace TorsaLio.Editing;

public readonly record struct FoundHit(EditContext Context, DocPosition Start,
    DocPosition End, StoryKind Story, int Anchor);
