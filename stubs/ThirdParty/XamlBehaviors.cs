// Stand-in for Microsoft.Xaml.Behaviors (Microsoft.Xaml.Behaviors.Wpf): behaviours and the Interaction.Behaviors
// attached property that attaches them to an element from XAML.
using System.Collections.Specialized;
using System.Windows;

[assembly: System.Windows.Markup.XmlnsDefinition("http://schemas.microsoft.com/xaml/behaviors", "Microsoft.Xaml.Behaviors")]

namespace Microsoft.Xaml.Behaviors
{
    /// <summary>A behaviour attached to one element. A Freezable, so that bindings on its properties see the element's data context.</summary>
    public abstract class Behavior : Freezable
    {
        /// <summary>The element the behaviour is attached to, or null.</summary>
        protected DependencyObject AssociatedObject { get; private set; }

        /// <summary>Attaches the behaviour to <paramref name="associatedObject"/>.</summary>
        public void Attach(DependencyObject associatedObject)
        {
            AssociatedObject = associatedObject;
            OnAttached();
        }

        /// <summary>Detaches the behaviour from its element.</summary>
        public void Detach()
        {
            OnDetaching();
            AssociatedObject = null;
        }

        /// <summary>Called after the behaviour is attached.</summary>
        protected virtual void OnAttached()
        {
        }

        /// <summary>Called before the behaviour is detached.</summary>
        protected virtual void OnDetaching()
        {
        }

        /// <inheritdoc/>
        protected override Freezable CreateInstanceCore() => (Freezable)Activator.CreateInstance(GetType());
    }

    /// <summary>A behaviour for elements of type <typeparamref name="T"/>.</summary>
    public abstract class Behavior<T> : Behavior where T : DependencyObject
    {
        /// <summary>The element the behaviour is attached to, or null.</summary>
        protected new T AssociatedObject => (T)base.AssociatedObject;
    }

    /// <summary>The behaviours of one element: added ones are attached to it, removed ones detached.</summary>
    public sealed class BehaviorCollection : FreezableCollection<Behavior>
    {
        private readonly DependencyObject _owner;
        private List<Behavior> _attached = new List<Behavior>();

        internal BehaviorCollection(DependencyObject owner)
        {
            _owner = owner;
            ((INotifyCollectionChanged)this).CollectionChanged += OnCollectionChanged;
        }

        private void OnCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            foreach (Behavior behavior in _attached.Except(this).ToList())
            {
                behavior.Detach();
            }
            foreach (Behavior behavior in this.Except(_attached).ToList())
            {
                behavior.Attach(_owner);
            }
            _attached = this.ToList();
        }

        /// <inheritdoc/>
        protected override Freezable CreateInstanceCore() => new BehaviorCollection(null);
    }

    /// <summary>Holds the Interaction.Behaviors attached property.</summary>
    public static class Interaction
    {
        // Registered under another name, so that XAML goes through GetBehaviors and adds to the collection.
        private static readonly DependencyProperty _behaviorsProperty =
            DependencyProperty.RegisterAttached("ShadowBehaviors", typeof(BehaviorCollection), typeof(Interaction));

        /// <summary>The behaviours of <paramref name="obj"/>, created on first use.</summary>
        public static BehaviorCollection GetBehaviors(DependencyObject obj)
        {
            if (obj.GetValue(_behaviorsProperty) is not BehaviorCollection behaviors)
            {
                behaviors = new BehaviorCollection(obj);
                obj.SetValue(_behaviorsProperty, behaviors);
            }
            return behaviors;
        }
    }
}
