/*
 * Validates the admin configuration model with FluentValidation: the constructor registers one
 * range rule per numeric setting, each with a localized error message looked up by resource key.
 */
using FluentValidation;
using MelveVo.Plugin.Marketplace.BestBuy.Areas.Admin.Models;
using Nop.Services.Localization;
using Nop.Web.Framework.Validators;

namespace MelveVo.Plugin.Marketplace.BestBuy.Areas.Admin.Validators;

/// <summary>
/// Configuration model validator
/// </summary>
public class ConfigurationValidator : BaseNopValidator<ConfigurationModel>
{
    #region Ctor

    public ConfigurationValidator(ILocalizationService localizationService)
    {
        // Zero passes here and only negative values fail; no upper bound is set.
        RuleFor(model => model.LogRetentionDays).GreaterThanOrEqualTo(0)
            .WithMessageAwait(localizationService.GetResourceAsync("Admin.Configuration.Sync.Logging.LogRetentionDays.Required"));
        // InclusiveBetween keeps both ends, so 1 and 365 pass while 0 and 366 fail.
        RuleFor(model => model.PiiRetentionDays).InclusiveBetween(1, 365)
            .WithMessageAwait(localizationService.GetResourceAsync("Admin.Configuration.Account.PiiRetentionDays.InvalidRange"));
        RuleFor(model => model.MaxAttempts).InclusiveBetween(1, 100)
            .WithMessageAwait(localizationService.GetResourceAsync("Admin.Configuration.Sync.MarkSyncedRetry.MaxAttempts.InvalidRange"));
        // The per-run limits are inclusive too: 5000 offers passes, 5001 fails.
        RuleFor(model => model.OffersPerRun).InclusiveBetween(1, 5000)
            .WithMessageAwait(localizationService.GetResourceAsync("Admin.Configuration.Sync.OffersPerRun.Invalid"));
        RuleFor(model => model.PriceStockPerRun).InclusiveBetween(1, 10000)
            .WithMessageAwait(localizationService.GetResourceAsync("Admin.Configuration.Sync.PriceStockPerRun.Invalid"));
    }

    #endregion
}
