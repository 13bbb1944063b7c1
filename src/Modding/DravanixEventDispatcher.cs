/*
 * Keeps one multicast delegate per exact event type behind a lock. Dispatch copies the delegate
 * under the lock and calls the handlers outside it, so no lock is held while they run, and a
 * subscription made during a dispatch applies only to later ones. Lookup uses typeof(T), so
 * subscribers to a base type do not receive events dispatched as a derived type.
 */
using System;
using System.Collections.Generic;
using Dravanix.Core.Main.Utils;
using Dravanix.Core.Modding.Events;

namespace Dravanix.Core.Modding
{
    /// <summary>
    /// Lets mods subscribe to <see cref="DravanixEvent"/> types and raises them to every subscriber.
    /// </summary>
    public static class DravanixEventDispatcher
    {
        private static readonly Dictionary<Type, Delegate> Subscribers = [];

        public static void SubscribeEvent<T>(Action<T> callback) where T : DravanixEvent
        {
            lock (Subscribers)
            {
                // Combining with null yields the callback alone. Subscribing the same callback
                // twice makes it run twice.
                Subscribers[typeof(T)] = Delegate.Combine(Subscribers.GetValueOrDefault(typeof(T)), callback);
            }
        }

        /// <summary>
        /// A throwing handler is logged and the remaining handlers still run.
        /// </summary>
        public static void DispatchEvent<T>(T e) where T : DravanixEvent
        {
            Delegate handlers;
            lock (Subscribers)
            {
                handlers = Subscribers.GetValueOrDefault(typeof(T));
            }

            if (handlers == null)
            {
                return;
            }

            foreach (Action<T> handler in handlers.GetInvocationList())
            {
                try
                {
                    handler(e);
                }
                catch (Exception ex)
                {
                    DravanixGlobals.LogWarning($"[Dravanix Events] {typeof(T).Name} handler failed: {ex.Message}", nameof(DispatchEvent));
                }
            }
        }
    }
}
