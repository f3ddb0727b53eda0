/*
 * View model for one Windows service looked up by name, exposing its state as bindable flags plus
 * Start and Stop commands. Each state getter refreshes the ServiceController and compares its
 * status, so every read queries the current state. RefreshAllMembers raises notifications for the
 * state properties and both commands. It runs after each command and on every DispatcherTimer
 * tick, which is how the UI follows changes made outside this console. When the service is not
 * found, ServiceController stays null and every state reads false.
 */
using System;
using System.Linq;
using System.Security.Principal;
using System.ServiceProcess;
using System.Windows.Threading;
using ELDADEXRealTimeResponseConsole.Command;
using ELDADEXRealTimeResponseConsole.ViewModel;

namespace ELDADEXRealTimeResponseConsole;

public class ServiceControl : BaseViewModel
  {
    private readonly string _serviceName;

    private DelegateCommand startCommand;

    private DelegateCommand stopCommand;

    public ServiceController ServiceController
      {
        get; set;
      }

    /// <summary>
    /// The controller must exist and carry the requested name; a null or blank requested name never
    /// matches.
    /// </summary>
    public bool ServiceFound
      {
        get
          {
            return ServiceController     != null
                && !string.IsNullOrWhiteSpace(_serviceName)
                && ServiceController.ServiceName == _serviceName;
          }
      }

    public bool ServiceIsStarting
      {
        get
          {
            return IsServiceStarting();
          }
      }

    public bool ServiceIsRunning
      {
        get
          {
            return IsServiceRunning();
          }
      }

    public bool ServiceIsStopping
      {
        get
          {
            return IsServiceStopping();
          }
      }

    public bool ServiceIsStopped
      {
        get
          {
            return IsServiceStopped();
          }
      }

    /// <summary>
    /// Stays null when the service was not found, because the timer is created only after the
    /// lookup succeeds.
    /// </summary>
    public DispatcherTimer Timer
      {
        get; set;
      }
    /// <summary>
    /// This is evaluated from the current Windows identity on every read, and both commands require
    /// it.
    /// </summary>
    public bool RunsAsAdministrator
      {
        get
          {
            return new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator);
          }
      }

    /// <summary>
    /// Each Is... check refreshes the status first. A missing service reports false for every
    /// state, including Stopped.
    /// </summary>
    public bool IsServiceStarting()
    {
      if (ServiceFound)
      {
        ServiceController.Refresh();
        return ServiceController.Status == ServiceControllerStatus.StartPending;
      }

      return false;
    }

    public bool IsServiceRunning()
    {
      if (ServiceFound)
      {
        ServiceController.Refresh();
        return ServiceController.Status == ServiceControllerStatus.Running;
      }

      return false;
    }

    public bool IsServiceStopping()
    {
      if (ServiceFound)
      {
        ServiceController.Refresh();
        return ServiceController.Status == ServiceControllerStatus.StopPending;
      }

      return false;
    }

    public bool IsServiceStopped()
    {
      if (ServiceFound)
      {
        ServiceController.Refresh();
        return ServiceController.Status == ServiceControllerStatus.Stopped;
      }

      return false;
    }

    /// <summary>
    /// Only a service whose status is Stopped is started. Start does not wait for Running, so later
    /// refreshes pick up the new state. Any exception sets HasErrors instead of propagating.
    /// </summary>
    public void Start()
    {
      if (ServiceFound)
      {
        if (ServiceController.Status == ServiceControllerStatus.Stopped)
        {
          try
          {
            ServiceController.Start();
          }
          catch
          {
            HasErrors = true;
          }
        }
      }
    }

    /// <summary>
    /// This mirrors Start: only a Running service is stopped, and any exception sets HasErrors.
    /// </summary>
    public void Stop()
    {
      if (ServiceFound)
      {
        if (ServiceController.Status == ServiceControllerStatus.Running)
        {
          try
          {
            ServiceController.Stop();
          }
          catch
          {
            HasErrors = true;
          }
        }
      }
    }

    /// <summary>
    /// Runs on the dispatcher thread at each interval and raises every notification again.
    /// </summary>
    private async void Timer_Tick(object sender, EventArgs e)
    {
      RefreshAllMembers();
    }

    public DelegateCommand StartCommand
      {
        get
          {
            if (startCommand == null)
            {
              startCommand = new DelegateCommand(ExecuteStart, CanExecuteStart);
            }

            return startCommand;
          }
      }

    /// <summary>
    /// A missing service or a user without administrator rights disables Start.
    /// </summary>
    private bool CanExecuteStart(object obj)
    {
      return !ServiceIsRunning && ServiceIsStopped && RunsAsAdministrator;
    }

    private void ExecuteStart(object obj)
    {
      Start();
      // The immediate refresh re-evaluates CanExecute, so Start turns off once the service leaves
      // Stopped, for example while it is StartPending.
      RefreshAllMembers();
    }

    public DelegateCommand StopCommand
      {
        get
          {
            if (stopCommand == null)
            {
              stopCommand = new DelegateCommand(ExecuteStop, CanExecuteStop);
            }

            return stopCommand;
          }
      }

    private bool CanExecuteStop(object obj)
    {
      return ServiceIsRunning && !ServiceIsStopped && RunsAsAdministrator;
    }

    private void ExecuteStop(object obj)
    {
      Stop();
      RefreshAllMembers();
    }

    /// <summary>
    /// RaiseCanExecuteChanged makes WPF call CanExecute, which refreshes the controller through the
    /// state getters. Each OnPropertyChanged makes bindings read a getter, which refreshes it
    /// again.
    /// </summary>
    public void RefreshAllMembers()
    {
      StartCommand.RaiseCanExecuteChanged();
      StopCommand.RaiseCanExecuteChanged();
      OnPropertyChanged(nameof(ServiceFound));
      OnPropertyChanged(nameof(ServiceIsStarting));
      OnPropertyChanged(nameof(ServiceIsRunning));
      OnPropertyChanged(nameof(ServiceIsStopping));
      OnPropertyChanged(nameof(ServiceIsStopped));
    }

    /// <summary>
    /// interval is in seconds: the default 5 refreshes every 5 s, and 0 creates the timer but
    /// leaves it stopped.
    /// </summary>
    public ServiceControl(string serviceName, int interval = 5)
    {
      _serviceName = serviceName;

      try
      {
        // First throws when no service has this name. The catch then leaves ServiceController
        // null, so ServiceFound is false and both commands stay disabled. The controllers of all
        // other services are disposed first.
        var services = ServiceController.GetServices();
        foreach (var other in services.Where(x => x.ServiceName != _serviceName)) other.Dispose();
        ServiceController = services.First(x => x.ServiceName == _serviceName);
        Timer             = new DispatcherTimer();
        Timer.Tick       += Timer_Tick;
        Timer.Interval    = new TimeSpan(0, 0, interval);

        if (interval > 0)
        {
          Timer.Start();
        }
      }
      catch
      {
        ServiceController = null;
      }

      // Runs in both outcomes, so bindings show the found or not-found state at once.
      RefreshAllMembers();
    }

  }
