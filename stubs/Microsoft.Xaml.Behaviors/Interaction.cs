// Stand-in for Microsoft.Xaml.Behaviors (WPF behaviours): only the code-built
// EventTrigger + InvokeCommandAction path that SolarGuardian uses.
using System.Collections.ObjectModel;
using System.Reflection;
using System.Windows;
using System.Windows.Input;

namespace Microsoft.Xaml.Behaviors;

public static class Interaction
{
    private static readonly DependencyProperty TriggersProperty = DependencyProperty.RegisterAttached(
        "ShadowTriggers", typeof(TriggerCollection), typeof(Interaction));

    /// <summary>The element's trigger collection, created on first use; added triggers attach to the element.</summary>
    public static TriggerCollection GetTriggers(DependencyObject obj)
    {
        if (obj.GetValue(TriggersProperty) is not TriggerCollection triggers)
            obj.SetValue(TriggersProperty, triggers = new TriggerCollection(obj));
        return triggers;
    }
}

public class TriggerCollection(DependencyObject associatedObject) : Collection<EventTrigger>
{
    protected override void InsertItem(int index, EventTrigger item)
    {
        base.InsertItem(index, item);
        item.Attach(associatedObject);
    }

    protected override void RemoveItem(int index)
    {
        this[index].Detach();
        base.RemoveItem(index);
    }
}

/// <summary>Runs its actions, with the event args, whenever the named CLR event of the element fires.</summary>
public class EventTrigger(string eventName)
{
    private object? source;
    private EventInfo? eventInfo;
    private Delegate? handler;
    private static readonly MethodInfo OnEventMethod =
        typeof(EventTrigger).GetMethod(nameof(OnEvent), BindingFlags.Instance | BindingFlags.NonPublic)!;

    public string EventName { get; } = eventName;

    public Collection<TriggerAction> Actions { get; } = [];

    internal void Attach(DependencyObject obj)
    {
        eventInfo = obj.GetType().GetEvent(EventName)
            ?? throw new ArgumentException($"{obj.GetType().Name} has no event {EventName}.");
        handler = Delegate.CreateDelegate(eventInfo.EventHandlerType!, this, OnEventMethod);
        eventInfo.AddEventHandler(source = obj, handler);
    }

    internal void Detach()
    {
        eventInfo?.RemoveEventHandler(source, handler);
        source = null;
    }

    private void OnEvent(object sender, EventArgs e)
    {
        foreach (var action in Actions) action.Invoke(e);
    }
}

public abstract class TriggerAction
{
    public abstract void Invoke(object? parameter);
}

/// <summary>Executes Command (with the event args when PassEventArgsToCommand) if it can execute.</summary>
public class InvokeCommandAction : TriggerAction
{
    public ICommand? Command { get; set; }

    public bool PassEventArgsToCommand { get; set; }

    public override void Invoke(object? parameter)
    {
        var arg = PassEventArgsToCommand ? parameter : null;
        if (Command?.CanExecute(arg) == true) Command.Execute(arg);
    }
}
