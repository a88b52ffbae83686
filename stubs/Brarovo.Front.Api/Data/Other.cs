// Stand-in for the smaller Front host data namespaces the plug-in uses: common change events,
// organization and sections, security, delivery, view colours and food values.
using System;

namespace Brarovo.Front.Api.Data.Common
{
    public enum EntityEventType
    {
        Added,
        Updated,
        Removed
    }

    /// <summary>A change notification for one host entity.</summary>
    public class EntityChangedEventArgs<T>
    {
        public EntityChangedEventArgs(T entity, EntityEventType eventType)
        {
            Entity = entity;
            EventType = eventType;
        }

        public T Entity { get; }
        public EntityEventType EventType { get; }
    }
}

namespace Brarovo.Front.Api.Data.View
{
    public struct Color
    {
        public Color(byte r, byte g, byte b)
        {
            R = r;
            G = g;
            B = b;
        }

        public byte R { get; }
        public byte G { get; }
        public byte B { get; }
    }
}

namespace Brarovo.Front.Api.Data.Organization.Sections
{
    public interface IRestaurantSection
    {
        Guid Id { get; }
        string Name { get; }
        Brarovo.Front.Api.Data.View.Color? KitchenColor { get; }
    }
}

namespace Brarovo.Front.Api.Data.Organization
{
    public interface ICurrencySettings
    {
    }
}

namespace Brarovo.Front.Api.Data.Security
{
    /// <summary>Credentials of a host user, handed back to the host with an operation.</summary>
    public interface ICredentials
    {
    }
}

namespace Brarovo.Front.Api.Data.Brd
{
    public enum DeliveryStatus
    {
        Unconfirmed,
        New,
        Waiting,
        OnWay,
        PickedUp,
        Delivered,
        Closed,
        Cancelled
    }
}

namespace Brarovo.Front.Api.Data.DataTransferObjects
{
    public class FoodValue
    {
        public decimal Fat { get; set; }
        public decimal Protein { get; set; }
        public decimal Carbohydrate { get; set; }
        public decimal Caloricity { get; set; }
    }
}
