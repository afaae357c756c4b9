/*
 * Sets up the localization service once, when the WPF application starts.
 */
using System.Windows;

namespace TextureMagic.Example;

public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        LocalizationService.Initialize();
    }
}
