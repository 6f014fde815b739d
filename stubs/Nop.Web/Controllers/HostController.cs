// Part of the example host (stand-in for nopCommerce's web application).
using MelveVo.Plugin.Marketplace.BestBuy;
using Microsoft.AspNetCore.Mvc;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Shipping;
using Nop.Core.Events;
using Nop.Data;
using Nop.Services.Catalog;
using Nop.Services.Orders;
using Nop.Services.Plugins;
using Nop.Services.ScheduleTasks;
using Nop.Web.Areas.Admin.Models.Common;
using Nop.Web.Framework.Infrastructure;

namespace Nop.Web.Controllers;

/// <summary>
/// The few pages of nopCommerce's admin that the plug-in hooks into: system warnings, the plug-in list, products
/// (the product page renders the product widget zone) and orders (the order page renders the order widget zone,
/// adds shipments and cancels), each raising the events nopCommerce raises.
/// </summary>
[Route("Admin/[action]/{id?}")]
public class HostController : Controller
{
    private readonly IEventPublisher _eventPublisher;
    private readonly IRepository<Product> _productRepository;
    private readonly IRepository<Order> _orderRepository;
    private readonly IRepository<Shipment> _shipmentRepository;
    private readonly IRepository<ShipmentItem> _shipmentItemRepository;
    private readonly IOrderService _orderService;
    private readonly IOrderProcessingService _orderProcessingService;
    private readonly IProductService _productService;
    private readonly IScheduleTaskService _scheduleTaskService;
    private readonly IPluginService _pluginService;
    private readonly NopDataSettings _data;

    public HostController(IEventPublisher eventPublisher, IRepository<Product> productRepository, IRepository<Order> orderRepository,
        IRepository<Shipment> shipmentRepository, IRepository<ShipmentItem> shipmentItemRepository, IOrderService orderService,
        IOrderProcessingService orderProcessingService, IProductService productService, IScheduleTaskService scheduleTaskService,
        IPluginService pluginService, NopDataSettings data)
    {
        _eventPublisher = eventPublisher;
        _productRepository = productRepository;
        _orderRepository = orderRepository;
        _shipmentRepository = shipmentRepository;
        _shipmentItemRepository = shipmentItemRepository;
        _orderService = orderService;
        _orderProcessingService = orderProcessingService;
        _productService = productService;
        _scheduleTaskService = scheduleTaskService;
        _pluginService = pluginService;
        _data = data;
    }

    [Route("/")]
    [Route("/Admin")]
    public IActionResult Index() => View("~/Views/Host/Index.cshtml");

    public async Task<IActionResult> Warnings()
    {
        var warnings = new SystemWarningCreatedEvent();
        await _eventPublisher.PublishAsync(warnings);
        return View("~/Views/Host/Warnings.cshtml", warnings.SystemWarnings);
    }

    public async Task<IActionResult> Plugins()
    {
        ViewBag.Installed = (await _pluginService.GetPluginDescriptorBySystemNameAsync<IPlugin>(BestBuyDefaults.SystemName)).Installed;
        return View("~/Views/Host/Plugins.cshtml", await _scheduleTaskService.GetAllTasksAsync());
    }

    [HttpPost]
    public async Task<IActionResult> Plugins(bool install)
    {
        foreach (var pluginType in PluginInstaller.GetPluginTypes(_data))
            if (install)
                await PluginInstaller.InstallAsync(HttpContext.RequestServices, pluginType, BestBuyDefaults.SystemName);
            else
                await PluginInstaller.UninstallAsync(HttpContext.RequestServices, pluginType, BestBuyDefaults.SystemName);
        return RedirectToAction(nameof(Plugins));
    }

    public IActionResult Products() => View("~/Views/Host/Products.cshtml", _productRepository.Table.Where(p => !p.Deleted).OrderBy(p => p.Id).ToList());

    [HttpPost]
    public async Task<IActionResult> CreateProduct(Product product)
    {
        // Type, stock management, visibility, shipping and the 1 to 10000 order quantity range are
        // fixed here, whereas nopCommerce's product editor takes them from the form.
        product.ProductType = ProductType.SimpleProduct;
        product.ManageInventoryMethod = ManageInventoryMethod.ManageStock;
        product.Published = product.VisibleIndividually = product.IsShipEnabled = true;
        product.OrderMinimumQuantity = 1;
        product.OrderMaximumQuantity = 10000;
        product.CreatedOnUtc = product.UpdatedOnUtc = DateTime.UtcNow;
        await _productService.InsertProductAsync(product);
        return RedirectToAction(nameof(Product), new { id = product.Id });
    }

    public async Task<IActionResult> Product(int id) =>
        await _productService.GetProductByIdAsync(id) is { } product ? View("~/Views/Host/Product.cshtml", product) : NotFound();

    [HttpPost]
    public async Task<IActionResult> DeleteProduct(int id)
    {
        if (await _productService.GetProductByIdAsync(id) is { } product)
        {
            await _productService.DeleteProductAsync(product);
            await _eventPublisher.PublishAsync(new EntityDeletedEvent<Product>(product));
        }

        return RedirectToAction(nameof(Products));
    }

    public IActionResult Orders() => View("~/Views/Host/Orders.cshtml", _orderRepository.Table.OrderByDescending(o => o.Id).ToList());

    public async Task<IActionResult> Order(int id)
    {
        if (await _orderService.GetOrderByIdAsync(id) is not { } order)
            return NotFound();
        ViewBag.Items = await _orderService.GetOrderItemsAsync(id);
        ViewBag.Shipments = _shipmentRepository.Table.Where(s => s.OrderId == id).ToList();
        return View("~/Views/Host/Order.cshtml", order);
    }

    [HttpPost]
    public async Task<IActionResult> AddShipment(int id, string trackingNumber, bool markShipped)
    {
        var shipment = new Shipment { OrderId = id, TrackingNumber = trackingNumber, CreatedOnUtc = DateTime.UtcNow };
        await _shipmentRepository.InsertAsync(shipment);
        // Each order item goes into the shipment at its full ordered quantity, whereas
        // nopCommerce's admin takes a quantity per item from the form.
        foreach (var item in await _orderService.GetOrderItemsAsync(id))
            await _shipmentItemRepository.InsertAsync(new ShipmentItem { ShipmentId = shipment.Id, OrderItemId = item.Id, Quantity = item.Quantity });
        if (!string.IsNullOrWhiteSpace(trackingNumber))
            await _eventPublisher.PublishAsync(new ShipmentTrackingNumberSetEvent(shipment));
        if (markShipped)
            await ShipAsync(shipment);
        return RedirectToAction(nameof(Order), new { id });
    }

    [HttpPost]
    public async Task<IActionResult> SetTracking(int id, string trackingNumber)
    {
        if (await _shipmentRepository.GetByIdAsync(id) is not { } shipment)
            return NotFound();
        shipment.TrackingNumber = trackingNumber;
        await _shipmentRepository.UpdateAsync(shipment);
        await _eventPublisher.PublishAsync(new ShipmentTrackingNumberSetEvent(shipment));
        return RedirectToAction(nameof(Order), new { id = shipment.OrderId });
    }

    [HttpPost]
    public async Task<IActionResult> Ship(int id)
    {
        if (await _shipmentRepository.GetByIdAsync(id) is not { } shipment)
            return NotFound();
        await ShipAsync(shipment);
        return RedirectToAction(nameof(Order), new { id = shipment.OrderId });
    }

    private async Task ShipAsync(Shipment shipment)
    {
        shipment.ShippedDateUtc = DateTime.UtcNow;
        await _shipmentRepository.UpdateAsync(shipment);
        var order = await _orderService.GetOrderByIdAsync(shipment.OrderId);
        // The order becomes Shipped outright, unlike nopCommerce's order processing service, which
        // leaves it PartiallyShipped while items remain unshipped, adds an order note and can
        // notify the customer.
        order.ShippingStatus = ShippingStatus.Shipped;
        await _orderService.UpdateOrderAsync(order);
        await _eventPublisher.PublishAsync(new ShipmentSentEvent(shipment));
    }

    [HttpPost]
    public async Task<IActionResult> CancelOrder(int id)
    {
        if (await _orderService.GetOrderByIdAsync(id) is { } order)
            await _orderProcessingService.CancelOrderAsync(order, true);
        return RedirectToAction(nameof(Order), new { id });
    }
}
