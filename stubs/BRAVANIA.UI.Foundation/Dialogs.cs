// Stand-in for the host's dialog helpers (BRAVANIA.UI.Foundation.Dialogs): message, warning,
// error and confirm dialogs routed through Prism's IDialogService, and a plain service that shows
// them as message boxes.
using System.Windows;
using Prism.Dialogs;

namespace BRAVANIA.UI.Foundation.Dialogs;

public static class DialogServiceExtensions
{
    public const string MessageDialog = "Message";
    public const string WarningDialog = "Warning";
    public const string ErrorDialog = "Error";
    public const string ConfirmDialog = "Confirm";
    public const string MessageKey = "message";
    public const string TitleKey = "title";

    public static Task ShowMessageAsync(this IDialogService service, string message, string title)
        => service.ShowAsync(MessageDialog, message, title);

    public static Task ShowWarningAsync(this IDialogService service, string message, string title)
        => service.ShowAsync(WarningDialog, message, title);

    public static Task ShowErrorAsync(this IDialogService service, string message, string title)
        => service.ShowAsync(ErrorDialog, message, title);

    /// <summary>The result is OK when the user confirmed.</summary>
    public static Task<IDialogResult> ShowConfirmAsync(this IDialogService service, string message, string title)
        => service.ShowAsync(ConfirmDialog, message, title);

    private static Task<IDialogResult> ShowAsync(this IDialogService service, string name, string message, string title)
    {
        var completion = new TaskCompletionSource<IDialogResult>();
        service.ShowDialog(name, new Dictionary<string, object?> { [MessageKey] = message, [TitleKey] = title },
            completion.SetResult);
        return completion.Task;
    }
}

/// <summary>Shows each dialog as a message box; the confirm dialog asks OK or Cancel.</summary>
public sealed class MessageBoxDialogService : IDialogService
{
    public void ShowDialog(string name, IReadOnlyDictionary<string, object?> parameters, Action<IDialogResult> callback)
    {
        var message = parameters.GetValueOrDefault(DialogServiceExtensions.MessageKey) as string ?? string.Empty;
        var title = parameters.GetValueOrDefault(DialogServiceExtensions.TitleKey) as string ?? string.Empty;
        var (buttons, image) = name switch
        {
            DialogServiceExtensions.ConfirmDialog => (MessageBoxButton.OKCancel, MessageBoxImage.Question),
            DialogServiceExtensions.WarningDialog => (MessageBoxButton.OK, MessageBoxImage.Warning),
            DialogServiceExtensions.ErrorDialog => (MessageBoxButton.OK, MessageBoxImage.Error),
            _ => (MessageBoxButton.OK, MessageBoxImage.Information)
        };
        var answer = MessageBox.Show(message, title, buttons, image);
        // Every answer but OK gives Cancel, so this stub never reports ButtonResult.None. Prism's
        // own dialog service gives None for a dialog closed without a result.
        callback(new DialogResult(answer == MessageBoxResult.OK ? ButtonResult.OK : ButtonResult.Cancel));
    }

    private sealed record DialogResult(ButtonResult Result) : IDialogResult;
}
