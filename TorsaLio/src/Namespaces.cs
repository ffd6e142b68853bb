// Namespaces that the window's files name in a using directive but take nothing from
// (MainWindow.MiniBar/.Dialogs/.Open/.AutoSave/.ReadMode/.SeriesThemes/.FormatDialogs, .PasteMenu,
// ClipboardImages). A using must name a namespace or type that exists, so each is declared
// here, empty: nothing in them is used yet.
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
namespace TorsaLio.Theme { internal static class ThemeFonts { } }
namespace TorsaLio.UI { internal static class MenuBuilder { } }
