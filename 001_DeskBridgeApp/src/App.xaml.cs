using System.Windows;

namespace DeskBridge.App;

public partial class App : Application
{
}
