using System.Windows;

[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("ELDADEX.Tests")]

namespace ELDADEXRealTimeResponseConsole;

/// <summary>
/// Starts the console with the main window; a second launch by the same user ends at once.
/// </summary>
public partial class App
  {
    protected override void OnStartup(StartupEventArgs e)
    {
      base.OnStartup(e);

      if (!this.IsFirstLaunch())
      {
        Shutdown();
        return;
      }

      new MainWindow().Show();
    }
  }
