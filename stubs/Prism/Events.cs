// Stand-in for Prism.Core's event aggregator (Prism.Core is not served here): real publish and
// subscribe with strong references, written only with the members this project calls.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Prism.Events
{
    public enum ThreadOption
    {
        PublisherThread,
        UIThread,
        BackgroundThread
    }

    public interface IEventAggregator
    {
        TEventType GetEvent<TEventType>() where TEventType : EventBase, new();
    }

    public class EventAggregator : IEventAggregator
    {
        private readonly Dictionary<Type, EventBase> _events = new Dictionary<Type, EventBase>();

        public TEventType GetEvent<TEventType>() where TEventType : EventBase, new()
        {
            lock (_events)
            {
                if (!_events.TryGetValue(typeof(TEventType), out var existing))
                {
                    existing = new TEventType();
                    _events[typeof(TEventType)] = existing;
                }
                return (TEventType)existing;
            }
        }
    }

    public abstract class EventBase
    {
        private readonly List<KeyValuePair<Action<object>, ThreadOption>> _subscriptions = new List<KeyValuePair<Action<object>, ThreadOption>>();

        protected void InternalSubscribe(Action<object> action, ThreadOption threadOption)
        {
            lock (_subscriptions)
            {
                _subscriptions.Add(new KeyValuePair<Action<object>, ThreadOption>(action, threadOption));
            }
        }

        protected void InternalPublish(object payload)
        {
            KeyValuePair<Action<object>, ThreadOption>[] subscriptions;
            lock (_subscriptions)
            {
                subscriptions = _subscriptions.ToArray();
            }

            foreach (var subscription in subscriptions)
            {
                if (subscription.Value == ThreadOption.BackgroundThread)
                {
                    var action = subscription.Key;
                    Task.Run(() => action(payload));
                }
                else
                {
                    // UIThread subscriptions also run here, synchronously on the publishing
                    // thread, unlike Prism, which posts them to the UI SynchronizationContext.
                    subscription.Key(payload);
                }
            }
        }
    }

    public class PubSubEvent : EventBase
    {
        /// <summary>
        /// Returns nothing in this stub, unlike Prism, whose Subscribe returns a SubscriptionToken
        /// for a later Unsubscribe.
        /// </summary>
        public void Subscribe(Action action, ThreadOption threadOption = ThreadOption.PublisherThread)
        {
            InternalSubscribe(_ => action(), threadOption);
        }

        public void Publish()
        {
            InternalPublish(null);
        }
    }

    public class PubSubEvent<TPayload> : EventBase
    {
        public void Subscribe(Action<TPayload> action, ThreadOption threadOption = ThreadOption.PublisherThread)
        {
            InternalSubscribe(payload => action((TPayload)payload), threadOption);
        }

        public void Publish(TPayload payload)
        {
            InternalPublish(payload);
        }
    }
}
