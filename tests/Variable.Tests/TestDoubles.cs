/*
 * Test doubles that record calls instead of acting: a log that keeps every message, a dialog
 * service that notes each dialog and answers OK, and a selection service that keeps the last
 * request it received.
 */
using BRAVANIA.Core.Abstractions;
using BRAVANIA.Core.Resources;
using Prism.Dialogs;

namespace Variable.Tests;

/// <summary>
/// Messages from every level go into one list, with no level attached.
/// </summary>
internal sealed class ListLog : ILogService
{
    public List<string> Lines { get; } = [];
    public void Debug(string message) => Lines.Add(message);
    public void Info(string message) => Lines.Add(message);
    public void Warn(string message) => Lines.Add(message);
    public void Error(string message) => Lines.Add(message);
}

/// <summary>Records each dialog by name and message, and answers OK.</summary>
internal sealed class RecordingDialogService : IDialogService
{
    public List<(string Name, string Message)> Shown { get; } = [];

    public void ShowDialog(string name, IReadOnlyDictionary<string, object?> parameters, Action<IDialogResult> callback)
    {
        // Reads the "message" parameter as a string, so any caller under test has to pass one.
        Shown.Add((name, (string)parameters["message"]!));
        // The callback runs before `ShowDialog` returns, so the code under test sees the OK answer
        // synchronously.
        callback(new Answer());
    }

    private sealed class Answer : IDialogResult
    {
        public ButtonResult Result => ButtonResult.OK;
    }
}

internal sealed class RecordingSelectionService : IResourceSelectionService
{
    /// <summary>
    /// Each call to `Select` overwrites this, so only the latest request can be inspected.
    /// </summary>
    public ResourceSelectionRequest? Request { get; private set; }

    public ResourceSelectionResult Select(ResourceSelectionRequest request)
    {
        Request = request;
        // Returning `Cancelled` lets the tests inspect the request without a selection flowing
        // back.
        return ResourceSelectionResult.Cancelled;
    }
}
