// Stand-in for Microsoft.Xaml.Behaviors.Wpf (not served by the package registry).
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Windows;

namespace Microsoft.Xaml.Behaviors
{
    /// <summary>The behaviours of elements: <c>Interaction.Behaviors</c> in XAML.</summary>
    public static class Interaction
    {
        private static readonly DependencyProperty BehaviorCollectionProperty =
            DependencyProperty.RegisterAttached("BehaviorCollection", typeof(BehaviorCollection), typeof(Interaction), new FrameworkPropertyMetadata(null));

        /// <summary>Gets the behaviours of <paramref name="obj"/>, each attached to it.</summary>
        public static BehaviorCollection GetBehaviors(DependencyObject obj)
        {
            var behaviors = (BehaviorCollection)obj.GetValue(BehaviorCollectionProperty);
            if (behaviors is null)
            {
                behaviors = new BehaviorCollection(obj);
                obj.SetValue(BehaviorCollectionProperty, behaviors);
            }
            return behaviors;
        }
    }

    /// <summary>The behaviours of one element: each one added is attached to it, each one removed detached.</summary>
    public sealed class BehaviorCollection : FreezableCollection<Behavior>
    {
        private readonly DependencyObject _owner;
        private readonly List<Behavior> _attached = new List<Behavior>();

        internal BehaviorCollection(DependencyObject owner)
        {
            _owner = owner;
            ((INotifyCollectionChanged)this).CollectionChanged += HandleCollectionChanged;
        }

        protected override Freezable CreateInstanceCore() => new BehaviorCollection(_owner);

        private void HandleCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            foreach (var behavior in _attached.Where(b => !Contains(b)).ToList())
            {
                behavior.Detach();
                _attached.Remove(behavior);
            }
            foreach (var behavior in this.Where(b => !_attached.Contains(b)).ToList())
            {
                behavior.Attach(_owner);
                _attached.Add(behavior);
            }
        }
    }
}
