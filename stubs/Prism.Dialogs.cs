// Stand-in for Prism's dialog service (Prism.Dialogs), which no registry here serves.
namespace Prism.Dialogs;

public enum ButtonResult
{
    None,
    OK,
    Cancel,
}

public interface IDialogResult
{
    ButtonResult Result { get; }
}

public interface IDialogService
{
    /// <summary>
    /// Shows the dialog registered under the name and completes when it closes.
    /// </summary>
    Task<IDialogResult> ShowDialogAsync(string name, IReadOnlyDictionary<string, object> parameters);
}
