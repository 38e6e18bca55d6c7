/*
 * A price alert on one symbol's field. It has an identifier, a creation time, upper and lower
 * thresholds, and the notification settings to apply. Equality and hashing cover all seven values.
 */
using System;

namespace Ellevo.Data
{
    public class PriceAlert
    {
        public PriceAlert(Guid id, DateTime dateCreated, string symbol,
            Field field, AlertThreshold above, AlertThreshold below, Notifications notifications)
        {
            Id = id;
            DateCreated = dateCreated;
            Symbol = symbol;
            Field = field;
            Above = above;
            Below = below;
            Notifications = notifications;
        }

        public Guid Id { get; private set; }
        public DateTime DateCreated { get; private set; }
        public string Symbol { get; private set; }
        public Field Field { get; private set; }
        public AlertThreshold Above { get; private set; }
        public AlertThreshold Below { get; private set; }
        public Notifications Notifications { get; private set; }

        public override bool Equals(object? obj) => Equals(obj as PriceAlert);

        public bool Equals(PriceAlert? other)
            => other != null
            && (Id, DateCreated, Symbol) == (other.Id, other.DateCreated, other.Symbol)
            && object.Equals(Field, other.Field)
            && object.Equals(Above, other.Above)
            && object.Equals(Below, other.Below)
            && object.Equals(Notifications, other.Notifications);

        public override int GetHashCode()
            => QuadeRex.HashCodeUtils.Combine(Id, DateCreated, Symbol, Field, Above, Below, Notifications);
    }
}
