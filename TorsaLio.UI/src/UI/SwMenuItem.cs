using System;
using System.Linq;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Automation.Peers;
using Avalonia.Automation.Provider;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;

namespace TorsaLio.UI
{
    /// <summary>
    /// A menu item, styled as a plain menu item, whose automation peer opens a submenu
    /// on a screen reader's invoke and gives the keyboard back to the document when
    /// the menu is finished with.
    /// </summary>
    public class SwMenuItem : MenuItem
    {
        /// <summary>
        /// One remembered element for the whole app. It is held weakly so it does not keep a closed
        /// window's control alive, and it is cleared each time the keyboard is given back.
        /// </summary>
        private static WeakReference<InputElement> s_keyboardBefore;

        /// <summary>
        /// Makes the MenuItem theme and styles apply to this subclass.
        /// </summary>
        protected override Type StyleKeyOverride => typeof(MenuItem);

        protected override AutomationPeer OnCreateAutomationPeer() => new Peer(this);

        /// <summary>
        /// Invoke the item as a screen reader does: an item with children opens its
        /// submenu; a command closes the bar, gives the keyboard back and raises Click.
        /// </summary>
        internal void InvokeAsAScreenReaderDoes()
        {
            // A disabled item ignores the invoke.
            if (!IsEffectivelyEnabled) return;
            if (ItemCount > 0) { OpenAsAScreenReaderDoes(); return; }

            // A command: close the nearest menu first.
            for (var a = Parent; a is not null; a = a.Parent)
                if (a is MenuBase bar)
                {
                    // A failed close is ignored so that Click is still raised.
                    try { bar.Close(); } catch { }
                    // Only a menu bar gives the keyboard back; any other MenuBase is just closed.
                    // Passing false skips the inactive-window test.
                    if (bar is Menu m) GiveTheKeyboardBack(m, false);
                    break;
                }

            // Raised after the refocus, so a command that moves focus itself has the last word.
            RaiseEvent(new RoutedEventArgs(ClickEvent));
        }

        /// <summary>
        /// Open the submenu, remembering where the keyboard was, so that it can be given
        /// back when the bar closes.
        /// </summary>
        private void OpenAsAScreenReaderDoes()
        {
            try
            {
                // Only focus outside every menu is remembered. Opening a nested submenu keeps the
                // earlier remembered element.
                var focused = TopLevel.GetTopLevel(this)?.FocusManager?.GetFocusedElement() as InputElement;
                if (focused is not null && !InAMenu(focused))
                    s_keyboardBefore = new WeakReference<InputElement>(focused);
                if (InputTrace.Enabled)
                    InputTrace.Log("menu: opened for a screen reader; the keyboard was with "
                        + Kind(TopLevel.GetTopLevel(this)?.FocusManager?.GetFocusedElement()));

                // Give the keyboard back when the bar closes.
                for (var a = Parent; a is not null; a = a.Parent)
                    if (a is Menu bar)
                    {
                        bar.Closed -= s_barClosed;  // The same bar can open twice; one handler.
                        bar.Closed += s_barClosed;
                        break;
                    }
            }
            catch { }
            // Opens even if remembering or subscribing failed.
            Open();
        }

        /// <summary>
        /// True for the item or bar itself, or for anything inside a menu item, such as header
        /// content.
        /// </summary>
        private static bool InAMenu(object e) =>
            e is MenuItem or MenuBase
            || (e is Visual v && v.FindAncestorOfType<MenuItem>() is not null);

        /// <summary>
        /// A single static delegate, so the removal before each subscription matches the handler
        /// added earlier. A new lambda each time would not match.
        /// </summary>
        private readonly static System.EventHandler<RoutedEventArgs> s_barClosed = (s, _) =>
        {
            if (s is Menu bar) GiveTheKeyboardBack(bar, true);
        };

        /// <summary>
        /// Give the keyboard back to the writer, once, however the menu is finished with:
        /// to where it was before the menu opened, else to the document, and only while
        /// it is still inside the menu or nowhere.
        /// </summary>
        private static void GiveTheKeyboardBack(Menu bar, bool fromItsClosing)
        {
            try
            {
                // Unsubscribing and clearing first mean that a second call for the same closing
                // has nothing remembered. It can then only fall back to the document, and only if
                // focus is still in the menu or nowhere.
                bar.Closed -= s_barClosed;
                var before = s_keyboardBefore;
                s_keyboardBefore = null;
                var host = TopLevel.GetTopLevel(bar);
                // A bar that is no longer in a window has nothing to focus.
                if (host is null) return;
                if (InputTrace.Enabled)
                    InputTrace.Log("menu: closed (" + (fromItsClosing ? "its own closing" : "a command or a collapse") + "); the keyboard is with " + Kind(host.FocusManager?.GetFocusedElement()));

                // A closing seen while its window is inactive leaves focus alone. The command and
                // collapse paths skip this test.
                if (fromItsClosing && host is Window { IsActive: false }) return;
                var held = host.FocusManager?.GetFocusedElement();
                // Focus that is already outside the menu, for example moved by a command, is left
                // where it is.
                if (held is not null && !InAMenu(held)) return;

                // The remembered element is used only if it is still alive, in the same window,
                // visible, enabled and focusable.
                var back = before is not null && before.TryGetTarget(out var b)
                    && ReferenceEquals(TopLevel.GetTopLevel(b), host)
                    && b.IsEffectivelyVisible && b.IsEffectivelyEnabled && b.Focusable ? b : null;
                // Otherwise focus goes to the first visible, enabled DocumentView in the window.
                back ??= host.GetVisualDescendants().OfType<DocumentView>().FirstOrDefault(v => v.IsEffectivelyVisible && v.IsEffectivelyEnabled);
                var was = back?.Focus() ?? false;
                if (InputTrace.Enabled)
                    InputTrace.Log($"menu: the keyboard given to {Kind(back)}: {(was ? "taken" : "NOT taken")}; it is now with {Kind(host.FocusManager?.GetFocusedElement())}");
            }
            catch (Exception ex) { if (InputTrace.Enabled) InputTrace.Log("menu: giving the keyboard back failed: " + ex.GetType().Name); }
        }

        private static string Kind(object e) =>
            e is null ? "nothing" : "a " + e.GetType().Name + (e is Visual v && TopLevel.GetTopLevel(v) is null ? " (no longer in a window)" : "");
        private sealed class Peer : MenuItemAutomationPeer, IInvokeProvider, IExpandCollapseProvider
        {
            private readonly SwMenuItem _item;
            public Peer(SwMenuItem owner) : base(owner) => _item = owner;
            public void Invoke() => _item.InvokeAsAScreenReaderDoes();

            // The toolkit's menu peer offers expand/collapse only on items with a submenu; this
            // one answers on every item, so a plain command can say it holds none.
            protected override object? GetProviderCore(Type providerType) =>
                providerType == typeof(IExpandCollapseProvider) ? this : base.GetProviderCore(providerType);

            /// <summary>
            /// When a name is set, the base name is used. Example: access text "_Save As…" gives
            /// "Save As", and "Find__Replace" gives "Find_Replace".
            /// </summary>
            protected override string GetNameCore()
            {
                // Unless a name is set, a header that is a panel is named by its first
                // non-empty access text, without the access marks.
                if (string.IsNullOrWhiteSpace(AutomationProperties.GetName(_item)))
                    if (_item.Header is Panel p &&
                        p.Children.OfType<AccessText>().Select(a => a.Text)
                            .FirstOrDefault(t => !string.IsNullOrWhiteSpace(t)) is { } t)
                        return Plain(t);
                return base.GetNameCore();
            }

            protected override string GetAcceleratorKeyCore()
            {
                // The shortcut is the first non-empty text in the header panel that is
                // not the access text.
                var p = _item.Header as Panel;
                // AccessText derives from TextBlock, so it has to be excluded here by type.
                var acc = p?.Children.OfType<TextBlock>().FirstOrDefault(
                    t => t is not AccessText && !string.IsNullOrWhiteSpace(t.Text));
                return acc?.Text ?? base.GetAcceleratorKeyCore();
            }

            /// <summary>
            /// The header text without the access marks; a doubled underscore stands for a
            /// literal one. A trailing ellipsis and spaces are dropped.
            /// </summary>
            private static string Plain(string s) =>
                s.Replace("__", "\u0001").Replace("_", "").Replace("\u0001", "_")
                 .Trim().TrimEnd('…', ' ');

            /// <summary>
            /// An item without children reports itself as a leaf.
            /// </summary>
            public ExpandCollapseState ExpandCollapseState =>
                _item.ItemCount == 0 ? ExpandCollapseState.LeafNode
                : _item.IsSubMenuOpen ? ExpandCollapseState.Expanded : ExpandCollapseState.Collapsed;

            public bool ShowsMenu => _item.ItemCount > 0;

            public void Expand()
            {
                // Disabled items and leaves ignore Expand.
                if (_item.ItemCount > 0 && _item.IsEffectivelyEnabled)
                {
                    // The same path an invoke takes.
                    _item.OpenAsAScreenReaderDoes();
                }
            }

            /// <summary>
            /// Close the submenu; a top-level item also closes the bar and gives the
            /// keyboard back.
            /// </summary>
            public void Collapse()
            {
                // With nothing open there is nothing to close, and no refocus happens.
                if (!_item.IsSubMenuOpen) return;
                _item.Close();
                // Only a top-level item also closes the bar; a nested item just closes its own
                // submenu.
                if (_item.Parent is Menu bar)
                {
                    try { bar.Close(); } catch { }
                    SwMenuItem.GiveTheKeyboardBack(bar, false);
                }
            }
        }
    }
}
