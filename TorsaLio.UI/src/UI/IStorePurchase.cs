using System.Threading.Tasks;

namespace TorsaLio.UI;

/// <summary>What the store answered about the one-time unlock.</summary>
public enum StoreOutcome
{
    /// <summary>The unlock is owned: bought now or before.</summary>
    Owned,
    /// <summary>The store confirms the account does not own the unlock.</summary>
    NotOwned,
    /// <summary>The buyer closed the store's sheet.</summary>
    Cancelled,
    /// <summary>The store has the order and will confirm it later.</summary>
    Pending,
    /// <summary>The store could not be asked, or it failed; the message says what it said.</summary>
    Failed,

    // The same answers under the names the purchase sheet and the stand-in stores use.
    Purchased = Owned,
    Nothing = NotOwned,
}

/// <summary>
/// A phone store's one-time purchase of the unlock, as the shell that knows its store hands it
/// over through <see cref="StorePurchase.Store"/>.
/// </summary>
public interface IStorePurchase
{
    /// <summary>The store's name as the buyer knows it.</summary>
    string StoreName { get; }

    /// <summary>The price as the store shows it, in the buyer's currency.</summary>
    Task<string> PriceAsync();

    /// <summary>Opens the store's purchase sheet.</summary>
    Task<StoreResult> BuyAsync();

    /// <summary>Asks the store whether the account already owns the unlock.</summary>
    Task<StoreResult> RestoreAsync();
}
