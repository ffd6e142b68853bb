using System;
using Avalonia.Markup.Xaml;

namespace TorsaLio.L10n;

/// <summary>
/// A markup extension that puts the translated string for <see cref="Key"/> into the
/// markup, resolved once, when the markup is loaded.
/// </summary>
public sealed class TExtension : MarkupExtension
{
    public string Key { get; set; }

    /// <summary>
    /// The key is looked up in each ProvideValue call. Setting Key afterwards does not change
    /// strings already placed in markup.
    /// </summary>
    public TExtension(string key) => Key = key;

    /// <summary>Returns the translated string for the carried key.</summary>
    public override object ProvideValue(IServiceProvider serviceProvider) => L.T(Key);
}
