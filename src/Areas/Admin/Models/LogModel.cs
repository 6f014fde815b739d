/*
 * Carries one log entry to the admin views as a flat record: account and store names, log type and
 * level each as a numeric id plus a text, the related order and product with their display values,
 * SKU, message, details and creation time. Properties marked with NopResourceDisplayName take
 * their labels from locale resources under the plugin's Log key prefix.
 */
using System;
using Nop.Web.Framework.Models;
using Nop.Web.Framework.Mvc.ModelBinding;

namespace MelveVo.Plugin.Marketplace.BestBuy.Areas.Admin.Models;

/// <summary>
/// Represents a log model
/// </summary>
public record LogModel : BaseNopEntityModel
{
    #region Properties

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.BestBuy.Log.Account")]
    public string AccountName { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.BestBuy.Log.Store")]
    public string StoreName { get; set; }

    /// <summary>
    /// Has no display label of its own; the readable text for this id is held separately in
    /// LogType.
    /// </summary>
    public int LogTypeId { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.BestBuy.Log.LogType")]
    public string LogType { get; set; }

    /// <summary>
    /// Pairs with LogLevel the same way LogTypeId pairs with LogType: the id is unlabeled and the
    /// text is labeled.
    /// </summary>
    public int LogLevelId { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.BestBuy.Log.LogLevel")]
    public string LogLevel { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.BestBuy.Log.OrderId")]
    public int OrderId { get; set; }

    /// <summary>
    /// Unlabeled companion to OrderId, carrying the order number as text beside the numeric id.
    /// </summary>
    public string CustomOrderNumber { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.BestBuy.Log.ProductId")]
    public int ProductId { get; set; }

    public string ProductName { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.BestBuy.Log.Sku")]
    public string Sku { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.BestBuy.Log.Message")]
    public string Message { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.BestBuy.Log.Details")]
    public string Details { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.BestBuy.Log.CreatedOn")]
    public DateTime CreatedOn { get; set; }

    #endregion
}
