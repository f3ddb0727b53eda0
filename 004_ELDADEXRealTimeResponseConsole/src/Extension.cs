/*
 * Reports whether this is the first running instance by creating a named mutex that asks for
 * initial ownership. It returns whether this call created the mutex, and the mutex is disposed
 * when the application exits.
 */
using System;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows;

namespace ELDADEXRealTimeResponseConsole;

public static class Extension
  {
    public static bool IsFirstLaunch(this Application application, string uniqueName = null)
    {
      var assemblyName = Path.GetFileName(Assembly.GetEntryAssembly().GetName().Name);
      // Without a name, uniqueness is scoped to machine, user and entry assembly, as in
      // MACHINE_USER_App.
      uniqueName = uniqueName
        ?? $"{Environment.MachineName}_{Environment.UserName}_{assemblyName}";
      application.Exit += (sender, e) => mutex.Dispose();
      mutex = new Mutex(true, uniqueName, out var result);

      return result;
    }

    private static Mutex mutex;

  }
