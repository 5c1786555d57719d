// Stand-in for Prism's dialog service contract (Prism.Dialogs), written from its callers.
namespace Prism.Dialogs;

public enum ButtonResult
{
    None,
    OK,
    Cancel
}

public interface IDialogResult
{
    ButtonResult Result { get; }
}

public interface IDialogService
{
    /// <summary>Shows the named dialog with the parameters and calls back with its result.</summary>
    void ShowDialog(string name, IReadOnlyDictionary<string, object?> parameters, Action<IDialogResult> callback);
}
