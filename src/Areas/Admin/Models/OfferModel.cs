/*
 * Carries one offer row for the admin area as a mutable record. It holds ids linking an account, a
 * product and a combination, listing text, a status kept both as a number and as text, import and
 * retry bookkeeping, and timestamps. It derives from BaseNopEntityModel, so it also has that
 * base's entity Id. Properties marked with NopResourceDisplayName take their labels from locale
 * resources under those keys; the rest get no resource label.
 */
using System;
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Web.Framework.Models;
using Nop.Web.Framework.Mvc.ModelBinding;

namespace MelveVo.Plugin.Marketplace.BestBuy.Areas.Admin.Models
{
    /// <summary>
    /// Represents an offer model
    /// </summary>
    public record OfferModel : BaseNopEntityModel
    {
        #region Ctor

        /// <summary>
        /// Sets nothing, so every property starts at its type's default: strings and nullable
        /// values are null, ints are 0, and UpdatedOn is DateTime.MinValue.
        /// </summary>
        public OfferModel()
        {
        }

        #endregion

        #region Properties

        public int AccountId { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.BestBuy.Offer.Product")]
        public int ProductId { get; set; }

        public string ProductName { get; set; }

        public int CombinationId { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.BestBuy.Offer.Gtin")]
        public string Gtin { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.BestBuy.Offer.Reference")]
        public string Reference { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.BestBuy.Offer.ProductSku")]
        public string ProductSku { get; set; }

        public string BestBuyOfferId { get; set; }

        public string ProductUrl { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.BestBuy.Offer.ProductTitle")]
        public string ProductTitle { get; set; }

        /// <summary>
        /// StatusId and Status are independent properties with nothing here keeping them in step,
        /// so whatever fills the model has to set both.
        /// </summary>
        public int StatusId { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.BestBuy.Offer.Status")]
        public string Status { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.BestBuy.Offer.ImportId")]
        public string ImportId { get; set; }

        public DateTime? ImportSentOn { get; set; }

        /// <summary>
        /// LastPrice is held as text rather than a number, so the model shows whatever string it is
        /// given and does no numeric formatting of its own.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.BestBuy.Offer.LastPrice")]
        public string LastPrice { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.BestBuy.Offer.LastStock")]
        public int? LastStock { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.BestBuy.Offer.LastError")]
        public string LastError { get; set; }

        public int Attempts { get; set; }

        public DateTime? NextAttemptOn { get; set; }

        public DateTime? SubmittedOn { get; set; }

        public DateTime? LastStatusCheck { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.BestBuy.Offer.UpdatedOn")]
        public DateTime UpdatedOn { get; set; }

        #endregion
    }
}
