using System;
using Nop.Core;

namespace MelveVo.Plugin.Marketplace.BestBuy.Domain;

/// <summary>
/// Represents the local state of a BestBuy offer associated with a nopCommerce product or combination.
/// </summary>
public class BestBuyOffer : BaseEntity
{
    #region Properties

    /// <summary>
    /// Gets or sets the associated account ID.
    /// </summary>
    public int AccountId { get; set; }

    /// <summary>
    /// Gets or sets the associated product ID.
    /// </summary>
    public int ProductId { get; set; }

    /// <summary>
    /// Gets or sets the associated product attribute combination ID.
    /// </summary>
    public int CombinationId { get; set; }

    /// <summary>
    /// Gets or sets the exported GTIN.
    /// </summary>
    public string Gtin { get; set; }

    /// <summary>
    /// Gets or sets the exported reference.
    /// </summary>
    public string Reference { get; set; }

    /// <summary>
    /// Gets or sets the remote BestBuy offer identifier.
    /// </summary>
    public long? BestBuyOfferId { get; set; }

    /// <summary>
    /// Gets or sets the exported product SKU.
    /// </summary>
    public string ProductSku { get; set; }

    /// <summary>
    /// Gets or sets the exported product title.
    /// </summary>
    public string ProductTitle { get; set; }

    /// <summary>
    /// Gets or sets the local offer status identifier.
    /// </summary>
    public int StatusId { get; set; }

    /// <summary>
    /// Gets or sets the BestBuy offer import identifier.
    /// </summary>
    public long? ImportId { get; set; }

    /// <summary>
    /// Gets or sets the UTC date and time when the offer was sent to the API.
    /// </summary>
    public DateTime? ImportSentOnUtc { get; set; }

    /// <summary>
    /// Gets or sets the hash of the last exported offer payload.
    /// </summary>
    public string DataHash { get; set; }

    /// <summary>
    /// Gets or sets the last exported price.
    /// </summary>
    public decimal? LastPrice { get; set; }

    /// <summary>
    /// Gets or sets the last exported stock quantity.
    /// </summary>
    public int? LastStock { get; set; }

    /// <summary>
    /// Gets or sets the last error message.
    /// </summary>
    public string LastError { get; set; }

    /// <summary>
    /// Gets or sets the number of send attempts.
    /// </summary>
    public int Attempts { get; set; }

    /// <summary>
    /// Gets or sets the next scheduled send or retry attempt date.
    /// </summary>
    public DateTime? NextAttemptOnUtc { get; set; }

    /// <summary>
    /// Gets or sets the date and time when the offer was submitted.
    /// </summary>
    public DateTime? SubmittedOnUtc { get; set; }

    /// <summary>
    /// Gets or sets the date and time when status was last checked.
    /// </summary>
    public DateTime? LastStatusCheckUtc { get; set; }

    /// <summary>
    /// Gets or sets the creation date.
    /// </summary>
    public DateTime CreatedOnUtc { get; set; }

    /// <summary>
    /// Gets or sets the update date.
    /// </summary>
    public DateTime UpdatedOnUtc { get; set; }

    /// <summary>
    /// Gets or sets the local offer status.
    /// </summary>
    public BestBuyOfferStatus Status
    {
        get => (BestBuyOfferStatus)StatusId;
        set => StatusId = (int)value;
    }

    #endregion
}
