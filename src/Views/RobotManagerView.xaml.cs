/*
 * Settings page that binds the injected view model and opens the modal edit dialog, either after a
 * new robot is created or when a list item is double-clicked; both paths go through
 * ShowRobotEditDialog.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using Plugin.Device.VirtualIndustrialRobot.ViewModels;
using SDM.UI.Foundation;

namespace Plugin.Device.VirtualIndustrialRobot.Views;

public partial class RobotManagerView : ThemedUserControl
{
    public RobotManagerView(RobotManagerViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
    }

    private void OnNewRobot(object sender, RoutedEventArgs e)
    {
        if (DataContext is not RobotManagerViewModel viewModel)
        {
            return;
        }

        // The selection is captured first so that a change shows the command produced a robot; if
        // CanExecute is false or the selection stays the same, no dialog opens.
        var previous = viewModel.SelectedRobot;
        if (viewModel.NewRobotCommand.CanExecute(null))
        {
            viewModel.NewRobotCommand.Execute(null);
        }

        if (!ReferenceEquals(viewModel.SelectedRobot, previous) && viewModel.SelectedRobot is not null)
        {
            ShowRobotEditDialog(viewModel);
        }
    }

    private void OnRobotListDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // Only a left double-click that starts inside a ListBoxItem counts, so clicks on empty
        // list space do nothing.
        if (e.ChangedButton != MouseButton.Left ||
            FindAncestor<System.Windows.Controls.ListBoxItem>(e.OriginalSource as DependencyObject) is null ||
            DataContext is not RobotManagerViewModel viewModel ||
            viewModel.SelectedRobot is null)
        {
            return;
        }

        ShowRobotEditDialog(viewModel);
        e.Handled = true;
    }

    private void ShowRobotEditDialog(RobotManagerViewModel viewModel)
    {
        if (viewModel.SelectedRobot is null) return;

        // Owner ties the dialog to the window hosting this view, and ShowDialog blocks until the
        // dialog closes.
        var dialog = new RobotEditDialog(viewModel)
        {
            Owner = Window.GetWindow(this)
        };
        dialog.ShowDialog();
    }

    private static T? FindAncestor<T>(DependencyObject? current) where T : DependencyObject
    {
        // Text runs and other content elements are not visuals, so their parent is the logical one.
        while (current is not null and not T)
            current = current is Visual ? VisualTreeHelper.GetParent(current) : LogicalTreeHelper.GetParent(current);
        // Returns null when the walk passes the root without a match; the starting element itself
        // can be the match.
        return current as T;
    }
}
