// Stand-in for the Windows Runtime (Windows.ApplicationModel.Core, Windows.UI.Core, Windows.UI.Xaml,
// Windows.UI.Popups, Windows.System): there is no window, so the dispatcher runs work on the thread pool,
// the timer is a System.Threading.Timer, and a dialog is written to standard output and answered with its
// first button, as a user pressing Enter.
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Windows.Foundation;

namespace Windows.UI.Core
{
    public enum CoreDispatcherPriority
    {
        Normal = 0
    }

    public delegate void DispatchedHandler();

    public sealed class CoreDispatcher
    {
        private readonly object gate = new object();

        /// <summary>Runs the handlers one at a time, in the order they were queued.</summary>
        public IAsyncAction RunAsync(CoreDispatcherPriority priority, DispatchedHandler agileCallback)
        {
            // The priority argument is ignored, and handlers run on pool threads rather than on a
            // UI thread. The Windows Runtime enum also has Idle, Low and High.
            return new AsyncAction(Task.Run(() =>
            {
                lock (gate)
                {
                    agileCallback();
                }
            }));
        }
    }

    public sealed class CoreWindow
    {
        public CoreDispatcher Dispatcher { get; } = new CoreDispatcher();
    }
}

namespace Windows.ApplicationModel.Core
{
    using Windows.UI.Core;

    public sealed class CoreApplicationView
    {
        public CoreWindow CoreWindow { get; } = new CoreWindow();
    }

    public static class CoreApplication
    {
        public static CoreApplicationView MainView { get; } = new CoreApplicationView();
    }
}

namespace Windows.UI.Xaml
{
    public sealed class Window
    {
        public static Window Current { get; } = new Window();

        /// <summary>
        /// Settable and true by default here, whereas in the Windows Runtime Visible is read-only
        /// and reflects the window's real state.
        /// </summary>
        public bool Visible { get; set; } = true;
    }

    public class DispatcherTimer
    {
        private Timer timer;

        public TimeSpan Interval { get; set; }

        public event EventHandler<object> Tick;

        public void Start()
        {
            lock (this)
            {
                timer?.Dispose();
                // Tick is raised on a thread-pool thread, whereas the Windows Runtime raises it on
                // the UI thread that owns the timer.
                timer = new Timer(_ => Tick?.Invoke(this, null), null, Interval, Interval);
            }
        }

        public void Stop()
        {
            lock (this)
            {
                timer?.Dispose();
                timer = null;
            }
        }
    }
}

namespace Windows.UI.Popups
{
    public delegate void UICommandInvokedHandler(IUICommand command);

    public interface IUICommand
    {
        string Label { get; set; }
        UICommandInvokedHandler Invoked { get; set; }
        object Id { get; set; }
    }

    public sealed class UICommand : IUICommand
    {
        public UICommand(string label, UICommandInvokedHandler action)
        {
            Label = label;
            Invoked = action;
        }

        public UICommand(string label, UICommandInvokedHandler action, object commandId) : this(label, action)
        {
            Id = commandId;
        }

        public string Label { get; set; }
        public UICommandInvokedHandler Invoked { get; set; }
        public object Id { get; set; }
    }

    public sealed class MessageDialog
    {
        public MessageDialog(string content) : this(content, "")
        {
        }

        public MessageDialog(string content, string title)
        {
            Content = content;
            Title = title;
        }

        public string Content { get; set; }
        public string Title { get; set; }
        public IList<IUICommand> Commands { get; } = new List<IUICommand>();
        /// <summary>
        /// Never read here, because the dialog always answers with its first button, whereas the
        /// Windows Runtime uses it when the user presses Escape.
        /// </summary>
        public uint CancelCommandIndex { get; set; }

        /// <summary>Writes the dialog and invokes its first button; with no buttons it offers Close.</summary>
        public IAsyncOperation<IUICommand> ShowAsync()
        {
            IUICommand chosen = Commands.Count > 0 ? Commands[0] : new UICommand("Close", null);
            var buttons = new List<string>();
            foreach (IUICommand command in Commands) buttons.Add("[" + command.Label + "]");
            if (buttons.Count == 0) buttons.Add("[Close]");
            Console.WriteLine("Dialog: " + Title + " | " + Content + " | " + string.Join(" ", buttons) + " -> " + chosen.Label);
            chosen.Invoked?.Invoke(chosen);
            return new AsyncOperation<IUICommand>(Task.FromResult(chosen));
        }
    }
}

namespace Windows.System
{
    public static class Launcher
    {
        /// <summary>Writes the uri that would be opened.</summary>
        public static IAsyncOperation<bool> LaunchUriAsync(Uri uri)
        {
            // Nothing is opened and the result is always true, whereas the Windows Runtime reports
            // false when the uri could not be launched.
            Console.WriteLine("Launch: " + uri.AbsoluteUri);
            return new AsyncOperation<bool>(Task.FromResult(true));
        }
    }
}

namespace Windows.System.UserProfile
{
    public static class GlobalizationPreferences
    {
        /// <summary>The user's language from the process culture; "en-US" where none is set.</summary>
        public static IReadOnlyList<string> Languages
        {
            get
            {
                string name = global::System.Globalization.CultureInfo.CurrentUICulture.Name;
                // Only one language is listed here, whereas the Windows Runtime lists all of the
                // user's preferred languages in order.
                return new[] { string.IsNullOrEmpty(name) ? "en-US" : name };
            }
        }
    }
}
