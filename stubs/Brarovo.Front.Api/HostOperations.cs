// Stand-in for the Front host's operations service (PluginContext.Operations): the host's orders
// and kitchen orders held in memory, the operations that change them (with the change
// notifications), the plug-ins menu, messages and popups (written to the host log), users with
// PINs, and the bridge to external (cloud) operations.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reactive.Disposables;
using System.Runtime.Serialization;
using Brarovo.Front.Api.Data.Assortment;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Kitchen;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Organization.Sections;
using Brarovo.Front.Api.Data.Security;
using Brarovo.Front.Api.Exceptions;
using Brarovo.Front.Api.Host;
using Brarovo.Front.Api.UI;
using Newtonsoft.Json;

namespace Brarovo.Front.Api
{
    /// <summary>Credentials of a host user signed in by PIN.</summary>
    public sealed class HostCredentials : ICredentials
    {
        public HostCredentials(HostUser user)
        {
            User = user;
        }

        public HostUser User { get; }
    }

    /// <summary>A button the plug-in put into the host's plug-ins menu.</summary>
    public sealed class PluginMenuButton : IPluginMenuContext
    {
        internal Action<(IViewManager, IPluginMenuContext)> Callback;
        public string Caption { get; internal set; }
    }

    /// <summary>
    /// The cloud behind the host: answers an external operation call with the JSON of its answer.
    /// </summary>
    public delegate string ExternalOperationHandler(int moduleId, string serviceName, string operationName, string requestJson);

    public class HostOperations : IViewManager
    {
        private readonly object _sync = new object();
        private readonly Dictionary<Guid, HostOrder> _orders = new Dictionary<Guid, HostOrder>();
        private readonly Dictionary<Guid, HostKitchenOrder> _kitchenOrders = new Dictionary<Guid, HostKitchenOrder>();
        private readonly List<PluginMenuButton> _menu = new List<PluginMenuButton>();
        private readonly ConcurrentDictionary<string, Func<string, string>> _registeredOperations = new ConcurrentDictionary<string, Func<string, string>>();
        private readonly HostNotifications _notifications;
        private readonly HostLog _log;

        public HostOperations(HostLog log, HostNotifications notifications)
        {
            _log = log;
            _notifications = notifications;
        }

        // ----- What the host holds (set by the example host or a test) -----

        public HostTerminalSettings TerminalSettings { get; set; } = new HostTerminalSettings
        {
            Culture = CultureInfo.GetCultureInfo("ru-RU"),
            UICulture = CultureInfo.GetCultureInfo("ru-RU")
        };
        public HostRestaurant Restaurant { get; set; } = new HostRestaurant();
        public HostTerminalsGroup TerminalsGroup { get; set; } = new HostTerminalsGroup { MainTerminal = new HostTerminal { Id = Guid.NewGuid(), Name = "Main" } };
        public List<HostSection> Sections { get; set; } = new List<HostSection>();
        public List<HostUser> Users { get; set; } = new List<HostUser>();
        public Dictionary<Guid, List<HostAllergenGroup>> AllergensByProduct { get; set; } = new Dictionary<Guid, List<HostAllergenGroup>>();
        public Dictionary<Guid, List<HostAssemblyChart>> AssemblyChartsByProduct { get; set; } = new Dictionary<Guid, List<HostAssemblyChart>>();
        public Dictionary<Guid, byte[]> Images { get; set; } = new Dictionary<Guid, byte[]>();
        public HostWorkload Workload { get; set; } = new HostWorkload();
        public HostKitchenSettings KitchenSettings { get; set; } = new HostKitchenSettings();
        /// <summary>The cloud behind the host; null when the host has no connection to it.</summary>
        public ExternalOperationHandler Cloud { get; set; }
        /// <summary>Every message and popup the host showed, in order.</summary>
        public List<string> Messages { get; } = new List<string>();

        // ----- Orders -----

        /// <summary>
        /// Adds or replaces a host order and sends it to the kitchen: new dishes get a kitchen row
        /// (Idle), dishes no longer in the order or deleted in it are marked deleted, and the
        /// kitchen order's revision rises. Then the order and kitchen-order notifications fire.
        /// </summary>
        public HostKitchenOrder AddOrUpdateOrder(HostOrder order)
        {
            HostKitchenOrder kitchenOrder;
            bool added;
            lock (_sync)
            {
                added = !_orders.ContainsKey(order.Id);
                _orders[order.Id] = order;
                kitchenOrder = _kitchenOrders.Values.FirstOrDefault(k => k.BaseOrderId == order.Id)?.Clone()
                               ?? new HostKitchenOrder { Id = Guid.NewGuid(), BaseOrderId = order.Id };
                _kitchenOrders[kitchenOrder.Id] = kitchenOrder;

                var orderInterface = (IOrder)order;
                kitchenOrder.Number = order.Number;
                kitchenOrder.ExternalNumber = order.ExternalNumber;
                kitchenOrder.TabName = order.TabName;
                kitchenOrder.OriginName = order.OriginName;
                kitchenOrder.Table = orderInterface.Tables.FirstOrDefault();
                kitchenOrder.Waiter = orderInterface.Waiter;
                kitchenOrder.OrderType = order.OrderType;
                kitchenOrder.IsTopCookingPriority = order.IsTopCookingPriority;
                kitchenOrder.CookingPriority = order.CookingPriority;

                var now = DateTime.Now;
                foreach (var item in order.Items)
                {
                    var row = kitchenOrder.Items.FirstOrDefault(k => k.BaseOrderItemId == item.Id);
                    if (row == null)
                    {
                        row = new HostKitchenItem { Id = Guid.NewGuid(), BaseOrderItemId = item.Id, PrintTime = now };
                        kitchenOrder.Items.Add(row);
                    }
                    item.Kitchen = OwnSection(item.Kitchen);
                    row.Product = item.Product;
                    row.Size = item.Size;
                    row.Amount = item.Amount;
                    row.Kitchen = item.Kitchen;
                    row.Course = item.Course;
                    row.Deleted = item.Deleted || order.Status == OrderStatus.Deleted;
                    row.Comment = string.IsNullOrEmpty(item.Comment) ? null : new HostItemComment { Comment = item.Comment };
                    row.CookingTime = item.Product?.CookingTimeNormal;
                    foreach (var modifier in item.Modifiers)
                    {
                        var modifierRow = row.Modifiers.FirstOrDefault(m => m.BaseOrderModifierId == modifier.Id);
                        if (modifierRow == null)
                        {
                            modifierRow = new HostKitchenModifier { Id = Guid.NewGuid(), BaseOrderModifierId = modifier.Id, PrintTime = now, ProcessingStatus = row.ProcessingStatus };
                            row.Modifiers.Add(modifierRow);
                        }
                        modifier.Kitchen = OwnSection(modifier.Kitchen);
                        modifierRow.Product = modifier.Product;
                        modifierRow.Amount = modifier.Amount;
                        modifierRow.AmountIndependentOfParentAmount = modifier.AmountIndependentOfParentAmount;
                        modifierRow.IsSeparate = modifier.IsSeparate;
                        modifierRow.IsHidden = modifier.IsHidden;
                        modifierRow.Kitchen = modifier.Kitchen ?? item.Kitchen;
                        modifierRow.Deleted = modifier.Deleted || row.Deleted;
                    }
                    foreach (var gone in row.Modifiers.Where(m => item.Modifiers.All(x => x.Id != m.BaseOrderModifierId)))
                        gone.Deleted = true;
                }
                foreach (var gone in kitchenOrder.Items.Where(k => order.Items.All(i => i.Id != k.BaseOrderItemId)))
                    gone.Deleted = true;
                kitchenOrder.Revision++;
            }

            var eventType = added ? EntityEventType.Added : EntityEventType.Updated;
            _notifications.RaiseOrderChanged(order, eventType);
            _notifications.RaiseKitchenOrderChanged(kitchenOrder, eventType);
            return kitchenOrder;
        }

        /// <summary>As in the host, an order's kitchen is the host's own section with that id.</summary>
        private HostSection OwnSection(HostSection section) =>
            section == null ? null : Sections.FirstOrDefault(s => s.Id == section.Id) ?? section;

        public HostKitchenOrder FindKitchenOrderByOrderId(Guid orderId)
        {
            lock (_sync)
                return _kitchenOrders.Values.FirstOrDefault(k => k.BaseOrderId == orderId);
        }

        public IOrder TryGetOrderById(Guid orderId)
        {
            lock (_sync)
                return _orders.TryGetValue(orderId, out var order) ? order : null;
        }

        public IKitchenOrder TryGetKitchenOrderById(Guid kitchenOrderId)
        {
            lock (_sync)
                return _kitchenOrders.TryGetValue(kitchenOrderId, out var order) ? order : null;
        }

        public IReadOnlyList<IOrder> GetOrders(bool includeDeleted, bool includeClosed)
        {
            lock (_sync)
                return _orders.Values
                    .Where(o => (includeDeleted || o.Status != OrderStatus.Deleted) && (includeClosed || o.Status != OrderStatus.Closed))
                    .Cast<IOrder>().ToList();
        }

        public IReadOnlyList<IKitchenOrder> GetKitchenOrders(bool includeDeleted)
        {
            lock (_sync)
                return _kitchenOrders.Values
                    .Where(k => includeDeleted || !(_orders.TryGetValue(k.BaseOrderId, out var o) && o.Status == OrderStatus.Deleted))
                    .Cast<IKitchenOrder>().ToList();
        }

        /// <summary>
        /// Changes the status of the given dishes (with their modifiers) and separate modifiers,
        /// matched by id in the host's own kitchen order.
        /// </summary>
        public bool ChangeKitchenOrderItemsProcessingStatus(
            IKitchenOrder kitchenOrder,
            IReadOnlyList<IKitchenOrderCookingItem> items,
            IReadOnlyList<IKitchenOrderModifierItem> modifierItems,
            KitchenOrderItemProcessingStatus status)
        {
            return ChangeKitchenOrderItemsProcessingStatus(kitchenOrder, items, modifierItems, status, null);
        }

        public bool ChangeKitchenOrderItemsProcessingStatus(
            IKitchenOrder kitchenOrder,
            IReadOnlyList<IKitchenOrderCookingItem> items,
            IReadOnlyList<IKitchenOrderModifierItem> modifierItems,
            KitchenOrderItemProcessingStatus status,
            ICredentials credentials)
        {
            CheckCanCook(credentials);
            HostKitchenOrder own;
            lock (_sync)
            {
                if (kitchenOrder == null || !_kitchenOrders.TryGetValue(kitchenOrder.Id, out own))
                    return false;
                own = own.Clone();
                _kitchenOrders[own.Id] = own;
                var now = DateTime.Now;
                foreach (var item in items ?? Array.Empty<IKitchenOrderCookingItem>())
                {
                    var row = own.Items.FirstOrDefault(i => i.Id == item.Id);
                    if (row == null) continue;
                    row.SetStatus(status, now);
                    row.IsCookingStarted = status != KitchenOrderItemProcessingStatus.Idle;
                    foreach (var modifier in row.Modifiers)
                        modifier.SetStatus(status, now);
                }
                foreach (var modifier in modifierItems ?? Array.Empty<IKitchenOrderModifierItem>())
                {
                    var row = own.Items.SelectMany(i => i.Modifiers).FirstOrDefault(m => m.Id == modifier.Id);
                    row?.SetStatus(status, now);
                }
                own.Revision++;
            }
            _log.Info($"[Host] Kitchen order {own.Number}: {items?.Count ?? 0} dish(es), {modifierItems?.Count ?? 0} modifier(s) -> {status}{DescribeUser(credentials)}");
            _notifications.RaiseKitchenOrderChanged(own, EntityEventType.Updated);
            return true;
        }

        public void SetKitchenOrderProcessingStatus(IKitchenOrder kitchenOrder, KitchenOrderProcessingStatus status)
        {
            SetKitchenOrderProcessingStatus(kitchenOrder, null, status);
        }

        public void SetKitchenOrderProcessingStatus(IKitchenOrder kitchenOrder, ICredentials credentials, KitchenOrderProcessingStatus status)
        {
            CheckCanCook(credentials);
            HostKitchenOrder own;
            lock (_sync)
            {
                if (kitchenOrder == null || !_kitchenOrders.TryGetValue(kitchenOrder.Id, out own))
                    return;
                own = own.Clone();
                _kitchenOrders[own.Id] = own;
                own.ProcessingStatus = status;
                own.Revision++;
            }
            _log.Info($"[Host] Kitchen order {own.Number} -> {status}{DescribeUser(credentials)}");
            _notifications.RaiseKitchenOrderChanged(own, EntityEventType.Updated);
        }

        public IReadOnlyList<ITemplatedModifierParams> TryGetTemplatedModifiersParamsByProduct(IProduct product) => null;

        // ----- Restaurant and terminal -----

        public HostTerminalSettings GetHostTerminalSettings() => TerminalSettings;

        public HostRestaurant GetHostRestaurant() => Restaurant;

        public HostTerminalsGroup GetHostTerminalsGroup() => TerminalsGroup;

        public IReadOnlyList<IRestaurantSection> GetRestaurantSections() => Sections.Cast<IRestaurantSection>().ToList();

        /// <summary>Every section offers the same kitchen statuses here.</summary>
        public IEnumerable<KitchenStatusInfo> GetAvailableKitchenStatuses(IRestaurantSection section) =>
            Enum.GetValues(typeof(KitchenOrderItemProcessingStatus)).Cast<KitchenOrderItemProcessingStatus>().Distinct()
                .Select(s => new KitchenStatusInfo { Status = s, Name = s.ToString() });

        public IReadOnlyList<HostAllergenGroup> GetAllergenGroupsByProductIds(Guid[] productIds) =>
            productIds.SelectMany(id => AllergensByProduct.TryGetValue(id, out var groups) ? groups : new List<HostAllergenGroup>())
                .GroupBy(g => g.Code).Select(g => g.First()).ToList();

        public IDeliveryTerminalWorkload CalculateDeliveryTerminalWorkload() => Workload;

        public IRestaurantKitchenSettings GetRestaurantKitchenSettings() => KitchenSettings;

        /// <summary>All versions of the product's assembly charts.</summary>
        public IReadOnlyList<IAssemblyChart> GetAssemblyCharts(IProduct product) =>
            AssemblyChartsByProduct.TryGetValue(product.Id, out var charts) ? charts.Cast<IAssemblyChart>().ToList() : new List<IAssemblyChart>();

        /// <summary>The picture of an assembly chart, or null when the host has none.</summary>
        public byte[] GetAssemblyChartImage(Guid imageId) => Images.TryGetValue(imageId, out var bytes) ? bytes : null;

        // ----- Users -----

        /// <summary>The credentials of the user with this PIN; AuthenticationException when none has it.</summary>
        public ICredentials GetCredentials(string pin)
        {
            var user = Users.FirstOrDefault(u => !string.IsNullOrEmpty(pin) && u.Pin == pin);
            if (user == null)
                throw new AuthenticationException("No user with this PIN.");
            return new HostCredentials(user);
        }

        public HostUser GetUser(ICredentials credentials) => (credentials as HostCredentials)?.User;

        public bool IsPersonalSessionOpen(ICredentials credentials) => GetUser(credentials)?.PersonalSessionOpen == true;

        public void OpenPersonalSession(ICredentials credentials) => SetPersonalSession(credentials, true);

        public void ClosePersonalSession(ICredentials credentials) => SetPersonalSession(credentials, false);

        private void SetPersonalSession(ICredentials credentials, bool open)
        {
            var user = GetUser(credentials) ?? throw new PermissionDeniedException("Unknown user.");
            user.PersonalSessionOpen = open;
            _log.Info($"[Host] Personal shift of {user.Name} {(open ? "opened" : "closed")}");
        }

        private static void CheckCanCook(ICredentials credentials)
        {
            if (credentials is HostCredentials hostCredentials && !hostCredentials.User.CanCook)
                throw new PermissionDeniedException($"{hostCredentials.User.Name} may not change kitchen statuses.");
        }

        private static string DescribeUser(ICredentials credentials) =>
            credentials is HostCredentials c ? $" by {c.User.Name}" : string.Empty;

        // ----- Plug-ins menu, messages and popups -----

        public IDisposable AddButtonToPluginsMenu(string caption, Action<(IViewManager, IPluginMenuContext)> callback)
        {
            var button = new PluginMenuButton { Caption = caption, Callback = callback };
            lock (_menu)
                _menu.Add(button);
            return Disposable.Create(() => { lock (_menu) _menu.Remove(button); });
        }

        public IReadOnlyList<PluginMenuButton> GetPluginsMenu()
        {
            lock (_menu)
                return _menu.ToList();
        }

        /// <summary>Presses a plug-ins menu button, as a user of the host would.</summary>
        public void PressPluginsMenuButton(PluginMenuButton button) => button.Callback((this, button));

        public void AddErrorMessage(string message, string source, TimeSpan? timeout = null) => Show("ERROR MESSAGE", source, message);

        public void AddWarningMessage(string message, string source, TimeSpan timeout) => Show("WARNING MESSAGE", source, message);

        void IViewManager.ShowOkPopup(string title, string message) => Show("POPUP", title, message);

        private void Show(string kind, string title, string message)
        {
            var text = $"{kind} [{title}] {message}";
            lock (Messages)
                Messages.Add(text);
            _log.Info("[Host] " + text);
        }

        // ----- External (cloud) operations -----

        public IObservable<string> GetExternalNotificationSubscription(string name) => _notifications.GetExternalNotifications(name);

        /// <summary>
        /// Sends the call to the cloud as JSON and reads its JSON answer. Without a cloud the call
        /// fails with ExternalOperationCallingException.
        /// </summary>
        public TResponse CallExternalOperation<TRequest, TResponse>(
            int moduleId,
            string serviceName,
            string operationName,
            TRequest request,
            HostTerminal terminal,
            SerializationBinder binder,
            object options = null)
        {
            var cloud = Cloud ?? throw new ExternalOperationCallingException(ExternalOperationCallingReason.ServiceUnavailable, "The cloud is not reachable.");
            string answer;
            try
            {
                answer = cloud(moduleId, serviceName, operationName, JsonConvert.SerializeObject(request));
            }
            catch (Exception e) when (!(e is ExternalOperationCallingException))
            {
                throw new ExternalOperationCallingException(ExternalOperationCallingReason.Unknown, e.Message, e);
            }
            return JsonConvert.DeserializeObject<TResponse>(answer);
        }

        /// <summary>Lets the cloud call the plug-in: the handler gets the request and the main terminal.</summary>
        public IDisposable RegisterExternalOperation<TRequest, TResponse>(
            string serviceName,
            string operationName,
            Func<(TRequest, HostTerminal), TResponse> handler,
            object options = null,
            object moreOptions = null)
        {
            var key = serviceName + "/" + operationName;
            Func<string, string> call = json => JsonConvert.SerializeObject(handler((JsonConvert.DeserializeObject<TRequest>(json), TerminalsGroup.MainTerminal)));
            _registeredOperations[key] = call;
            return Disposable.Create(() => _registeredOperations.TryRemove(key, out _));
        }

        /// <summary>What the cloud calls: the JSON answer of the plug-in's registered operation.</summary>
        public string InvokeRegisteredOperation(string serviceName, string operationName, string requestJson)
        {
            if (!_registeredOperations.TryGetValue(serviceName + "/" + operationName, out var call))
                throw new ExternalOperationCallingException(ExternalOperationCallingReason.OperationNotFound, $"No operation {serviceName}/{operationName} is registered.");
            return call(requestJson);
        }
    }
}
