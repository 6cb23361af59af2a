/*
 * Tests the static event hub: payloads held until a first subscriber, ordered synchronous
 * delivery, separate events per type, kept payloads, unsubscribing, the lock held during
 * callbacks, dispatcher delivery, payload waits, tracing and argument checks. The hub is static,
 * so the constructor clears it, and xUnit runs the constructor before each test. Callbacks get
 * runOnUiThread false unless the test is about the UI thread, so they run on the publishing
 * thread.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using KeyStone.EventHub;
using Xunit;

namespace Tests
{
    public class Note : Payload
    {
        public string Text { get; set; }
    }

    public class Order : Payload
    {
        public int Number { get; set; }
    }

    public class Box<T> : Payload
    {
        public T Value { get; set; }
    }

    // Every test first removes what earlier tests left in the static hub.
    public class EventHubTests
    {
        public EventHubTests()
        {
            EventHub.UnsubscribeAll();
        }

        [Fact]
        public void HeldPayloadGoesToTheFirstSubscriberThenIsDropped()
        {
            var first = new List<string>();
            var second = new List<string>();

            // With no subscriber, the note is held. The first Subscribe receives it at once and
            // consumes it, so the second list stays empty.
            EventHub.Publish(new Note { Text = "held" }, runOnUiThread: false);
            EventHub.Subscribe<Note>(n => first.Add(n.Text), runOnUiThread: false);
            EventHub.Subscribe<Note>(n => second.Add(n.Text), runOnUiThread: false);

            Assert.Equal(new[] { "held" }, first);
            Assert.Empty(second);
        }

        [Fact]
        public void EverySubscriberGetsEveryLaterPayloadInOrderOnThePublishingThread()
        {
            var received = new List<string>();
            var threads = new List<int>();
            EventHub.Subscribe<Note>(n => { received.Add("a:" + n.Text); threads.Add(Thread.CurrentThread.ManagedThreadId); }, false);
            EventHub.Subscribe<Note>(n => received.Add("b:" + n.Text), false);

            EventHub.Publish(new Note { Text = "1" }, runOnUiThread: false);
            EventHub.Publish(new Note { Text = "2" }, runOnUiThread: false);

            // For each payload, subscribers run in the order they subscribed, so two publishes
            // interleave as a:1, b:1, a:2, b:2.
            Assert.Equal(new[] { "a:1", "b:1", "a:2", "b:2" }, received);
            // Every recorded thread id matches the test's own, so delivery with runOnUiThread
            // false runs synchronously inside Publish.
            Assert.All(threads, id => Assert.Equal(Thread.CurrentThread.ManagedThreadId, id));

            // Payload types that share a simple name are separate events.
            EventHub.Subscribe<Box<int>>(b => received.Add("int:" + b.Value), false);
            EventHub.Subscribe<Box<string>>(b => received.Add("string:" + b.Value), false);
            EventHub.Publish(new Box<string> { Value = "s" }, runOnUiThread: false);
            // The list already held four note entries, so index 4 being the string entry shows the
            // Box<int> subscriber was not called.
            Assert.Equal("string:s", received[4]);
        }

        [Fact]
        public void NonDisposablePayloadIsHandedAgainOnEachPublishAndSubscribe()
        {
            var first = new List<string>();
            var second = new List<string>();

            // With isDisposable false the hub keeps the payload. The second such publish replaces
            // the first, which is why "replaced" reaches no one.
            EventHub.Publish(new Note { Text = "replaced" }, runOnUiThread: false, isDisposable: false);
            EventHub.Publish(new Note { Text = "kept" }, runOnUiThread: false, isDisposable: false);
            EventHub.Subscribe<Note>(n => first.Add(n.Text), false);
            EventHub.Publish(new Note { Text = "once" }, runOnUiThread: false);
            EventHub.Subscribe<Note>(n => second.Add(n.Text), false);

            // Trace: subscribing hands first the kept note; publishing "once" hands the kept note
            // again, then "once"; the second Subscribe gives only the newcomer the kept note, and
            // "once", published without isDisposable false, is not held.
            Assert.Equal(new[] { "kept", "kept", "once" }, first);
            Assert.Equal(new[] { "kept" }, second);
        }

        [Fact]
        public void UnsubscribeRemovesOneTypesSubscribersAndHeldPayloads()
        {
            var notes = new List<string>();
            var orders = new List<int>();
            EventHub.Subscribe<Note>(n => notes.Add(n.Text), false);
            EventHub.Subscribe<Order>(o => orders.Add(o.Number), false);

            // Only Note's subscriber is removed. The order still arrives, while the note, now
            // without a subscriber, is held instead of delivered.
            EventHub.Unsubscribe<Note>();
            EventHub.Publish(new Note { Text = "lost" }, runOnUiThread: false);
            EventHub.Publish(new Order { Number = 7 }, runOnUiThread: false);
            Assert.Empty(notes);
            Assert.Equal(new[] { 7 }, orders);

            // The note published above is held for the new event; Unsubscribe drops it too.
            EventHub.Unsubscribe<Note>();
            EventHub.Subscribe<Note>(n => notes.Add(n.Text), false);
            Assert.Empty(notes);
        }

        [Fact]
        public void UnsubscribeAllRemovesEveryType()
        {
            var received = new List<object>();
            EventHub.Subscribe<Note>(n => received.Add(n), false);
            // No Order subscriber exists yet, so this order is held. UnsubscribeAll must drop it,
            // or the Subscribe<Order> below would receive it.
            EventHub.Publish(new Order { Number = 1 }, runOnUiThread: false);

            EventHub.UnsubscribeAll();
            EventHub.Publish(new Note { Text = "lost" }, runOnUiThread: false);
            EventHub.Subscribe<Order>(o => received.Add(o), false);

            Assert.Empty(received);

            // A subscriber that unsubscribes all still holds the hub's lock until it returns.
            var inside = new ManualResetEvent(false);
            var release = new ManualResetEvent(false);
            // The callback's UnsubscribeAll returns on the publishing thread while the lock is
            // held. The callback then parks on release, which keeps that lock.
            EventHub.Subscribe<Order>(o => { EventHub.UnsubscribeAll(); inside.Set(); release.WaitOne(); }, false);
            var holder = new Thread(() => EventHub.Publish(new Order(), runOnUiThread: false));
            holder.Start();
            inside.WaitOne();
            var other = new Thread(() => EventHub.Publish(new Note(), runOnUiThread: false));
            other.Start();
            // Join gives false after 300 ms if the other publish is still blocked on the holder's
            // lock. The assertion comes after both threads are released and joined, so a failure
            // leaves none blocked.
            var otherDone = other.Join(300);
            release.Set();
            holder.Join();
            other.Join();
            Assert.False(otherDone);
        }

        [Fact]
        public void UiThreadDeliveryNeedsAnApplicationAndRunsOnItsDispatcher()
        {
            // The check needs a process where no Application was created yet, because
            // Application.Current keeps the last one created.
            Assert.Null(Application.Current);
            EventHub.Subscribe<Order>(o => { }, runOnUiThread: true);
            // With a subscriber bound to the UI thread and no Application, Publish is expected to
            // throw NullReferenceException.
            Assert.Throws<NullReferenceException>(() => EventHub.Publish(new Order()));
            EventHub.UnsubscribeAll();

            new Application();
            int uiThread = Thread.CurrentThread.ManagedThreadId, deliveredOn = 0;
            EventHub.Subscribe<Note>(n => deliveredOn = Thread.CurrentThread.ManagedThreadId);

            var worker = new Thread(() => EventHub.Publish(new Note { Text = "to ui" }));
            worker.Start();
            worker.Join();
            // The value is still zero after the worker ends, because the callback was queued on
            // the dispatcher instead of running on the publishing thread.
            Assert.Equal(0, deliveredOn);

            var frame = new DispatcherFrame();
            Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.Background, (Action)(() => frame.Continue = false));
            // The queued delivery runs on this thread while the frame pumps, before the
            // Background-priority item ends the frame.
            Dispatcher.PushFrame(frame);
            Assert.Equal(uiThread, deliveredOn);
        }

        [Fact]
        public void PayloadSyncLetsThePublisherWaitForTheSubscriber()
        {
            var done = false;
            var note = new Note { Sync = new ManualResetEvent(false) };
            // The callback returns at once and a task signals the payload 50 ms later, so only
            // Wait stops the publisher from asserting too early.
            EventHub.Subscribe<Note>(n => Task.Run(() => { Thread.Sleep(50); done = true; n.Set(); }), false);

            EventHub.Publish(note, runOnUiThread: false);
            note.Wait();
            Assert.True(done);

            note.Reset();
            var watch = Stopwatch.StartNew();
            // After Reset the event is unsignaled, so this waits out the full timeout. The 90 ms
            // bound allows for timer slack.
            note.Wait(TimeSpan.FromMilliseconds(100));
            Assert.True(watch.ElapsedMilliseconds >= 90);
            note.Wait(TimeSpan.FromMilliseconds(-1));

            // A payload built without Sync still accepts Set, Reset and Wait. The test expects
            // each call to return without blocking or throwing.
            var unsynced = new Note();
            unsynced.Set();
            unsynced.Reset();
            unsynced.Wait();
            unsynced.Wait(TimeSpan.FromHours(1));
        }

        [Fact]
        public void TracingWritesOnlyWhenEnabled()
        {
            var writer = new StringWriter();
            var listener = new TextWriterTraceListener(writer);
            Trace.Listeners.Add(listener);
            try
            {
                EventHub.TraceEnabled = false;
                EventHub.Publish(new Note(), runOnUiThread: false);
                listener.Flush();
                Assert.Equal("", writer.ToString());

                EventHub.TraceEnabled = true;
                // The note published while tracing was off is still held, so this Subscribe
                // delivers it. That writes both a subscriber line and a publish line with the
                // namespace-qualified type name.
                EventHub.Subscribe<Note>(n => { }, false);
                listener.Flush();
                Assert.Contains("Subscriber added for event:'Tests.Note'", writer.ToString());
                Assert.Contains("Publish for event:'Tests.Note'", writer.ToString());
            }
            finally
            {
                // Tracing and the listener collection are process-wide, so both are restored even
                // when an assertion fails.
                EventHub.TraceEnabled = false;
                Trace.Listeners.Remove(listener);
            }
        }

        [Fact]
        public void SubscribeWithNullCallbackThrows()
        {
            Assert.Throws<ArgumentNullException>(() => EventHub.Subscribe<Note>(null));
        }
    }
}
