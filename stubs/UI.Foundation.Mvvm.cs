// Stand-in for the host SDK's MVVM helpers.
using System.Diagnostics;
using System.Windows.Input;

namespace SDM.UI.Foundation.Mvvm;

public abstract class ObservableObject : CommunityToolkit.Mvvm.ComponentModel.ObservableObject
{
}

/// <summary>
/// A command that hands its parameter on; WPF asks CanExecute again whenever it requeries commands.
/// </summary>
public sealed class RelayCommand : ICommand
{
    private readonly Action<object?> _execute;
    private readonly Func<object?, bool>? _canExecute;

    public RelayCommand(Action<object?> execute, Func<object?, bool>? canExecute = null)
    {
        _execute = execute;
        _canExecute = canExecute;
    }

    public event EventHandler? CanExecuteChanged
    {
        add => CommandManager.RequerySuggested += value;
        remove => CommandManager.RequerySuggested -= value;
    }

    public bool CanExecute(object? parameter) => _canExecute?.Invoke(parameter) ?? true;

    public void Execute(object? parameter) => _execute(parameter);
}

public static class AsyncUi
{
    /// <summary>
    /// Runs the work without waiting for it; a failure is written to the trace log, never lost.
    /// </summary>
    public static async void FireAndForget(Func<Task> work, string name)
    {
        try
        {
            await work().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            Trace.TraceError($"[{name}] {ex}");
        }
    }
}
