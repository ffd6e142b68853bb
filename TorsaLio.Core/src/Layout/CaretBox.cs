namespace TorsaLio.Layout;

/// <summary>A caret's position in device space: which page, plus the point and line of the caret itself.</summary>
public readonly record struct CaretBox(int Page, double X, double Y, double Height);

/// <summary>
/// A rectangle on one page in device space; selection and field highlights are returned as lists of
/// these.
/// </summary>
public readonly record struct PageRect(int Page, double X, double Y, double Width, double Height);
