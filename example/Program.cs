/*
 * Walks through both libraries on the console. It resolves a report whose constructor argument and
 * [Dependency] property share one singleton clock, and checks that the container resolves itself.
 * It then shows a payload held until the first subscriber and ordered delivery to two subscribers.
 * Last, it queues a worker thread's message onto the UI thread's dispatcher and pumps it.
 */
using System;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using KeyStone.EventHub;
using KeyStone.Ioc;
using KeyStone.Ioc.Attributes;

namespace Example
{
    public interface IClock
    {
        DateTime Now { get; }
    }

    public class Clock : IClock
    {
        public DateTime Now { get { return DateTime.Now; } }
    }

    public class Report
    {
        public Report(IClock clock) { Clock = clock; }

        public IClock Clock { get; private set; }

        [Dependency]
        public IClock InjectedClock { get; set; }
    }

    public class Message : Payload
    {
        public string Text { get; set; }
    }

    public static class Program
    {
        public static void Main()
        {
            IIocContainer container = new IocContainer();
            container.Register<IClock, Clock>(Lifetime.Singleton);
            container.Register<Report>();

            var report = container.Resolve<Report>();
            Console.WriteLine("Report built with clock {0}; same clock injected in its property: {1}",
                report.Clock.GetType().Name, ReferenceEquals(report.Clock, report.InjectedClock));
            Console.WriteLine("The container resolves itself: {0}", ReferenceEquals(container, container.Resolve<IIocContainer>()));

            // No subscriber exists yet, so the hub holds this payload and hands it only to the
            // first subscriber when it subscribes; the second subscriber never sees it.
            EventHub.Publish(new Message { Text = "published before anyone subscribed" }, runOnUiThread: false);
            EventHub.Subscribe<Message>(m => Console.WriteLine("First subscriber got: {0}", m.Text), runOnUiThread: false);
            EventHub.Subscribe<Message>(m => Console.WriteLine("Second subscriber got: {0}", m.Text), runOnUiThread: false);
            EventHub.Publish(new Message { Text = "published to both" }, runOnUiThread: false);
            EventHub.UnsubscribeAll();

            // Built on the main thread, the application becomes Application.Current and uses this
            // thread's dispatcher, so UI-thread deliveries are queued here.
            new Application();
            Console.WriteLine("UI thread is {0}", Thread.CurrentThread.ManagedThreadId);
            EventHub.Subscribe<Message>(m => Console.WriteLine("UI subscriber got '{0}' on thread {1}", m.Text, Thread.CurrentThread.ManagedThreadId));

            var worker = new Thread(() => EventHub.Publish(new Message { Text = "published from thread " + Thread.CurrentThread.ManagedThreadId }));
            worker.Start();
            worker.Join();

            // The worker's publish only queued the callback. Pushing a frame runs this thread's
            // dispatcher until the Background-priority item ends the frame, and the UI
            // subscriber's line prints during that pump.
            var frame = new DispatcherFrame();
            Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.Background, (Action)(() => frame.Continue = false));
            Dispatcher.PushFrame(frame);
        }
    }
}
