using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Marketplace.BestBuy.Areas.Admin.Models;

/// <summary>
/// Represents an Best Buy add product tab list model
/// </summary>
public record AddProductListModel : BasePagedListModel<AddProductModel>
{
}
