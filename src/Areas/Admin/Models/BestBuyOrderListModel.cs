/*
 * Paged admin grid list of BestBuyOrderModel rows, adding nothing to the inherited paging model.
 */
using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Marketplace.BestBuy.Areas.Admin.Models;

public record BestBuyOrderListModel : BasePagedListModel<BestBuyOrderModel>
{
    #region Ctor

    public BestBuyOrderListModel()
    {
    }

    #endregion
}
