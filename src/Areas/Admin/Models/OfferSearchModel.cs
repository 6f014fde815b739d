/*
 * Holds the filters for searching offers in the admin area (an account, a status, a category and
 * free text) along with the option lists that feed those choices. It derives from BaseSearchModel,
 * which brings the paging fields.
 */
using System.Collections.Generic;
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Web.Framework.Models;
using Nop.Web.Framework.Mvc.ModelBinding;

namespace MelveVo.Plugin.Marketplace.BestBuy.Areas.Admin.Models
{
    /// <summary>
    /// Represents an offer search model
    /// </summary>
    public record OfferSearchModel : BaseSearchModel
    {
        #region Ctor

        /// <summary>
        /// Starting the three option lists empty rather than null lets callers add items to them
        /// and views enumerate them without null checks.
        /// </summary>
        public OfferSearchModel()
        {
            AvailableAccounts = new List<SelectListItem>();
            AvailableStatuses = new List<SelectListItem>();
            AvailableCategories = new List<SelectListItem>();
        }

        #endregion

        #region Properties

        /// <summary>
        /// AccountId, StatusId and CategoryId default to 0 until bound or set.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.BestBuy.Offer.Search.Account")]
        public int AccountId { get; set; }

        public IList<SelectListItem> AvailableAccounts { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.BestBuy.Offer.Search.Status")]
        public int StatusId { get; set; }

        public IList<SelectListItem> AvailableStatuses { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.BestBuy.Offer.Search.SearchText")]
        public string SearchText { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.BestBuy.Offer.Search.Category")]
        public int CategoryId { get; set; }

        public IList<SelectListItem> AvailableCategories { get; set; }

        #endregion
    }
}
