/*
 * Stand-in for the System.Windows.Interactivity library (Blend behaviors), which is not served.
 * It holds only what Sycorax uses: Behavior<T> (FadeBehavior derives from it) and the attached
 * collection Interaction.Behaviors that attaches behaviors to an element from XAML:
 *     <i:Interaction.Behaviors><b:FadeBehavior Duration="300"/></i:Interaction.Behaviors>
 */
using System;
using System.Collections.Specialized;
using System.Windows.Media.Animation;

namespace System.Windows.Interactivity
{
    /// <summary>
    /// A behavior: a freezable object that, once attached to a DependencyObject, adds something
    /// to it (see OnAttached).
    /// </summary>
    public abstract class Behavior : Animatable
    {
        private readonly Type associatedType;
        private DependencyObject associatedObject;

        internal Behavior(Type associatedType)
        {
            this.associatedType = associatedType;
        }

        /// <summary>
        /// The object this behavior is attached to, or null.
        /// </summary>
        protected DependencyObject AssociatedObject
        {
            get
            {
                ReadPreamble();
                return associatedObject;
            }
        }

        /// <summary>
        /// Attaches this behavior to an object; a behavior serves one object at a time.
        /// </summary>
        public void Attach(DependencyObject dependencyObject)
        {
            if (dependencyObject == associatedObject)
            {
                return;
            }
            if (associatedObject != null)
            {
                throw new InvalidOperationException("The behavior is already attached to another object.");
            }
            if (dependencyObject != null && !associatedType.IsAssignableFrom(dependencyObject.GetType()))
            {
                throw new InvalidOperationException(String.Format("{0} can only be attached to a {1}.", GetType().Name, associatedType.Name));
            }

            WritePreamble();
            associatedObject = dependencyObject;
            WritePostscript();

            OnAttached();
        }

        /// <summary>
        /// Detaches this behavior from its object.
        /// </summary>
        public void Detach()
        {
            OnDetaching();

            WritePreamble();
            associatedObject = null;
            WritePostscript();
        }

        protected virtual void OnAttached()
        {
        }

        protected virtual void OnDetaching()
        {
        }

        protected override Freezable CreateInstanceCore()
        {
            return (Freezable)Activator.CreateInstance(GetType());
        }
    }

    /// <summary>
    /// A behavior for objects of type T.
    /// </summary>
    public abstract class Behavior<T> : Behavior where T : DependencyObject
    {
        protected Behavior()
            : base(typeof(T))
        {
        }

        protected new T AssociatedObject
        {
            get
            {
                return (T)base.AssociatedObject;
            }
        }
    }

    /// <summary>
    /// The behaviors of one object: each behavior added is attached to the object, each one
    /// removed is detached.
    /// </summary>
    public sealed class BehaviorCollection : FreezableCollection<Behavior>
    {
        private DependencyObject owner;

        public BehaviorCollection()
        {
            ((INotifyCollectionChanged)this).CollectionChanged += OnCollectionChanged;
        }

        internal void Attach(DependencyObject dependencyObject)
        {
            owner = dependencyObject;
            foreach (Behavior behavior in this)
            {
                behavior.Attach(owner);
            }
        }

        private void OnCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (owner == null)
            {
                return;
            }
            if (e.OldItems != null)
            {
                foreach (Behavior behavior in e.OldItems)
                {
                    behavior.Detach();
                }
            }
            if (e.NewItems != null)
            {
                foreach (Behavior behavior in e.NewItems)
                {
                    behavior.Attach(owner);
                }
            }
        }

        protected override Freezable CreateInstanceCore()
        {
            return new BehaviorCollection();
        }
    }

    /// <summary>
    /// Holds the attached property Behaviors.
    /// </summary>
    public static class Interaction
    {
        // Registered under another name so that XAML always goes through GetBehaviors and adds
        // to the collection it returns.
        public static readonly DependencyProperty BehaviorsProperty = DependencyProperty.RegisterAttached(
            "ShadowBehaviors",
            typeof(BehaviorCollection),
            typeof(Interaction),
            new FrameworkPropertyMetadata(null));

        /// <summary>
        /// The behaviors of an object; the collection is made, and attached, on first use.
        /// </summary>
        public static BehaviorCollection GetBehaviors(DependencyObject obj)
        {
            BehaviorCollection behaviors = (BehaviorCollection)obj.GetValue(BehaviorsProperty);
            if (behaviors == null)
            {
                behaviors = new BehaviorCollection();
                obj.SetValue(BehaviorsProperty, behaviors);
                behaviors.Attach(obj);
            }
            return behaviors;
        }
    }
}
