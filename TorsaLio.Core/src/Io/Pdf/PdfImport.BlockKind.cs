/*
 * Declares PdfImport's private two-valued kind that tells text blocks from figures.
 */
using System;

namespace TorsaLio.Io.Pdf;

internal sealed partial class PdfImport : IDisposable
{
    private enum BlockKind
    {
        Text,
        Figure,
    }
}
