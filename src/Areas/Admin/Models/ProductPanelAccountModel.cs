/*
 * One account's section of the admin product panel: the account's id, name and marketplace, a
 * test-environment flag, an optional ineligibility reason text and the account's offer rows.
 */
using System.Collections.Generic;
using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Marketplace.BestBuy.Areas.Admin.Models;

public record ProductPanelAccountModel : BaseNopModel
{
    #region Ctor

    public ProductPanelAccountModel()
    {
        // Offers starts as an empty list rather than null.
        Offers = new List<OfferModel>();
    }

    #endregion

    #region Properties

    public int AccountId { get; set; }

    public string? AccountName { get; set; }

    public string? Marketplace { get; set; }

    public bool UseTestEnvironment { get; set; }

    public string? IneligibilityReason { get; set; }

    public IList<OfferModel> Offers { get; set; }

    #endregion
}
