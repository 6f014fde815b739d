using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Marketplace.BestBuy.Areas.Admin.Models;

/// <summary>
/// Represents an Best Buy add product tab model
/// </summary>
public record AddProductModel : BaseNopEntityModel
{
    #region Properties

    public string Name { get; set; }

    public string Sku { get; set; }

    public string Gtin { get; set; }

    public bool Published { get; set; }

    public bool IsOffered { get; set; }

    #endregion
}
