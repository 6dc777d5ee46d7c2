// Stand-in for the host SDK's themed WPF base classes.
using System.Windows;
using System.Windows.Controls;

namespace SDM.UI.Foundation;

public class ThemedWindow : Window
{
}

public class ThemedUserControl : UserControl
{
}
