using MelveVo.Plugin.Marketplace.BestBuy.Services;
using MelveVo.Plugin.Marketplace.BestBuy.Areas.Admin.Factories;
using MelveVo.Plugin.Marketplace.BestBuy.Areas.Admin.Models;
using MelveVo.Plugin.Marketplace.BestBuy.Areas.Admin.Validators;
using MelveVo.Plugin.Marketplace.BestBuy.Logger;
using FluentValidation;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Infrastructure;
using Nop.Web.Framework.Infrastructure.Extensions;

namespace MelveVo.Plugin.Marketplace.BestBuy.Infrastructure;

/// <summary>
/// Represents object for the configuring services on application startup
/// </summary>
public class NopStartup : INopStartup
{
    /// <summary>
    /// Add and configure any of the middleware
    /// </summary>
    /// <param name="services">Collection of service descriptors</param>
    /// <param name="configuration">Configuration of the application</param>
    public void ConfigureServices(IServiceCollection services, IConfiguration configuration)
    {
        services.AddHttpClient<BestBuyHttpClient>().WithProxy();

        services.AddScoped<BestBuyManager>();
        services.AddScoped<BestBuyAccountService>();
        services.AddScoped<BestBuyOfferService>();
        services.AddScoped<BestBuyOrderService>();
        services.AddScoped<BestBuyLogService>();
        services.AddScoped<BestBuyOfferBuilder>();
        services.AddScoped<BestBuyModelFactory>();
        services.AddTransient<IValidator<AccountModel>, AccountValidator>();
        services.AddTransient<IValidator<ConfigurationModel>, ConfigurationValidator>();

        services.AddScoped<TestDataPlugin>();

        services.AddScoped<ZENDATRALogger>(_ => new ZENDATRALogger(true));

    }

    /// <summary>
    /// Configure the using of added middleware
    /// </summary>
    /// <param name="application">Builder for configuring an application's request pipeline</param>
    public void Configure(IApplicationBuilder application)
    {
    }

    /// <summary>
    /// Gets order of this startup configuration implementation
    /// </summary>
    public int Order => 3000;
}
