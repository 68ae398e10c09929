using System.Windows;
using Ozeki.Ext.EvsaZa.Platform.Windows;

namespace EvsaZa.Simple.App;

public partial class App : Application
{
    /// <summary>
    /// Runs once, before the first App instance is constructed.
    /// </summary>
    static App()
    {
        WindowsPlatform.EnsureDpiAwareness();
    }

    protected override void OnStartup(StartupEventArgs e)
    {
        WindowsPlatform.EnsureDpiAwareness();
        base.OnStartup(e);
    }
}
