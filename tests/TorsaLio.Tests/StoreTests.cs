using TorsaLio.UI;
using Xunit;

namespace TorsaLio.Tests;

/// <summary>The phone unlock as the store's answers carry it forward.</summary>
[Collection("headless")]
public sealed class StoreTests
{
    [Fact]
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
        }
        finally { StorePurchase.Store = null; }
    }, CancellationToken.None);
}
