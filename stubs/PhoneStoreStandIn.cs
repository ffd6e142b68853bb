// STAND-IN, not the product's store: the phone store (Google Play / App Store billing) has no
// host here. This IStorePurchase answers that nothing is owned and nothing can be bought, so
// every licence and unlock check stays closed. Only a test's own call to AnswerForTest may make
// it answer otherwise. Nothing sets StorePurchase.Store to it; a test that wants it sets it.
using System.Threading.Tasks;

namespace TorsaLio.UI;

public sealed class PhoneStoreStandIn : IStorePurchase
{
    private StoreResult _answer = new(StoreOutcome.NotOwned, null);

    public string StoreName => "the store stand-in";

    /// <summary>No store, so no price to give.</summary>
    public Task<string> PriceAsync() => Task.FromResult("");

    public Task<StoreResult> BuyAsync() => Task.FromResult(_answer);

    public Task<StoreResult> RestoreAsync() => Task.FromResult(_answer);

    /// <summary>For tests only: what the stand-in answers to Buy and Restore from now on.</summary>
    public void AnswerForTest(StoreResult answer) => _answer = answer;
}
