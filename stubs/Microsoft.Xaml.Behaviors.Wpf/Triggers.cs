// Stand-in for Microsoft.Xaml.Behaviors.Wpf (not served): Interaction.Triggers, EventTrigger and the
// trigger actions that run when the trigger's event is raised on the element they are attached to.
using System;
using System.Collections.ObjectModel;
using System.Reflection;
using System.Windows;
using System.Windows.Markup;

namespace Microsoft.Xaml.Behaviors
{
    public static class Interaction
    {
        public static readonly DependencyProperty TriggersProperty =
            DependencyProperty.RegisterAttached("ShadowTriggers", typeof(TriggerCollection), typeof(Interaction));

        /// <summary>Created on first read, so XAML can add to it; it is bound to the element then.</summary>
        public static TriggerCollection GetTriggers(DependencyObject obj)
        {
            var triggers = (TriggerCollection)obj.GetValue(TriggersProperty);
            if (triggers == null)
            {
                triggers = new TriggerCollection(obj);
                obj.SetValue(TriggersProperty, triggers);
            }
            return triggers;
        }
    }

    public class TriggerCollection : Collection<TriggerBase>
    {
        readonly DependencyObject m_owner;

        internal TriggerCollection(DependencyObject owner) => m_owner = owner;

        protected override void InsertItem(int index, TriggerBase item)
        {
            base.InsertItem(index, item);
            item.Attach(m_owner);
        }

        protected override void RemoveItem(int index)
        {
            this[index].Detach();
            base.RemoveItem(index);
        }
    }

    [ContentProperty(nameof(Actions))]
    public abstract class TriggerBase : DependencyObject
    {
        public Collection<TriggerAction> Actions { get; } = new Collection<TriggerAction>();

        protected DependencyObject AssociatedObject { get; private set; }

        internal void Attach(DependencyObject obj)
        {
            AssociatedObject = obj;
            foreach (var action in Actions)
                action.AssociatedObject = obj;
            OnAttached();
        }

        internal void Detach()
        {
            OnDetaching();
            AssociatedObject = null;
        }

        protected virtual void OnAttached() { }

        protected virtual void OnDetaching() { }

        protected void InvokeActions(object parameter)
        {
            foreach (var action in Actions)
            {
                action.AssociatedObject ??= AssociatedObject;
                action.CallInvoke(parameter);
            }
        }
    }

    /// <summary>Runs its actions when the named CLR or routed event is raised on the element.</summary>
    public class EventTrigger : TriggerBase
    {
        EventInfo m_event;
        Delegate m_handler;

        public EventTrigger() { }

        public EventTrigger(string eventName) => EventName = eventName;

        public string EventName { get; set; } = "Loaded";

        protected override void OnAttached()
        {
            m_event = AssociatedObject.GetType().GetEvent(EventName)
                ?? throw new ArgumentException($"{AssociatedObject.GetType().Name} has no event {EventName}.");
            var method = typeof(EventTrigger).GetMethod(nameof(OnEvent), BindingFlags.NonPublic | BindingFlags.Instance);
            m_handler = Delegate.CreateDelegate(m_event.EventHandlerType, this, method);
            m_event.AddEventHandler(AssociatedObject, m_handler);
        }

        protected override void OnDetaching()
        {
            m_event?.RemoveEventHandler(AssociatedObject, m_handler);
        }

        void OnEvent(object sender, EventArgs e) => InvokeActions(e);
    }

    public abstract class TriggerAction : DependencyObject
    {
        public DependencyObject AssociatedObject { get; internal set; }

        internal void CallInvoke(object parameter) => Invoke(parameter);

        protected abstract void Invoke(object parameter);
    }

    public abstract class TriggerAction<T> : TriggerAction where T : DependencyObject
    {
        protected new T AssociatedObject => (T)base.AssociatedObject;
    }

    /// <summary>Acts on TargetObject when set, else on the element the trigger is attached to.</summary>
    public abstract class TargetedTriggerAction<T> : TriggerAction where T : class
    {
        public static readonly DependencyProperty TargetObjectProperty =
            DependencyProperty.Register(nameof(TargetObject), typeof(object), typeof(TargetedTriggerAction<T>));

        public object TargetObject
        {
            get => GetValue(TargetObjectProperty);
            set => SetValue(TargetObjectProperty, value);
        }

        protected T Target => (TargetObject ?? AssociatedObject) as T;
    }
}
