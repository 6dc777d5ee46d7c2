// Stand-in for the host SDK's dialog helpers.
using Prism.Dialogs;

namespace SDM.UI.Foundation.Dialogs;

public static class DialogServiceExtensions
{
    public const string ConfirmDialogName = "ConfirmDialog";

    public static Task<IDialogResult> ShowConfirmAsync(this IDialogService dialogService, string message, string title)
        => dialogService.ShowDialogAsync(ConfirmDialogName, new Dictionary<string, object>
        {
            ["Message"] = message,
            ["Title"] = title,
        });
}
