/*
 * Extension helpers for TimeSeries events. The Safe methods attach or detach Changed and
 * FieldsChanged handlers only when the series is not null, and the Invoke overloads call a handler
 * only when it has subscribers, building the event args with the sender as the series.
 */
using System;

namespace Ellevo.Data
{
    public static class TimeSeriesEventHelper
    {
        public static void SafeAddHandler(this TimeSeries timeSeries, EventHandler<TimeSeriesChangedEventArgs> handler)
        {
            if (timeSeries != null)
            {
                timeSeries.Changed += handler;
            }
        }

        public static void SafeRemoveHandler(this TimeSeries timeSeries, EventHandler<TimeSeriesChangedEventArgs> handler)
        {
            if (timeSeries != null)
            {
                timeSeries.Changed -= handler;
            }
        }

        /// <summary>
        /// The overloads are told apart by the handler's delegate type, so a FieldsChanged handler
        /// reaches FieldsChanged and never Changed.
        /// </summary>
        public static void SafeAddHandler(this TimeSeries timeSeries, EventHandler<FieldsChangedEventArgs> handler)
        {
            if (timeSeries != null)
            {
                timeSeries.FieldsChanged += handler;
            }
        }

        public static void SafeRemoveHandler(this TimeSeries timeSeries, EventHandler<FieldsChangedEventArgs> handler)
        {
            if (timeSeries != null)
            {
                timeSeries.FieldsChanged -= handler;
            }
        }

        public static void Invoke(this EventHandler<TimeSeriesChangedEventArgs> eventHandler, TimeSeries sender)
        {
            if (eventHandler != null)
            {
                // The one-argument args constructor spans DateTime.MinValue to MaxValue, so
                // handlers see Reset as true.
                eventHandler(sender, new TimeSeriesChangedEventArgs(sender));
            }
        }

        public static void Invoke(this EventHandler<TimeSeriesChangedEventArgs> eventHandler, TimeSeries sender, DateTime from, DateTime to)
        {
            if (eventHandler != null)
            {
                // With from equal to MinValue and to equal to MaxValue this gives the same args as
                // the reset form.
                eventHandler(sender, new TimeSeriesChangedEventArgs(sender, from, to));
            }
        }

        public static void Invoke(this EventHandler<FieldsChangedEventArgs> eventHandler, TimeSeries sender)
        {
            if (eventHandler != null)
            {
                eventHandler(sender, new FieldsChangedEventArgs(sender));
            }
        }
    }
}
