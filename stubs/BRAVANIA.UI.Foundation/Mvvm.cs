// Stand-in for the host's MVVM helpers (BRAVANIA.UI.Foundation.Mvvm). ObservableObject hands on
// to CommunityToolkit.Mvvm's.
using System.Windows.Input;

namespace BRAVANIA.UI.Foundation.Mvvm;

public abstract class ObservableObject : CommunityToolkit.Mvvm.ComponentModel.ObservableObject
{
}

/// <summary>CanExecuteChanged follows CommandManager.RequerySuggested.</summary>
public sealed class RelayCommand(Action<object?> execute, Func<object?, bool>? canExecute = null) : ICommand
{
    public event EventHandler? CanExecuteChanged
    {
        add => CommandManager.RequerySuggested += value;
        remove => CommandManager.RequerySuggested -= value;
    }

    public bool CanExecute(object? parameter) => canExecute?.Invoke(parameter) ?? true;

    public void Execute(object? parameter) => execute(parameter);
}
