// Stand-in for Microsoft.Xaml.Behaviors.Wpf (not served by the package registry).
using System;
using System.Windows;
using System.Windows.Media.Animation;

namespace Microsoft.Xaml.Behaviors
{
    /// <summary>
    /// Behaviour attached to one element, its <see cref="AssociatedObject"/>. It is a freezable, so
    /// bindings on its properties reach the element's data context once it sits in
    /// <see cref="Interaction"/>'s collection of the element.
    /// </summary>
    public abstract class Behavior : Animatable
    {
        private readonly Type _associatedType;
        private DependencyObject _associatedObject;

        internal Behavior(Type associatedType)
        {
            _associatedType = associatedType;
        }

        /// <summary>Gets the element the behaviour is attached to; null while detached.</summary>
        protected DependencyObject AssociatedObject
        {
            get
            {
                ReadPreamble();
                return _associatedObject;
            }
        }

        /// <summary>Attaches the behaviour to <paramref name="dependencyObject"/>.</summary>
        /// <exception cref="InvalidOperationException">
        /// The behaviour is attached to another element, or the element is not of the type the
        /// behaviour is for.
        /// </exception>
        public void Attach(DependencyObject dependencyObject)
        {
            if (ReferenceEquals(dependencyObject, AssociatedObject))
                return;
            if (AssociatedObject is not null)
                throw new InvalidOperationException("The behavior is already attached to another element.");
            if (dependencyObject is not null && !_associatedType.IsInstanceOfType(dependencyObject))
                throw new InvalidOperationException($"{GetType().Name} can only be attached to a {_associatedType.Name}.");

            WritePreamble();
            _associatedObject = dependencyObject;
            WritePostscript();
            OnAttached();
        }

        /// <summary>Detaches the behaviour from its element.</summary>
        public void Detach()
        {
            OnDetaching();
            WritePreamble();
            _associatedObject = null;
            WritePostscript();
        }

        /// <summary>Called once the behaviour is attached; <see cref="AssociatedObject"/> is set.</summary>
        protected virtual void OnAttached()
        {
        }

        /// <summary>Called before the behaviour is detached; <see cref="AssociatedObject"/> is still set.</summary>
        protected virtual void OnDetaching()
        {
        }

        protected override Freezable CreateInstanceCore() => (Freezable)Activator.CreateInstance(GetType());
    }

    /// <summary>Behaviour for elements of type <typeparamref name="T"/>.</summary>
    public abstract class Behavior<T> : Behavior
        where T : DependencyObject
    {
        protected Behavior() : base(typeof(T))
        {
        }

        /// <summary>Gets the element the behaviour is attached to; null while detached.</summary>
        protected new T AssociatedObject => (T)base.AssociatedObject;
    }
}
