/*
 * Holds one citation as a note index plus a list of cites.
 */
using System.Collections.Generic;

namespace TorsaLio.Citations
{
    public sealed class CslCitation
    {
        public int NoteIndex;
        public readonly List<CslCite> Cites = new List<CslCite>();
    }
}
