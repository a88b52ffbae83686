// Stand-in for WPF's System.Windows.Application (PresentationFramework), used by the example
// host: it plays the Front host's own WPF application, so that the plug-in takes its "the host
// already has an Application" path. Only the members the plug-in's start and stop use; no window
// is ever shown here.
using System.Windows.Threading;

namespace System.Windows
{
    public enum ShutdownMode
    {
        OnLastWindowClose,
        OnMainWindowClose,
        OnExplicitShutdown
    }

    public class StartupEventArgs : EventArgs
    {
    }

    public delegate void StartupEventHandler(object sender, StartupEventArgs e);

    public class Application : DispatcherObject
    {
        public Application()
        {
            Current = this;
        }

        public static Application Current { get; private set; }

        public ShutdownMode ShutdownMode { get; set; }

        public event StartupEventHandler Startup;

        /// <summary>Raises Startup, then runs the dispatcher of this thread until it is shut down.</summary>
        public int Run()
        {
            Startup?.Invoke(this, new StartupEventArgs());
            Dispatcher.Run();
            return 0;
        }
    }
}
