using System.Collections.Generic;
using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Marketplace.BestBuy.Areas.Admin.Models;

/// <summary>
/// Represents an Best Buy add product to offer model
/// </summary>
public record AddProductToOfferModel : BaseNopModel
{
    #region Ctor

    public AddProductToOfferModel()
    {
        SelectedProductIds = new List<int>();
    }

    #endregion

    #region Properties

    public int AccountId { get; set; }

    public IList<int> SelectedProductIds { get; set; }

    #endregion
}
