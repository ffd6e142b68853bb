/*
 * Nested helper types for MainWindow: a style record displayed by its Name, and an IStorePurchase
 * whose buy and restore calls return whatever the Next field holds.
 */
using System.Threading.Tasks;
using Avalonia.Controls;

namespace TorsaLio.UI;

public partial class MainWindow : Window
{
    private sealed record StyleEntry(string Id, string Name)
    {
        /// <summary>
        /// Overrides the record's generated text so displays that call ToString show just the name.
        /// </summary>
        public override string ToString() => Name;
    }

    private sealed class StandInStore : IStorePurchase
    {
        /// <summary>
        /// BuyAsync and RestoreAsync both return this field, so assigning it before a call picks
        /// their outcome; it starts as Purchased.
        /// </summary>
        public StoreResult Next = new StoreResult(StoreOutcome.Purchased, null);

        public string StoreName => "the stand-in store";

        public Task<string> PriceAsync() => Task.FromResult("$24.99");

        public Task<StoreResult> BuyAsync() => Task.FromResult(Next);

        public Task<StoreResult> RestoreAsync() => Task.FromResult(Next);
    }
}
