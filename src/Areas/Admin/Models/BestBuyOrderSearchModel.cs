/*
 * Search filters for the admin order grid. Account, import status and shipment status are each an
 * integer id paired with a SelectListItem list that a view can render as a dropdown. The other
 * filters are an order-id text, an optional numeric order id and an optional placed-date range,
 * and paging fields come from BaseSearchModel.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Web.Framework.Models;
using Nop.Web.Framework.Mvc.ModelBinding;

namespace MelveVo.Plugin.Marketplace.BestBuy.Areas.Admin.Models;

public record BestBuyOrderSearchModel : BaseSearchModel
{
    #region Properties

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.BestBuy.Order.Search.Account")]
    public int AccountId { get; set; }
    /// <summary>
    /// Starts as an empty list rather than null, so it can be enumerated before any options are
    /// added.
    /// </summary>
    public IList<SelectListItem> AvailableAccounts { get; set; } = [];

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.BestBuy.Order.Search.ImportStatus")]
    public int ImportStatusId { get; set; }
    public IList<SelectListItem> AvailableImportStatuses { get; set; } = [];

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.BestBuy.Order.Search.ShipmentStatus")]
    public int ShipmentStatusId { get; set; }
    public IList<SelectListItem> AvailableShipmentStatuses { get; set; } = [];

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.BestBuy.Order.Search.BestBuyOrderId")]
    public string? BestBuyOrderId { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.BestBuy.Order.Search.OrderId")]
    [UIHint("Int32Nullable")]
    public int? OrderId { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.BestBuy.Order.Search.PlacedFrom")]
    [UIHint("DateNullable")]
    public DateTime? PlacedFrom { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.BestBuy.Order.Search.PlacedTo")]
    [UIHint("DateNullable")]
    public DateTime? PlacedTo { get; set; }

    #endregion
}
