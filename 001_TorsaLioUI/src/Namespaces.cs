// Namespaces that the window's files name in a using directive but take nothing from
// (MainWindow.5/.7/.12/.13/.14/.21, .PasteMenu, ClipboardImages). A using must name a
// namespace that exists, so each is declared here, empty: nothing in them is used yet.
namespace TorsaLio.Ai { }
namespace TorsaLio.Diagnostics { }
namespace TorsaLio.Embedded { }
namespace TorsaLio.Handwriting { }
namespace TorsaLio.Io.Toc { }
namespace TorsaLio.Io.Writeable { }
namespace TorsaLio.Layout.Pagination { }
namespace TorsaLio.Orator { }
namespace TorsaLio.Printing { }
namespace TorsaLio.Providers { }
namespace TorsaLio.Rendering { }
namespace TorsaLio.Security { }
namespace TorsaLio.Services { }
namespace TorsaLio.Tables { }
namespace TorsaLio.Tools { }

namespace TorsaLio.Theme
{
    /// Named by MainWindow.21's alias `Fonts`; the window takes its fonts from
    /// App.RegisterBundledFonts and PdfWriter.EnsureFonts, so this holds nothing.
    internal static class ThemeFonts { }
}

namespace TorsaLio.UI
{
    /// Imported statically by MainWindow.19, which builds its menus with MainWindow's
    /// own helpers; nothing is taken from here.
    internal static class MenuBuilder { }
}
