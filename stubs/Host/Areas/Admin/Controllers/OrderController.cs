// Part of the host stand-in: the admin order pages that place, pay, complete, cancel and refund orders and raise
// the host's order events, and the order page's widget zone.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Core;
using Nop.Core.Domain.Affiliates;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Cms;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Data;
using Nop.Plugin.Misc.SalesCommissions;
using Nop.Services.Cms;
using Nop.Services.Configuration;
using Nop.Services.Events;
using Nop.Services.Messages;
using Nop.Services.Plugins;
using Nop.Web.Areas.Admin.Models.Orders;
using Nop.Web.Framework;
using Nop.Web.Framework.Infrastructure;

namespace Nop.Web.Areas.Admin.Controllers
{
    [Area(AreaNames.ADMIN)]
    [AutoValidateAntiforgeryToken]
    public class OrderController : Controller
    {
        private readonly IRepository<Affiliate> _affiliateRepository;
        private readonly IRepository<Customer> _customerRepository;
        private readonly IEventPublisher _eventPublisher;
        private readonly INotificationService _notificationService;
        private readonly IRepository<OrderItem> _orderItemRepository;
        private readonly IRepository<Order> _orderRepository;
        private readonly IPluginManager<IWidgetPlugin> _widgetPluginManager;
        private readonly IRepository<Product> _productRepository;
        private readonly ISettingService _settingService;
        private readonly IStoreContext _storeContext;

        public OrderController(IRepository<Affiliate> affiliateRepository, IRepository<Customer> customerRepository, IEventPublisher eventPublisher,
            INotificationService notificationService, IRepository<OrderItem> orderItemRepository, IRepository<Order> orderRepository,
            IPluginManager<IWidgetPlugin> widgetPluginManager, IRepository<Product> productRepository, ISettingService settingService, IStoreContext storeContext)
        {
            _affiliateRepository = affiliateRepository;
            _customerRepository = customerRepository;
            _eventPublisher = eventPublisher;
            _notificationService = notificationService;
            _orderItemRepository = orderItemRepository;
            _orderRepository = orderRepository;
            _widgetPluginManager = widgetPluginManager;
            _productRepository = productRepository;
            _settingService = settingService;
            _storeContext = storeContext;
        }

        /// <summary>
        /// All orders, newest first, with the customer's email.
        /// </summary>
        public IActionResult List()
        {
            var emails = _customerRepository.Table.ToDictionary(c => c.Id, c => c.Email);
            var orders = _orderRepository.Table.Where(o => !o.Deleted).OrderByDescending(o => o.Id).ToList();
            return View(orders.Select(o => (Order: o, Email: emails.GetValueOrDefault(o.CustomerId))).ToList());
        }

        public IActionResult Create() => View(PrepareCreateModel(new OrderCreateModel()));

        /// <summary>
        /// Saves the order and its lines, then publishes OrderPlacedEvent.
        /// </summary>
        [HttpPost]
        public async Task<IActionResult> Create(OrderCreateModel model)
        {
            // Placing an order here only checks the form, prices each line from Product.Price and
            // the form's tax rate, inserts the rows and then publishes OrderPlacedEvent.
            // nopCommerce's order processing also adjusts stock, uses its tax and discount
            // services and adds order notes.
            var products = _productRepository.Table.Where(p => !p.Deleted).ToList()
                .Where(p => model.Quantities.GetValueOrDefault(p.Id) > 0).ToList();
            if (!_customerRepository.Table.Any(c => c.Id == model.CustomerId && !c.Deleted))
                ModelState.AddModelError(nameof(model.CustomerId), "Pick a customer.");
            if (products.Count == 0 || model.Quantities.Values.Any(q => q < 0))
                ModelState.AddModelError(nameof(model.Quantities), "Enter a quantity of 1 or more for at least one product, and none below 0.");
            if (!ModelState.IsValid)
                return View(PrepareCreateModel(model));

            var store = await _storeContext.GetCurrentStoreAsync();
            var items = products.Select(p =>
            {
                var quantity = model.Quantities[p.Id];
                var priceExclTax = p.Price * quantity;
                return new OrderItem
                {
                    ProductId = p.Id,
                    Quantity = quantity,
                    UnitPriceExclTax = p.Price,
                    PriceExclTax = priceExclTax,
                    PriceInclTax = priceExclTax * (1 + model.TaxRate / 100),
                    OriginalProductCost = p.ProductCost
                };
            }).ToList();

            var order = new Order
            {
                StoreId = store.Id,
                CustomerId = model.CustomerId,
                AffiliateId = model.AffiliateId,
                OrderStatus = OrderStatus.Pending,
                PaymentStatus = PaymentStatus.Pending,
                OrderSubtotalExclTax = items.Sum(i => i.PriceExclTax),
                OrderShippingExclTax = model.Shipping,
                OrderDiscount = model.Discount,
                OrderTotal = items.Sum(i => i.PriceInclTax) + model.Shipping - model.Discount,
                CreatedOnUtc = DateTime.UtcNow
            };
            if (!string.IsNullOrWhiteSpace(model.PosCustomValue))
            {
                var key = (await _settingService.LoadSettingAsync<SalesCommissionsSettings>(store.Id)).PosCustomValueKey;
                order.CustomValuesXml = new XElement("Values", new XElement("item", new XElement("key", key), new XElement("value", model.PosCustomValue.Trim())))
                    .ToString(SaveOptions.DisableFormatting);
            }

            await _orderRepository.InsertAsync(order);
            foreach (var item in items)
            {
                item.OrderId = order.Id;
                await _orderItemRepository.InsertAsync(item);
            }

            await _eventPublisher.PublishAsync(new OrderPlacedEvent(order));
            _notificationService.SuccessNotification($"Order {order.Id} placed.");
            return RedirectToAction(nameof(Edit), new { id = order.Id });
        }

        /// <summary>
        /// The order, its lines and the widgets of the order details zone.
        /// </summary>
        public async Task<IActionResult> Edit(int id)
        {
            var order = await _orderRepository.GetByIdAsync(id);
            if (order == null || order.Deleted)
                return RedirectToAction(nameof(List));

            var activeWidgets = (await _settingService.LoadSettingAsync<WidgetSettings>()).ActiveWidgetSystemNames;
            var widgets = new List<Type>();
            foreach (var plugin in await _widgetPluginManager.LoadAllPluginsAsync())
            {
                if (activeWidgets.Contains(plugin.PluginDescriptor.SystemName) && (await plugin.GetWidgetZonesAsync()).Contains(AdminWidgetZones.OrderDetailsBlock))
                    widgets.Add(plugin.GetWidgetViewComponent(AdminWidgetZones.OrderDetailsBlock));
            }

            var email = (await _customerRepository.GetByIdAsync(order.CustomerId))?.Email;
            var names = _productRepository.Table.ToDictionary(p => p.Id, p => p.Name);
            return View(new OrderEditModel
            {
                Order = order,
                CustomerEmail = email,
                Items = _orderItemRepository.Table.Where(i => i.OrderId == id).OrderBy(i => i.Id).ToList()
                    .Select(i => (i, names.GetValueOrDefault(i.ProductId))).ToList(),
                OrderModel = new OrderModel
                {
                    Id = order.Id,
                    CustomerEmail = email,
                    OrderStatus = order.OrderStatus.ToString(),
                    PaymentStatus = order.PaymentStatus.ToString(),
                    OrderTotal = order.OrderTotal,
                    RefundedAmount = order.RefundedAmount
                },
                WidgetComponents = widgets
            });
        }

        /// <summary>
        /// Marks the order paid and publishes OrderPaidEvent.
        /// </summary>
        [HttpPost]
        public async Task<IActionResult> MarkPaid(int id)
        {
            if (await _orderRepository.GetByIdAsync(id) is not { } order)
                return RedirectToAction(nameof(List));

            // Only the payment status and paid date change before OrderPaidEvent. nopCommerce's
            // mark-as-paid also adds an order note and re-checks the order status, which can move
            // a pending order on to processing or complete.
            order.PaymentStatus = PaymentStatus.Paid;
            order.PaidDateUtc = DateTime.UtcNow;
            await _orderRepository.UpdateAsync(order);
            await _eventPublisher.PublishAsync(new OrderPaidEvent(order));
            _notificationService.SuccessNotification($"Order {id} marked as paid.");
            return RedirectToAction(nameof(Edit), new { id });
        }

        [HttpPost]
        public Task<IActionResult> Complete(int id) => ChangeStatusAsync(id, OrderStatus.Complete);

        [HttpPost]
        public Task<IActionResult> Cancel(int id) => ChangeStatusAsync(id, OrderStatus.Cancelled);

        /// <summary>
        /// Refunds part or all of the order and publishes OrderRefundedEvent with the amount.
        /// </summary>
        [HttpPost]
        public async Task<IActionResult> Refund(int id, decimal amount)
        {
            if (await _orderRepository.GetByIdAsync(id) is not { } order)
                return RedirectToAction(nameof(List));

            if (amount <= 0 || amount > order.OrderTotal - order.RefundedAmount)
            {
                _notificationService.ErrorNotification($"Enter an amount above 0 and at most {order.OrderTotal - order.RefundedAmount}.");
                return RedirectToAction(nameof(Edit), new { id });
            }

            // nopCommerce's partial refund also asks the payment method to refund and adds an
            // order note. Here only RefundedAmount and the payment status change before
            // OrderRefundedEvent.
            order.RefundedAmount += amount;
            order.PaymentStatus = order.RefundedAmount >= order.OrderTotal ? PaymentStatus.Refunded : PaymentStatus.PartiallyRefunded;
            await _orderRepository.UpdateAsync(order);
            await _eventPublisher.PublishAsync(new OrderRefundedEvent(order, amount));
            _notificationService.SuccessNotification($"Order {id}: {amount:0.00} refunded.");
            return RedirectToAction(nameof(Edit), new { id });
        }

        private async Task<IActionResult> ChangeStatusAsync(int id, OrderStatus status)
        {
            if (await _orderRepository.GetByIdAsync(id) is not { } order)
                return RedirectToAction(nameof(List));

            // Only OrderStatus changes before OrderStatusChangedEvent. nopCommerce's cancel also
            // returns stock, and its status change adds an order note.
            var previous = order.OrderStatus;
            order.OrderStatus = status;
            await _orderRepository.UpdateAsync(order);
            await _eventPublisher.PublishAsync(new OrderStatusChangedEvent(order, previous));
            _notificationService.SuccessNotification($"Order {id} is now {status}.");
            return RedirectToAction(nameof(Edit), new { id });
        }

        private OrderCreateModel PrepareCreateModel(OrderCreateModel model)
        {
            model.Customers = _customerRepository.Table.Where(c => !c.Deleted).OrderBy(c => c.Id).ToList()
                .Select(c => new SelectListItem($"{c.Email} (#{c.Id})", c.Id.ToString())).ToList();
            model.Affiliates = _affiliateRepository.Table.Where(a => !a.Deleted).OrderBy(a => a.Id).ToList()
                .Select(a => new SelectListItem($"{a.FriendlyUrlName} (#{a.Id})", a.Id.ToString())).Prepend(new SelectListItem("None", "0")).ToList();
            model.Products = _productRepository.Table.Where(p => !p.Deleted).OrderBy(p => p.Id).ToList();
            return model;
        }
    }

    /// <summary>
    /// The order form: a quantity per product id (0 = not in the order), an optional affiliate and POS value.
    /// </summary>
    public class OrderCreateModel
    {
        public int CustomerId { get; set; }
        public Dictionary<int, int> Quantities { get; set; } = new();
        public int AffiliateId { get; set; }
        public string PosCustomValue { get; set; }
        public decimal Shipping { get; set; }
        public decimal Discount { get; set; }
        public decimal TaxRate { get; set; }
        public IList<SelectListItem> Customers { get; set; }
        public IList<SelectListItem> Affiliates { get; set; }
        public IList<Product> Products { get; set; }
    }

    /// <summary>
    /// The order page: the order, its lines with product names, and the widget components of its zone.
    /// </summary>
    public class OrderEditModel
    {
        public Order Order { get; set; }
        public string CustomerEmail { get; set; }
        public IList<(OrderItem Item, string ProductName)> Items { get; set; }
        public OrderModel OrderModel { get; set; }
        public IList<Type> WidgetComponents { get; set; }
    }
}
