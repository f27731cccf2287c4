// Stand-in for the ArcGIS Pro SDK (the host program), written from GISquirrel's callers: the application framework, without any display.
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using ArcGIS.Core.Events;
using ArcGIS.Desktop.Framework.Contracts;

namespace ArcGIS.Desktop.Framework
{
    /// <summary>Application colour themes.</summary>
    public enum ApplicationTheme
    {
        Default, Dark, HighContrast
    }

    /// <summary>A toast message.</summary>
    public class Notification
    {
        public string Title { get; set; }

        public string Message { get; set; }

        public string ImageUrl { get; set; }
    }

    /// <summary>Active application states (conditions).</summary>
    public sealed class State
    {
        private readonly HashSet<string> _active = new();

        internal State()
        {
        }

        public void Activate(string stateId) => _active.Add(stateId);

        public void Deactivate(string stateId) => _active.Remove(stateId);

        public bool Contains(string stateId) => _active.Contains(stateId);
    }

    /// <summary>Finds dock panes; the stand-in has none.</summary>
    public sealed class DockPaneManager
    {
        internal DockPaneManager()
        {
        }

        public DockPane Find(string id) => null;
    }

    /// <summary>The host application.</summary>
    public static class FrameworkApplication
    {
        /// <summary>
        /// Fixed at Default in this stub, whereas ArcGIS Pro reports the theme the user has chosen.
        /// </summary>
        public static ApplicationTheme ApplicationTheme => ApplicationTheme.Default;

        public static State State { get; } = new();

        public static DockPaneManager DockPaneManager { get; } = new();

        /// <summary>Always null: the stand-in loads no modules.</summary>
        public static Module FindModule(string id) => null;

        public static void ActivateTab(string id)
        {
        }

        /// <summary>
        /// Empty in this stub, so a registered filter's OnCommandToExecute is never consulted,
        /// unlike ArcGIS Pro, which asks registered filters before running a command.
        /// </summary>
        public static void RegisterCustomizationFilter(CustomizationFilter filter)
        {
        }

        public static void UnregisterCustomizationFilter(CustomizationFilter filter)
        {
        }

        /// <summary>
        /// Shows nothing in this stub, where ArcGIS Pro displays the notification as a toast.
        /// </summary>
        public static void AddNotification(Notification notification)
        {
        }
    }
}

namespace ArcGIS.Desktop.Framework.Contracts
{
    /// <summary>Base of objects that notify property changes.</summary>
    public abstract class PropertyChangedBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    /// <summary>Base of add-in plug-ins.</summary>
    public abstract class PlugIn : PropertyChangedBase
    {
        public bool Enabled { get; set; } = true;

        public string DisabledTooltip { get; set; }
    }

    /// <summary>A ribbon button.</summary>
    public abstract class Button : PlugIn
    {
        protected virtual void OnClick()
        {
        }

        protected virtual void OnUpdate()
        {
        }
    }

    /// <summary>An add-in module.</summary>
    public abstract class Module : PlugIn
    {
        protected virtual bool Initialize() => true;

        protected virtual void Uninitialize()
        {
        }

        protected virtual bool CanUnload() => true;
    }

    /// <summary>Base of command filters.</summary>
    public abstract class CustomizationFilter
    {
        /// <summary>Whether the command may run.</summary>
        protected virtual bool OnCommandToExecute(string ID) => true;
    }

    /// <summary>A dock pane.</summary>
    public abstract class DockPane : PlugIn
    {
        public bool IsVisible { get; set; }

        public void Activate(bool focus = false) => IsVisible = true;

        public void Hide() => IsVisible = false;
    }
}

namespace ArcGIS.Desktop.Framework.Controls
{
    /// <summary>Base of the add-in's windows.</summary>
    public class ProWindow : Window
    {
    }
}

namespace ArcGIS.Desktop.Framework.Dialogs
{
    /// <summary>Message boxes; the stand-in shows nothing and returns the default answer.</summary>
    public static class MessageBox
    {
        public static MessageBoxResult Show(string messageText, string caption = null, MessageBoxButton button = MessageBoxButton.OK,
            MessageBoxImage icon = MessageBoxImage.None, MessageBoxResult defaultResult = MessageBoxResult.None, Window owner = null)
            => defaultResult != MessageBoxResult.None ? defaultResult
                : button is MessageBoxButton.OK or MessageBoxButton.OKCancel ? MessageBoxResult.OK : MessageBoxResult.None;
    }
}

namespace ArcGIS.Desktop.Framework.Events
{
    /// <summary>Raised when the clipboard changes; the stand-in never raises it.</summary>
    public static class ClipboardChangedEvent
    {
        public static SubscriptionToken Subscribe(Action<EventArgs> action, bool keepSubscriberAlive = false) => new();
    }
}

namespace ArcGIS.Desktop.Framework.Threading.Tasks
{
    /// <summary>Runs work for the host's main thread (here: the thread pool).</summary>
    public static class QueuedTask
    {
        /// <summary>
        /// Unlike ArcGIS Pro, which queues each action on its single main CIM thread and runs them
        /// one after another, these overloads hand work to the thread pool. Two queued actions may
        /// therefore run at the same time here, and the progressor arguments of the last two
        /// overloads are ignored.
        /// </summary>
        public static Task Run(Action action) => Task.Run(action);

        public static Task<T> Run<T>(Func<T> function) => Task.Run(function);

        public static Task Run(Func<Task> function) => Task.Run(function);

        public static Task<T> Run<T>(Func<Task<T>> function) => Task.Run(function);

        public static Task Run(Func<Task> function, Progressor progressor) => Task.Run(function);

        public static Task<T> Run<T>(Func<Task<T>> function, Progressor progressor) => Task.Run(function);
    }

    /// <summary>Progress of a queued task.</summary>
    public class Progressor
    {
        internal Progressor()
        {
        }

        public uint Max { get; set; }

        public uint Value { get; set; }

        public string Message { get; set; }

        public string Status { get; set; }
    }

    /// <summary>Progress of a queued task that can be cancelled.</summary>
    public sealed class CancelableProgressor : Progressor
    {
        internal CancelableProgressor(CancellationToken cancellationToken)
        {
            CancellationToken = cancellationToken;
        }

        public CancellationToken CancellationToken { get; }
    }

    /// <summary>Source of a progressor.</summary>
    public class ProgressorSource
    {
        public ProgressorSource(string message = null, bool delayedShow = false) : this(new Progressor { Message = message })
        {
        }

        private protected ProgressorSource(Progressor progressor)
        {
            Progressor = progressor;
        }

        public Progressor Progressor { get; }

        public uint Max
        {
            get => Progressor.Max;
            set => Progressor.Max = value;
        }

        public uint Value
        {
            get => Progressor.Value;
            set => Progressor.Value = value;
        }

        public string Message
        {
            get => Progressor.Message;
            set => Progressor.Message = value;
        }

        public string Status
        {
            get => Progressor.Status;
            set => Progressor.Status = value;
        }
    }

    /// <summary>Source of a cancelable progressor.</summary>
    public sealed class CancelableProgressorSource : ProgressorSource
    {
        public CancelableProgressorSource(string message, string cancelMessage) : this(new CancellationTokenSource())
        {
            Message = message;
        }

        private CancelableProgressorSource(CancellationTokenSource cts) : base(new CancelableProgressor(cts.Token))
        {
            CancellationTokenSource = cts;
        }

        public CancellationTokenSource CancellationTokenSource { get; }

        public new CancelableProgressor Progressor => (CancelableProgressor)base.Progressor;
    }

    /// <summary>A progress dialog; the stand-in only records whether it is shown.</summary>
    public sealed class ProgressDialog : IDisposable
    {
        public ProgressDialog(string message)
        {
            Message = message;
        }

        public string Message { get; }

        public bool IsShown { get; private set; }

        public void Show() => IsShown = true;

        public void Hide() => IsShown = false;

        public void Dispose() => IsShown = false;
    }
}
