// Stand-in for the Front host's notifications service (PluginContext.Notifications): the change
// streams the plug-in subscribes to, fired by the host stand-in's operations and by the example
// host.
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.Reactive.Subjects;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Kitchen;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Organization.Sections;

namespace Brarovo.Front.Api
{
    public class HostNotifications
    {
        private readonly Subject<EntityChangedEventArgs<IKitchenOrder>> _kitchenOrderChanged = new Subject<EntityChangedEventArgs<IKitchenOrder>>();
        private readonly Subject<EntityChangedEventArgs<IOrder>> _orderChanged = new Subject<EntityChangedEventArgs<IOrder>>();
        private readonly Subject<EntityChangedEventArgs<IDeliveryOrder>> _deliveryOrderChanged = new Subject<EntityChangedEventArgs<IDeliveryOrder>>();
        private readonly Subject<EntityChangedEventArgs<IRestaurantSection>> _restaurantSectionChanged = new Subject<EntityChangedEventArgs<IRestaurantSection>>();
        private readonly Subject<(CultureInfo Culture, CultureInfo UiCulture)> _currentCultureChanged = new Subject<(CultureInfo Culture, CultureInfo UiCulture)>();
        private readonly ConcurrentDictionary<string, Subject<string>> _external = new ConcurrentDictionary<string, Subject<string>>();

        /// <summary>Kitchen-order changes; this host has one terminal group, so the filter changes nothing.</summary>
        public IObservable<EntityChangedEventArgs<IKitchenOrder>> GetKitchenOrderChanged(bool onlyThisTerminalGroup) => _kitchenOrderChanged;

        public IObservable<EntityChangedEventArgs<IOrder>> OrderChanged => _orderChanged;
        public IObservable<EntityChangedEventArgs<IDeliveryOrder>> DeliveryOrderChanged => _deliveryOrderChanged;
        public IObservable<EntityChangedEventArgs<IRestaurantSection>> RestaurantSectionChanged => _restaurantSectionChanged;
        public IObservable<(CultureInfo Culture, CultureInfo UiCulture)> CurrentCultureChanged => _currentCultureChanged;

        public IObservable<string> GetExternalNotifications(string name) => _external.GetOrAdd(name, _ => new Subject<string>());

        public void RaiseKitchenOrderChanged(IKitchenOrder order, EntityEventType type) => _kitchenOrderChanged.OnNext(new EntityChangedEventArgs<IKitchenOrder>(order, type));

        /// <summary>A delivery order also fires the delivery stream.</summary>
        public void RaiseOrderChanged(IOrder order, EntityEventType type)
        {
            _orderChanged.OnNext(new EntityChangedEventArgs<IOrder>(order, type));
            if (order is IDeliveryOrder delivery)
                _deliveryOrderChanged.OnNext(new EntityChangedEventArgs<IDeliveryOrder>(delivery, type));
        }

        public void RaiseRestaurantSectionChanged(IRestaurantSection section) => _restaurantSectionChanged.OnNext(new EntityChangedEventArgs<IRestaurantSection>(section, EntityEventType.Updated));

        public void RaiseCurrentCultureChanged(CultureInfo culture, CultureInfo uiCulture) => _currentCultureChanged.OnNext((culture, uiCulture));

        public void RaiseExternalNotification(string name, string payload) => _external.GetOrAdd(name, _ => new Subject<string>()).OnNext(payload);
    }
}
