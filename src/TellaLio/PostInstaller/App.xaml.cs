using System.Windows;

namespace TellaLio.PostInstaller;

/// <summary>
/// Interaction logic for App.xaml
/// </summary>
public partial class App : Application
{
}
