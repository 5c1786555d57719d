// Stand-in for the host's themed base controls; the host's theme isn't here, so they are plain.
using System.Windows;
using System.Windows.Controls;

namespace BRAVANIA.UI.Foundation;

public class ThemedWindow : Window
{
}

public class ThemedUserControl : UserControl
{
}
