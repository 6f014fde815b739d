/*
 * Carries one marketplace seller account's settings between the admin edit form and the account
 * list grid. Each editable field gets its localized label from the resource key in its attribute.
 * A choice field pairs a selected int with a companion list of options for its dropdown. The
 * unlabelled string properties at the end hold text for list rows. Being a record, two instances
 * compare equal only when every property matches, and the option lists count as equal only when
 * both refer to the same list object.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Web.Framework.Models;
using Nop.Web.Framework.Mvc;
using Nop.Web.Framework.Mvc.ModelBinding;

namespace MelveVo.Plugin.Marketplace.BestBuy.Areas.Admin.Models;

/// <summary>
/// Admin model for Best Buy account form and list
/// </summary>
public record AccountModel : BaseNopEntityModel
{
    #region Properties

    // General section
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.BestBuy.Account.Fields.Name")]
    public string Name { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.BestBuy.Account.Fields.Active")]
    public bool Active { get; set; }

    /// <summary>
    /// Binds only if the Value of the chosen item in AvailableStores parses as an int; otherwise
    /// model state records an error and the property keeps 0.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.BestBuy.Account.Fields.StoreId")]
    public int StoreId { get; set; }
    /// <summary>
    /// Starts as an empty list rather than null, so a view can enumerate it before any options are
    /// added. A form posts back only the selected value, never the options, so the list is empty
    /// again after binding and has to be refilled whenever the form is redisplayed.
    /// </summary>
    public IList<SelectListItem> AvailableStores { get; set; } = new List<SelectListItem>();

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.BestBuy.Account.Fields.DisplayOrder")]
    public int DisplayOrder { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.BestBuy.Account.Fields.Marketplace")]
    public int MarketplaceId { get; set; }
    /// <summary>
    /// Options for MarketplaceId, with the same empty-list default and the same need to be refilled
    /// after a postback.
    /// </summary>
    public IList<SelectListItem> AvailableMarketplaces { get; set; } = new List<SelectListItem>();

    // Platform access
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.BestBuy.Account.Fields.ApiKey"), NoTrim, DataType(DataType.Password)]
    public string ApiKey { get; set; }
    /// <summary>
    /// HasApiKey and ApiKeyMasked describe a stored key apart from ApiKey and carry no display
    /// resource. ApiKey is rendered as a password input, and NoTrim stops the binder from stripping
    /// whitespace, so the key binds exactly as typed.
    /// </summary>
    public bool HasApiKey { get; set; }
    public string ApiKeyMasked { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.BestBuy.Account.Fields.UseTestEnvironment")]
    public bool UseTestEnvironment { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.BestBuy.Account.Fields.CustomApiUrl")]
    public string CustomApiUrl { get; set; }

    /// <summary>
    /// Has no display-name resource, unlike the fields around it, so any label it gets comes from
    /// the view.
    /// </summary>
    public string ApiHost { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.BestBuy.Account.Fields.ShopId")]
    public string ShopId { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.BestBuy.Account.Fields.ShopName")]
    public string ShopName { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.BestBuy.Account.Fields.ShopState")]
    public string ShopState { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.BestBuy.Account.Fields.CurrencyCode")]
    public string CurrencyCode { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.BestBuy.Account.Fields.CarrierCodes")]
    public string CarrierCodes { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.BestBuy.Account.Fields.LogisticClassCodes")]
    public string LogisticClassCodes { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.BestBuy.Account.Fields.OfferStateCodes")]
    public string OfferStateCodes { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.BestBuy.Account.Fields.PlatformNotes")]
    public string PlatformNotes { get; set; }

    // Offer defaults
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.BestBuy.Account.Fields.OfferMode")]
    public int OfferModeId { get; set; }
    /// <summary>
    /// Options for OfferModeId; its int binding and empty-list default work the same way as for the
    /// store selector.
    /// </summary>
    public IList<SelectListItem> AvailableOfferModes { get; set; } = new List<SelectListItem>();

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.BestBuy.Account.Fields.ProductKey")]
    public int ProductKeyId { get; set; }
    /// <summary>
    /// Options for ProductKeyId, with the same empty-list default.
    /// </summary>
    public IList<SelectListItem> AvailableProductKeys { get; set; } = new List<SelectListItem>();

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.BestBuy.Account.Fields.ReferencePrefix")]
    public string ReferencePrefix { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.BestBuy.Account.Fields.ProductIdType")]
    public string ProductIdType { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.BestBuy.Account.Fields.OfferStateCode")]
    public string OfferStateCode { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.BestBuy.Account.Fields.LogisticClass")]
    public string LogisticClass { get; set; }

    /// <summary>
    /// Nullable and edited through the Int32Nullable template, so a blank field binds to null
    /// instead of 0 or a binding error.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.BestBuy.Account.Fields.LeadTimeToShip"), UIHint("Int32Nullable")]
    public int? LeadTimeToShip { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.BestBuy.Account.Fields.OfferDescription")]
    public string OfferDescription { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.BestBuy.Account.Fields.ProductTaxCode")]
    public string ProductTaxCode { get; set; }

    // Pricing section
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.BestBuy.Account.Fields.UploadPrices")]
    public bool UploadPrices { get; set; }

    /// <summary>
    /// A decimal, so a fractional percentage such as 2.5 binds exactly as entered, without the
    /// rounding a binary floating type could add.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.BestBuy.Account.Fields.PriceMarkupPercent")]
    public decimal PriceMarkupPercent { get; set; }

    // Stock section
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.BestBuy.Account.Fields.UploadStock")]
    public bool UploadStock { get; set; }

    /// <summary>
    /// Non-nullable, unlike LeadTimeToShip, so a blank field here cannot bind to null. The same
    /// holds for MaxStock and DefaultStock below.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.BestBuy.Account.Fields.StockReserve")]
    public int StockReserve { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.BestBuy.Account.Fields.MaxStock")]
    public int MaxStock { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.BestBuy.Account.Fields.DefaultStock")]
    public int DefaultStock { get; set; }

    // Orders section
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.BestBuy.Account.Fields.ImportOrders")]
    public bool ImportOrders { get; set; }

    /// <summary>
    /// The DateTimeNullable template lets this date be left blank, in which case it binds to null.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.BestBuy.Account.Fields.ImportOrdersFrom"), UIHint("DateTimeNullable")]
    public DateTime? ImportOrdersFrom { get; set; }

    /// <summary>
    /// Has no editor hint, unlike ImportOrdersFrom, and stays null until a value is assigned.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.BestBuy.Account.Fields.LastOrdersSync")]
    public DateTime? LastOrdersSync { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.BestBuy.Account.Fields.AutoAcceptOrders")]
    public bool AutoAcceptOrders { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.BestBuy.Account.Fields.RefuseWhenOutOfStock")]
    public bool RefuseWhenOutOfStock { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.BestBuy.Account.Fields.UseOneCustomerForAllOrders")]
    public bool UseOneCustomerForAllOrders { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.BestBuy.Account.Fields.VirtualCustomerEmail")]
    public string VirtualCustomerEmail { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.BestBuy.Account.Fields.UnknownProductBehaviour")]
    public int UnknownProductBehaviourId { get; set; }
    /// <summary>
    /// Options for UnknownProductBehaviourId; like the other option lists, it is not posted back
    /// with the form.
    /// </summary>
    public IList<SelectListItem> AvailableUnknownProductBehaviours { get; set; } = new List<SelectListItem>();

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.BestBuy.Account.Fields.CancelOnBestBuy")]
    public bool CancelOnBestBuy { get; set; }

    // Shipments section
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.BestBuy.Account.Fields.UploadShipments")]
    public bool UploadShipments { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.BestBuy.Account.Fields.DefaultCarrierCode")]
    public string DefaultCarrierCode { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.BestBuy.Account.Fields.CarrierMapping")]
    public string CarrierMapping { get; set; }

    // Computed properties for list display
    public string StoreName { get; set; }
    /// <summary>
    /// Plain strings with no display resource, filled in for grid rows next to the id fields above.
    /// No code here keeps them in step with those ids.
    /// </summary>
    public string Marketplace { get; set; }
    public string OfferMode { get; set; }
    /// <summary>
    /// A single string, so any counts reach the grid already formatted as text.
    /// </summary>
    public string OfferCounts { get; set; }

    #endregion
}
