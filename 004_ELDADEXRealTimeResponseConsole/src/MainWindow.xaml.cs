/*
 * Main window code-behind. It finds the service data directory, loads the configuration into a
 * MasterViewModel that becomes DataContext, and on closing offers to save and publish pending
 * changes. The directory is the first ServiceDirectories setting, or a folder under
 * CommonApplicationData that is then stored in the settings. All later steps reach the
 * MasterViewModel through DataContext, so while no config has loaded, DataContext is null and the
 * save and publish prompts are skipped.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Input;
using ELDADEXRealTimeResponseConsole.Properties;
using ELDADEXRealTimeResponseConsole.ViewModel;
using ELDADEXRealTimeResponseData.Config;
using QuavaNia;
using MessageBox = PrilaVio.Controls.MessageBox;

namespace ELDADEXRealTimeResponseConsole;

public partial class MainWindow
  {
    public MainWindow()
    {
      InitializeComponent();
      // The config object exists before rendering so OnContentRendered can fill it, while
      // DataContext stays null until a read succeeds.
      baseConfig = new();

      if (MasterViewModel.RunsAsAdministrator)
      {
        Title += " (Administrator)";
      }
    }

    /// <summary>
    /// Loops until the configuration loads or the window closes. Only a missing config file loops
    /// again: it is written with defaults and then read on the next pass, or, if that write fails,
    /// the window closes.
    /// </summary>
    protected override void OnContentRendered(EventArgs e)
    {
      base.OnContentRendered(e);
      var cont = true;

      while (cont)
      {
        // An empty list or a blank first entry counts as unset. The default path is then written
        // back into Settings, which OnClosing later saves.
        if (Settings.Default.ServiceDirectories       == null
         || Settings.Default.ServiceDirectories.Count == 0
         || string.IsNullOrWhiteSpace(Settings.Default.ServiceDirectories[0]))
        {
          path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"Dravotec\ELDADEXRealTimeResponse");
          Settings.Default.ServiceDirectories = new();
          Settings.Default.ServiceDirectories.Add(path);
        }
        else
        {
          path = Settings.Default.ServiceDirectories[0];
        }

        if (Directory.Exists(path))
        {
          // This runs before Read on every pass, including the pass after a default config was
          // written.
          baseConfig.CreateDirectories(path);
          var result = baseConfig.Read();

          if (result.IsOK)
          {
            if (Settings.Default.AutoBackupConfigurationFile)
            {
              baseConfig.BackupConfigFile();
            }

            // A non-null DataContext is what OnClosing uses to decide whether to ask about saving
            // and publishing.
            DataContext = new MasterViewModel(baseConfig);
            cont        = false;
          }
          else
          {
            // A file that exists but fails to deserialize is not replaced with defaults; the user
            // is told and the window closes.
            if (result.ReturnCode == ResultSet.ReturnCodes.XMLDeserializationError)
            {
              MessageBox.Show($"The Melnoria ELDADEX Real-Time Response Service configuration file named: '{baseConfig.ConfigFileName}' could not be read without errors. The file contains incorrect elements or does not correspond to the required format.{Environment.NewLine}{Environment.NewLine}Application will be closed.", "Config file not readable", MessageBoxButton.OK, MessageBoxImage.Exclamation, default(MessageBox.MessageBoxDefaultButtons), 400d, 175d, WindowStartupLocation.CenterOwner);
              cont = false;
              Close();
            }
            else
            if (!File.Exists(baseConfig.ConfigFileName))
            {
              // The default configuration is written and then re-read by the loop, and the
              // Settings tab is selected for review. A failed write ends the loop and closes.
              baseConfig.DefaultConfig();
              if (!baseConfig.Write(false).IsOK)
              {
                cont = false;
                MessageBox.Show($"Config file '{baseConfig.ConfigFileName}' could not be created.{Environment.NewLine}{Environment.NewLine}Application will be closed.", "Error", MessageBoxButton.OK, MessageBoxImage.Hand, default(MessageBox.MessageBoxDefaultButtons), 400d, 175d, WindowStartupLocation.CenterOwner);
                Close();
                // cont is already false, so continue only skips the prompt below and leaves the
                // loop.
                continue;
              }
              // The Settings tab is selected before the message box, so it is already showing when
              // the user dismisses the box.
              SettingsTabItem.IsSelected = true;
              MessageBox.Show("Config file was created. Please check the settings and the default rule.", "Config file created", MessageBoxButton.OK, MessageBoxImage.Asterisk, default(MessageBox.MessageBoxDefaultButtons), 400d, 175d, WindowStartupLocation.CenterOwner);
            }
            else
            {
              // Any other failed read with the file present closes the window without a message.
              cont = false;
              Close();
            }
          }
        }
        else
        {
          // A configured directory that does not exist is not created; the window closes instead.
          cont = false;
          MessageBox.Show($"Path '{path}' does not exist.", "Error", MessageBoxButton.OK, MessageBoxImage.Hand, default(MessageBox.MessageBoxDefaultButtons), 400d, 175d, WindowStartupLocation.CenterOwner);
          Close();
        }
      }

      // This runs however the loop ended, even after Close, and removes a leftover temporary file
      // whose name is built from the config file name.
      if (File.Exists(BaseConfig.BuildTempFileName(baseConfig.ConfigFileName)))
      {
        File.Delete(BaseConfig.BuildTempFileName(baseConfig.ConfigFileName));
      }
    }

    /// <summary>
    /// Up to two prompts run in turn, save and then publish. Yes runs the matching view model
    /// command and No moves on. Cancel in either prompt cancels closing and skips saving settings.
    /// </summary>
    protected override void OnClosing(CancelEventArgs e)
    {
      MessageBoxResult? result;

      if (DataContext      != null
       && ((MasterViewModel)DataContext).CanExecuteSave(true))
      {
        result = MessageBoxResult.None;

        // With faulty values the config cannot be stored, so only OK or Cancel is offered. OK
        // closes without saving, because only Yes runs SaveCommand.
        if (((MasterViewModel)DataContext).ConfigHasErrors())
        {
          result = MessageBox.Show("Some data has changed but at least one value might be faulty. The configuration can't be stored at this state.\r\n\r\nDo you want to leave the application anyway?", "Discard changes...", MessageBoxButton.OKCancel, MessageBoxImage.Exclamation, default(MessageBox.MessageBoxDefaultButtons), 400d, 175d, WindowStartupLocation.CenterOwner);
        }
        else
        {
          result = MessageBox.Show("Some data has changed.\r\n\r\nDo you want to save the changes?", "Save changes...", MessageBoxButton.YesNoCancel, MessageBoxImage.Exclamation, default(MessageBox.MessageBoxDefaultButtons), 400d, 175d, WindowStartupLocation.CenterOwner);
        }

        if (result == MessageBoxResult.Yes)
        {
          ((MasterViewModel)DataContext).SaveCommand.Execute(null);
        }
        else
        if (result == MessageBoxResult.Cancel)
        {
          e.Cancel = true;
          return;
        }
      }

      // The publish prompt is skipped when RestartOnSave is set. Otherwise it appears only when
      // publishing is needed and has not yet happened.
      if (DataContext != null
       && !((MasterViewModel)DataContext).SettingsViewModel.RestartOnSave
       &&  ((MasterViewModel)DataContext).NeedToPublish
       &&  ((MasterViewModel)DataContext).IsNotPublished)
      {
        result = MessageBoxResult.None;
        result = MessageBox.Show("Some data has changed and it is not yet published.\r\n\r\nDo you want to publish the changes?", "Publish changes...", MessageBoxButton.YesNoCancel, MessageBoxImage.Exclamation, default(MessageBox.MessageBoxDefaultButtons), 400d, 175d, WindowStartupLocation.CenterOwner);

        if (result == MessageBoxResult.Yes)
        {
          ((MasterViewModel)DataContext).PublishConfigFileCommand.Execute(null);
        }
        else
        if (result == MessageBoxResult.Cancel)
        {
          e.Cancel = true;
          return;
        }
      }

      base.OnClosing(e);

      // Settings are synced back and saved only when closing goes ahead, so a ServiceDirectories
      // default chosen at startup is stored as well.
      if (DataContext != null
      && ((MasterViewModel)DataContext).SettingsViewModel != null)
      {
        ((MasterViewModel)DataContext).SettingsViewModel.SyncBackLocalSettings();
      }

      Settings.Default.Save();
    }

    /// <summary>
    /// Escape goes through Close, so it raises the same OnClosing prompts as any other close.
    /// </summary>
    protected override void OnPreviewKeyDown(KeyEventArgs e)
    {
      base.OnPreviewKeyDown(e);

      if (e.Key == Key.Escape)
      {
        Close();
      }
    }

    private string path;

    private BaseConfig baseConfig;

  }
