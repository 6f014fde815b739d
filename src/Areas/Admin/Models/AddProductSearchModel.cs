/*
 * Carries the search filters for the add product tab (an account, a product name and a category)
 * plus category options a view can show as a drop-down list; paging fields come from the base
 * search model.
 */
using System.Collections.Generic;
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Web.Framework.Models;
using Nop.Web.Framework.Mvc.ModelBinding;

namespace MelveVo.Plugin.Marketplace.BestBuy.Areas.Admin.Models;

/// <summary>
/// Represents an Best Buy add product tab search model
/// </summary>
public record AddProductSearchModel : BaseSearchModel
{
    #region Ctor

    public AddProductSearchModel()
    {
        // Starts as an empty list, so callers can add options without a null check.
        AvailableCategories = new List<SelectListItem>();
    }

    #endregion

    #region Properties

    public int AccountId { get; set; }

    [NopResourceDisplayName("Admin.Catalog.Products.List.SearchProductName")]
    public string SearchProductName { get; set; }

    [NopResourceDisplayName("Admin.Catalog.Products.List.SearchCategory")]
    public int SearchCategoryId { get; set; }

    public IList<SelectListItem> AvailableCategories { get; set; }

    #endregion
}
