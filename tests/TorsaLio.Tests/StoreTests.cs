using TorsaLio.UI;
using Xunit;

namespace TorsaLio.Tests;

/// <summary>The phone unlock as the store's answers carry it forward.</summary>
[Collection("headless")]
public sealed class StoreTests
{
    [Fact]
    // The body returns a value so that Dispatch awaits it rather than taking it as an Action.
    public Task TheUnlockFollowsOnlyTheStoresDefiniteAnswers() => HeadlessApp.Session.Dispatch(async () =>
    {
        var store = new PhoneStoreStandIn();
        StorePurchase.Store = store;
        try
        {
            await StorePurchase.RefreshAsync();
            Assert.False(StorePurchase.Owned);

            store.AnswerForTest(new StoreResult(StoreOutcome.Owned));
            await StorePurchase.RefreshAsync();
            Assert.True(StorePurchase.Owned);

            // A store that could not be asked leaves the remembered unlock as it was.
            store.AnswerForTest(new StoreResult(StoreOutcome.Failed, "offline"));
            await StorePurchase.RefreshAsync();
            Assert.True(StorePurchase.Owned);

            store.AnswerForTest(new StoreResult(StoreOutcome.NotOwned));
            await StorePurchase.RefreshAsync();
            Assert.False(StorePurchase.Owned);
            return true;
        }
        finally { StorePurchase.Store = null; }
    }, CancellationToken.None);
}
