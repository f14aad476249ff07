using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;

namespace BELVANOR.Launcher.Client.Views;

public partial class MainWindow : Window
{
}
