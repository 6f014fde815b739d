/*
 * Account search criteria that add nothing to the paging and sorting fields inherited from
 * BaseSearchModel.
 */
using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Marketplace.BestBuy.Areas.Admin.Models;

public record AccountSearchModel : BaseSearchModel;
