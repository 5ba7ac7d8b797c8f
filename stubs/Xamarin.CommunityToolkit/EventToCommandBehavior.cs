// Stand-in for the Xamarin Community Toolkit's EventToCommandBehavior: when the named event of the
// view fires, Command runs with CommandParameter. Bindings resolve against the view's BindingContext.
using System;
using System.Reflection;
using System.Windows.Input;
using Xamarin.Forms;

namespace Xamarin.CommunityToolkit.Behaviors
{
    public class EventToCommandBehavior : Behavior<View>
    {
        public static readonly BindableProperty EventNameProperty =
            BindableProperty.Create(nameof(EventName), typeof(string), typeof(EventToCommandBehavior), null,
                propertyChanged: (bindable, oldValue, newValue) => ((EventToCommandBehavior)bindable).Subscribe());

        public static readonly BindableProperty CommandProperty =
            BindableProperty.Create(nameof(Command), typeof(ICommand), typeof(EventToCommandBehavior));

        public static readonly BindableProperty CommandParameterProperty =
            BindableProperty.Create(nameof(CommandParameter), typeof(object), typeof(EventToCommandBehavior));

        static readonly MethodInfo handlerMethod =
            typeof(EventToCommandBehavior).GetTypeInfo().GetDeclaredMethod(nameof(OnEventRaised));

        View view;
        EventInfo eventInfo;
        Delegate handler;

        public string EventName
        {
            get => (string)GetValue(EventNameProperty);
            set => SetValue(EventNameProperty, value);
        }

        public ICommand Command
        {
            get => (ICommand)GetValue(CommandProperty);
            set => SetValue(CommandProperty, value);
        }

        public object CommandParameter
        {
            get => GetValue(CommandParameterProperty);
            set => SetValue(CommandParameterProperty, value);
        }

        protected override void OnAttachedTo(View bindable)
        {
            base.OnAttachedTo(bindable);
            view = bindable;
            BindingContext = bindable.BindingContext;
            bindable.BindingContextChanged += OnViewBindingContextChanged;
            Subscribe();
        }

        protected override void OnDetachingFrom(View bindable)
        {
            Unsubscribe();
            bindable.BindingContextChanged -= OnViewBindingContextChanged;
            BindingContext = null;
            view = null;
            base.OnDetachingFrom(bindable);
        }

        void OnViewBindingContextChanged(object sender, EventArgs e)
        {
            BindingContext = view?.BindingContext;
        }

        // Hooks the handler to the event named by EventName, replacing an earlier hook.
        void Subscribe()
        {
            Unsubscribe();
            if (view == null || string.IsNullOrEmpty(EventName))
                return;

            eventInfo = view.GetType().GetRuntimeEvent(EventName)
                ?? throw new ArgumentException($"{view.GetType().Name} has no event named {EventName}.");
            handler = handlerMethod.CreateDelegate(eventInfo.EventHandlerType, this);
            eventInfo.AddEventHandler(view, handler);
        }

        void Unsubscribe()
        {
            if (eventInfo != null && view != null)
                eventInfo.RemoveEventHandler(view, handler);
            eventInfo = null;
            handler = null;
        }

        void OnEventRaised(object sender, EventArgs e)
        {
            var command = Command;
            // Only CommandParameter reaches the command; the toolkit's behavior also has an
            // EventArgsConverter property for handing the event arguments to it, which this stub
            // lacks.
            var parameter = CommandParameter;
            if (command != null && command.CanExecute(parameter))
                command.Execute(parameter);
        }
    }
}
