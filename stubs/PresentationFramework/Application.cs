// Stand-in for WPF's System.Windows.Application, which Mono does not ship. It holds only what
// KeyStone.EventHub calls: Application.Current and the Dispatcher it inherits from Mono's
// DispatcherObject. It is no WPF application: it starts no message loop of its own.
using System.Windows.Threading;

namespace System.Windows
{
    public class Application : DispatcherObject
    {
        /// <summary>
        /// Creates the application on the calling thread, which becomes its UI thread.
        /// </summary>
        public Application() : this(Dispatcher.CurrentDispatcher)
        {
        }

        // Mono's DispatcherObject takes the dispatcher that its thread already has, so reading
        // Dispatcher.CurrentDispatcher before the base constructor runs makes one.
        private Application(Dispatcher threadDispatcher)
        {
            Current = this;
        }

        /// <summary>
        /// The application created last, or null when none was created.
        /// </summary>
        public static Application Current { get; private set; }
    }
}
