using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Marketplace.BestBuy.Areas.Admin.Models
{
    /// <summary>
    /// Represents an offer list model
    /// </summary>
    public record OfferListModel : BasePagedListModel<OfferModel>
    {
    }
}
