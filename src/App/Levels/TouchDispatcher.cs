using System;
using Contracts;

namespace App.Levels
{
    /// <summary>
    /// Fans a price touch out to every subscriber. Subscribing replaces the array, so a
    /// notification in progress keeps the set it started with.
    /// </summary>
    public sealed class TouchDispatcher : ITouchSink
    {
        public void Subscribe(ITouchSink subscriber)
        {
            if (subscriber == null) return;

            // Subscribers take turns, so one that copies the array can't overwrite another's
            // addition.
            lock (subscribeGate)
            {
                ITouchSink[] current = subscribers;
                foreach (var existing in current)
                    if (ReferenceEquals(existing, subscriber)) return;

                var next = new ITouchSink[current.Length + 1];
                Array.Copy(current, next, current.Length);
                next[current.Length] = subscriber;
                // A new array is published and never mutated afterwards, so a running Notify is
                // unaffected.
                subscribers = next;
            }
        }

        public void Notify(in PriceTouch touch)
        {
            // Iterates the array current at the start of the call.
            foreach (var subscriber in subscribers) subscriber.OnTouch(in touch);
        }

        private ITouchSink[] subscribers = new ITouchSink[0];
        private readonly object subscribeGate = new object();

        /// <summary>
        /// Lets a dispatcher be subscribed to another one and forward what it receives.
        /// </summary>
        void ITouchSink.OnTouch(in PriceTouch touch) => Notify(in touch);
    }
}
