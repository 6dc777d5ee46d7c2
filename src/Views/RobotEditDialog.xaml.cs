/*
 * Modal robot edit window bound to the caller's manager view model, so its edits apply there
 * directly; OnClose only closes it.
 */
using System.Windows;
using Plugin.Device.VirtualIndustrialRobot.ViewModels;
using SDM.UI.Foundation;

namespace Plugin.Device.VirtualIndustrialRobot.Views;

public partial class RobotEditDialog : ThemedWindow
{
    public RobotEditDialog(RobotManagerViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
    }

    private void OnClose(object sender, RoutedEventArgs e) => Close();
}
