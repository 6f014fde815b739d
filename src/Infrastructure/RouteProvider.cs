using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Routing;
using Nop.Core.Infrastructure;
using Nop.Web.Framework;
using Nop.Web.Framework.Mvc.Routing;

namespace MelveVo.Plugin.Marketplace.BestBuy.Infrastructure;

/// <summary>
/// Represents provider that provides Core routes
/// </summary>
public class RouteProvider : IRouteProvider
{
    #region Methods

    /// <summary>
    /// Register routes
    /// </summary>
    /// <param name="endpointRouteBuilder">Route builder</param>
    public void RegisterRoutes(IEndpointRouteBuilder endpointRouteBuilder)
    {
        //Configuration
        endpointRouteBuilder.MapControllerRoute(BestBuyDefaults.ConfigurationRouteName,
             $"{BestBuyDefaults.ConfigurationRoutePath}",
             new { controller = "BestBuyMarketplace", action = "Configure", area = AreaNames.ADMIN }
        );
    }

    #endregion

    #region Properties

    /// <summary>
    /// Gets a priority of route provider
    /// </summary>
    public int Priority => 0;

    #endregion
}
