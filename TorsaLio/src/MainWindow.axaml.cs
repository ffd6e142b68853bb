using Avalonia.Controls;

namespace TorsaLio.UI;

public partial class MainWindow : Window
{
}
