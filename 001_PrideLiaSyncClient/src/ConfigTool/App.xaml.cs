using System.Windows;

namespace PrideLia.Sync.Client.ConfigTool;

public partial class App : Application
{
}
