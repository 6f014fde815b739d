/*
 * Top-level admin product panel for one product: its id and name, a log count, and a list of
 * per-account sections.
 */
using System.Collections.Generic;
using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Marketplace.BestBuy.Areas.Admin.Models;

public record ProductPanelModel : BaseNopModel
{
    #region Ctor

    public ProductPanelModel()
    {
        // Accounts starts as an empty list rather than null.
        Accounts = new List<ProductPanelAccountModel>();
    }

    #endregion

    #region Properties

    public int ProductId { get; set; }

    public string? ProductName { get; set; }

    public int LogCount { get; set; }

    public IList<ProductPanelAccountModel> Accounts { get; set; }

    #endregion
}
