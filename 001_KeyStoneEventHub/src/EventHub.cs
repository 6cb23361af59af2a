using KeyStone.EventHub.Collections.Concurrent;
using KeyStone.EventHub.Utility;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Threading;

namespace KeyStone.EventHub
{
    internal sealed class EventBase<TPayload> where TPayload : Payload
    {
        public EventBase()
        {
            LastPublishedData = new List<PublishedData>();
            UniqueEventId = Guid.NewGuid();
            Subscribers = new System.Collections.ObjectModel.ObservableCollection<Action<TPayload>>();
            EventName = GetType().Name;
        }

        public Guid UniqueEventId { get; private set; }

        public string EventName { get; set; }

        public System.Collections.ObjectModel.ObservableCollection<System.Action<TPayload>> Subscribers { get; set; }

        /// <summary>
        /// Holder for the last published messages that have not been captured by a subscriber
        /// </summary>
        public List<PublishedData> LastPublishedData { get; set; }

        public void Execute(bool runOnUiThread = true, Action<TPayload> onlySubscriber = null)
        {
            // Iterates over snapshots of the subscriber and payload lists, so a callback that
            // subscribes or publishes again does not change the collections being enumerated. Each
            // subscriber, or only the given one, receives every held payload, in the order the
            // payloads were stored.
            (onlySubscriber != null ? new List<Action<TPayload>> { onlySubscriber } : this.Subscribers.ToList()).ForEach((subscriber) =>
                {
                    LastPublishedData.ToList().ForEach(
                        (payload) =>
                        {
                            ExecuteDelegate(() =>
                                                {
                                                    subscriber((TPayload)payload.Data);
                                                }, runOnUiThread);

                            // The payload is marked fulfilled once its delivery has been queued or
                            // run, not once the callback has finished. With UI-thread delivery,
                            // the callback can still be pending when the caller removes fulfilled
                            // payloads.
                            payload.Fulfilled = true;
                        });
                });
        }

        private void ExecuteDelegate(Action process, bool runOnUiThread = true)
        {
            if (runOnUiThread)
            {
                // Application.Current must be non-null for this line to work. Outside a WPF
                // application it is null, so this call throws a NullReferenceException.
                Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, process);
            }
            else
            {
                process();
            }
        }
    }

    public sealed class EventHub
    {
        /// <summary>
        /// The one and only dictionary containing all of the published information
        /// </summary>
        private static ObservableConcurrentDictionary<string, object> eventDictionary = new ObservableConcurrentDictionary<string, object>();

        /// <summary>
        /// Guards the dictionary; unlike the dictionary field, it is never replaced
        /// </summary>
        private static readonly object syncRoot = new object();

        /// <summary>
        /// Enables or disable the trace log
        /// </summary>
        public static bool TraceEnabled { get; set; }

        public static void Unsubscribe<TPayload>() where TPayload : Payload
        {
            // The key is the full type name, so payload types that share a simple name, such as
            // two instantiations of one generic type, have separate entries.
            var identifier = typeof(TPayload).FullName;

            lock (syncRoot)
            {
                if (eventDictionary.ContainsKey(identifier))
                {
                    Log("Unsubscribe {0}", identifier);
                    // This removes the whole event, including all subscribers and any payloads
                    // still held, not just a single subscriber.
                    eventDictionary.Remove(identifier);
                }
            }
        }

        public static void UnsubscribeAll()
        {
            Log("Unsubscribe all publishers and subscribers");
            lock (syncRoot)
            {
                eventDictionary.Clear();
                eventDictionary = new ObservableConcurrentDictionary<string, object>();
            }
        }

        /// <summary>
        /// Publish the payload to the given event.
        /// </summary>
        public static void Publish<TPayloadData>(TPayloadData payload, bool runOnUiThread = true, bool isDisposable = true)
            where TPayloadData : Payload
        {
            lock (syncRoot)
            {
                var eventName = typeof(TPayloadData).FullName;

                if (eventDictionary.ContainsKey(eventName))
                {
                    // The hub's lock covers both the store and the delivery. Non-UI
                    // callbacks therefore run while the lock is held.
                    GetEventAndPublish(payload, runOnUiThread, eventName, isDisposable);
                }
                else
                {
                    CreateEventAndAddPayload(payload, eventName, isDisposable);
                }
            }
        }

        /// <summary>
        /// Subscribe for a given event based on the generic parameter
        /// </summary>
        public static void Subscribe<TPayloadData>(Action<TPayloadData> callback, bool runOnUiThread = true)
            where TPayloadData : Payload
        {
            callback.ThrowArgumentNullExceptionIfNull("callback", "");
            lock (syncRoot)
            {
                //data for the event are based on the type parameter
                var eventName = typeof(TPayloadData).FullName;

                EventBase<TPayloadData> eventBase;

                if (eventDictionary.ContainsKey(eventName))
                {
                    eventBase = AddSubscriberToEvent(callback, eventName);
                }
                else
                {
                    eventBase = CreateEventAndAddSubscriber(callback, eventName);
                }

                // Subscribing to an event that already holds payloads hands those payloads to the
                // new subscriber alone; earlier subscribers have already received them.
                if (eventBase != null && eventBase.LastPublishedData.Any())
                {
                    PerformPublish(eventBase, eventBase.LastPublishedData, runOnUiThread, callback);
                    // Only disposable payloads are dropped after delivery. A non-disposable payload
                    // stays in the list and is replayed on every later publish and subscribe, until
                    // a newer non-disposable payload replaces it.
                    eventBase.LastPublishedData.RemoveAll(p => p.Fulfilled && p.Disposable);
                }
            }
        }

        private static void CreateEventAndAddPayload<TPayloadData>(TPayloadData payload, string eventName, bool isDisposable = true)
            where TPayloadData : Payload
        {
            var newPublisher = new EventBase<TPayloadData> { EventName = eventName };
            Log("Publish:Event '{0}' not found, creating with id '{1}'", eventName, newPublisher.UniqueEventId);

            newPublisher.LastPublishedData = new List<PublishedData>();

            // Both branches store a single payload. The only difference is the Disposable flag,
            // which decides whether the payload survives delivery.
            if (!isDisposable)
            {
                //since this payload is not disposable it means that the payload is broader that one pub instance, it a singleton type multiple instance
                newPublisher.LastPublishedData.Clear();
                newPublisher.LastPublishedData.Add(new PublishedData { Data = payload, Disposable = false });
            }
            else
            {
                //store the payload till the event is published
                newPublisher.LastPublishedData.Add(new PublishedData { Data = payload, Disposable = true });
            }

            // This lock is re-entrant, because the caller already holds the same monitor.
            lock (syncRoot)
            {
                eventDictionary.Add(eventName, newPublisher);
            }
        }

        private static void GetEventAndPublish<TPayloadData>(TPayloadData payload, bool runOnUiThread, string eventName, bool isDisposable = true)
           where TPayloadData : Payload
        {
            //event already created
            var eventBase = eventDictionary[eventName] as EventBase<TPayloadData>;

            // A null result here means the key belongs to a different payload type with the same
            // full name, from another assembly. In that case the payload is dropped without being
            // stored.
            if (eventBase != null)
            {
                Log("Publish:Event '{0}' found with id '{1}'", eventName, eventBase.UniqueEventId);

                // a non-disposable payload replaces the non-disposable one held before it
                if (!isDisposable)
                {
                    eventBase.LastPublishedData.RemoveAll(p => !p.Disposable);
                }

                // store the payload
                eventBase.LastPublishedData.Add(new PublishedData { Data = payload, Disposable = isDisposable });

                //publish 
                PerformPublish(eventBase, eventBase.LastPublishedData, runOnUiThread);

                //remove data that are fulfilled
                eventBase.LastPublishedData.RemoveAll(p => p.Fulfilled && p.Disposable);
            }
        }

        private static EventBase<TPayloadData> CreateEventAndAddSubscriber<TPayloadData>(Action<TPayloadData> callback, string eventName) where TPayloadData : Payload
        {
            var newPublisher = new EventBase<TPayloadData>
            {
                EventName = eventName
            };

            newPublisher.Subscribers.Add(callback);
            // Dictionary.Add throws if the key already exists. The caller prevents this by
            // checking ContainsKey while holding the lock.
            eventDictionary.Add(eventName, newPublisher);

            Log("Created Publisher for event:'{0}', Waiting for subscribers with id '{1}'", eventName, newPublisher.UniqueEventId);

            return newPublisher;
        }

        private static EventBase<TPayloadData> AddSubscriberToEvent<TPayloadData>(Action<TPayloadData> callback, string eventName)
            where TPayloadData : Payload
        {
            var eventBase = eventDictionary[eventName] as EventBase<TPayloadData>;

            if (eventBase != null)
            {
                eventBase.Subscribers.Add(callback);
                Log("Subscriber added for event:'{0}' with id '{1}'", eventName, eventBase.UniqueEventId);
            }
            return eventBase;
        }

        private static void PerformPublish<TPayloadData>(EventBase<TPayloadData> publisher, List<PublishedData> payload, bool runOnUiThread = true, Action<TPayloadData> onlySubscriber = null) where TPayloadData : Payload
        {
            publisher.ThrowArgumentNullExceptionIfNull("publisher");

            if (payload == null)
            {
                return;
            }

            // The list is passed as a format argument, so the log shows the list's type name
            // rather than its contents.
            Log("Publish for event:'{0}' with event id: [{1}] with payload [{2}]", publisher.EventName, publisher.UniqueEventId, payload);

            publisher.Execute(runOnUiThread, onlySubscriber);
        }

        private static void Log(string message, params object[] args)
        {
            // The message is formatted even when tracing is disabled. Any brace in the message
            // text that is not a placeholder makes string.Format throw.
            System.Diagnostics.Trace.WriteLineIf(TraceEnabled, string.Format(message, args));
        }

        private static void ExecuteDelegate(Action process, bool runOnUiThread = true)
        {
            if (runOnUiThread)
            {
                Log("Executing On the Ui Thread with thread id: {0}", Application.Current.Dispatcher.Thread.ManagedThreadId);
                Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, process);
            }
            else
            {
                Log("Executing On the None Ui Thread with thread id: {0}", Thread.CurrentThread.ManagedThreadId);
                process();
            }
        }
    }

    public abstract class Payload
    {
        /// <summary>
        /// The handle is optional. When it is null, Set, Reset and Wait all return immediately, and
        /// Wait does not block.
        /// </summary>
        public EventWaitHandle Sync { get; set; }

        public void Set()
        {
            if (Sync == null) return;
            Sync.Set();
        }

        public void Reset()
        {
            if (Sync == null) return;
            Sync.Reset();
        }

        public void Wait()
        {
            if (Sync == null) return;
            Sync.WaitOne();
        }

        public void Wait(TimeSpan time)
        {
            if (Sync == null) return;

            // A negative span waits zero milliseconds. A very large span is capped at int.MaxValue
            // milliseconds, which is about 24.8 days, so the cast cannot overflow. For example,
            // TimeSpan.FromSeconds(2) waits 2000 ms.
            Sync.WaitOne(time < TimeSpan.Zero ? 0 : (int)Math.Min(time.TotalMilliseconds, int.MaxValue));
        }
    }

    internal class PublishedData
    {
        public PublishedData()
        {
            // Payloads default to being disposable, which means they are dropped after their first
            // delivery.
            Disposable = true;
        }

        public object Data { get; set; }

        public bool Fulfilled { get; set; }

        public bool Disposable { get; set; }
    }
}
