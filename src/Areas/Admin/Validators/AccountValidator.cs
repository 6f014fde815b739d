/*
 * Defines the FluentValidation rules for the admin account model and builds them all in the
 * constructor, with every error message looked up through the localization service. Some fields
 * are required only in certain cases: the API key when none is stored, the customer email when
 * orders are imported, and the carrier code when shipments are uploaded. The remaining fields are
 * limited by length or by numeric range.
 */
using System;
using FluentValidation;
using MelveVo.Plugin.Marketplace.BestBuy.Areas.Admin.Models;
using Nop.Services.Localization;
using Nop.Web.Framework.Validators;

namespace MelveVo.Plugin.Marketplace.BestBuy.Areas.Admin.Validators
{
    public class AccountValidator : BaseNopValidator<AccountModel>
    {
        public AccountValidator(ILocalizationService localizationService)
        {
            // Each message call applies to the check chained just before it, so a chain with two
            // message calls gives each of its checks its own text.
            RuleFor(model => model.Name).NotEmpty().WithMessageAwait(localizationService.GetResourceAsync("Admin.Configuration.Settings.Account.Fields.Name.Required"));

            RuleFor(model => model.StoreId).GreaterThan(0).WithMessageAwait(localizationService.GetResourceAsync("Admin.Configuration.Stores.Fields.Store.Required"));

            // Blank is accepted when the model reports a key is already stored, so an edit can
            // leave the field empty. The length rule below is a separate chain and always applies,
            // while null and empty values pass it.
            RuleFor(model => model.ApiKey)
                .NotEmpty()
                .When(model => !model.HasApiKey)
                .WithMessageAwait(localizationService.GetResourceAsync("Enums.MelveVo.Plugin.Marketplace.BestBuy.Domain.AccountStatus.Active.Required"));

            RuleFor(model => model.ApiKey)
                .MaximumLength(400)
                .WithMessageAwait(localizationService.GetResourceAsync("Validation.FieldTooLong.Exact"));

            RuleFor(model => model.CustomApiUrl)
                .MaximumLength(400)
                .WithMessageAwait(localizationService.GetResourceAsync("Validation.FieldHasWrongFormat"))
                .Must(url => Uri.TryCreate(url?.Trim(), UriKind.Absolute, out var uri)
                    && (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp))
                .When(model => !string.IsNullOrWhiteSpace(model.CustomApiUrl))
                .WithMessageAwait(localizationService.GetResourceAsync("Validation.FieldHasWrongFormat"));

            RuleFor(model => model.ReferencePrefix)
                .MaximumLength(50)
                .WithMessageAwait(localizationService.GetResourceAsync("Admin.Configuration.Settings.Common.ReferencePrefix.Warning"));

            RuleFor(model => model.ProductIdType)
                .MaximumLength(20)
                .WithMessageAwait(localizationService.GetResourceAsync("Admin.Configuration.Settings.General.Product.ProductId.Required"));

            RuleFor(model => model.OfferStateCode)
                .MaximumLength(10)
                .WithMessageAwait(localizationService.GetResourceAsync("Admin.Configuration.Markets.BestBuy.Fields.ProductCondition.Required"));

            RuleFor(model => model.LogisticClass)
                .MaximumLength(50)
                .WithMessageAwait(localizationService.GetResourceAsync("Admin.Configuration.Markets.BestBuy.Fields.ShippingRateCode.Required"));

            // A null value means no lead time was given and skips the check. A value that is set
            // must lie in 0..365 inclusive, so 0 and 365 pass and 366 fails.
            RuleFor(model => model.LeadTimeToShip)
                .InclusiveBetween(0, 365)
                .When(model => model.LeadTimeToShip.HasValue)
                .WithMessageAwait(localizationService.GetResourceAsync("Plugins.MelveVo.BestBuyMarketplace.Fields.LeadTimeToShip.Invalid"));

            RuleFor(model => model.OfferDescription)
                .MaximumLength(BestBuyDefaults.MaxDescriptionLength)
                .WithMessageAwait(localizationService.GetResourceAsync("Plugins.MelveVo.BestBuyMarketplace.Fields.Description.Warning"));

            RuleFor(model => model.ProductTaxCode)
                .MaximumLength(50)
                .WithMessageAwait(localizationService.GetResourceAsync("Validation.FieldTooLong.Exact"));

            // Both bounds are inclusive, so -90 and 1000 are accepted and -91 is rejected.
            RuleFor(model => model.PriceMarkupPercent)
                .InclusiveBetween(-90, 1000)
                .WithMessageAwait(localizationService.GetResourceAsync("Admin.Configuration.Markets.Markup.Percent.Range"));

            RuleFor(model => model.StockReserve)
                .GreaterThanOrEqualTo(0)
                .WithMessageAwait(localizationService.GetResourceAsync("Admin.Configuration.Markets.BestBuy.Fields.StockReserve.Required"));

            RuleFor(model => model.MaxStock)
                .GreaterThanOrEqualTo(0)
                .WithMessageAwait(localizationService.GetResourceAsync("Admin.Configuration.Markets.BestBuy.Fields.MaxStock.Required"));

            RuleFor(model => model.DefaultStock)
                .GreaterThanOrEqualTo(0)
                .WithMessageAwait(localizationService.GetResourceAsync("Admin.Configuration.Markets.BestBuy.Fields.DefaultStock.Required"));

            // If ImportOrders is off and the email is blank, both checks are skipped. A filled-in
            // email is always checked for format. With ImportOrders on, a blank or whitespace
            // email fails NotEmpty.
            RuleFor(model => model.VirtualCustomerEmail)
                .NotEmpty()
                .WithMessageAwait(localizationService.GetResourceAsync("Account.Fields.Email.Required"))
                .IsEmailAddress()
                .When(model => model.ImportOrders || !string.IsNullOrWhiteSpace(model.VirtualCustomerEmail))
                .WithMessageAwait(localizationService.GetResourceAsync("Account.Fields.Email.Required"));

            // The carrier code is required only when UploadShipments is set. The next rule limits
            // its length whether or not that flag is set.
            RuleFor(model => model.DefaultCarrierCode)
                .NotEmpty()
                .When(model => model.UploadShipments)
                .WithMessageAwait(localizationService.GetResourceAsync("Admin.Configuration.Markets.Fulfillment.ShippingMethodCode.Required"));

            RuleFor(model => model.DefaultCarrierCode)
                .MaximumLength(50)
                .WithMessageAwait(localizationService.GetResourceAsync("Admin.Configuration.Markets.Fulfillment.ShippingMethodCode.Required"));
        }
    }
}
