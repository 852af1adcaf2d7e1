/*
 * Configures log4net's root logger in code. It sets up a daily rolling log file beside the
 * assembly, a console appender for Debug through Warn, and a second console appender that writes
 * Error and above to standard error. The appenders are kept in static fields, so
 * ChangeLogDirectory can redirect the main file and AddProjectAppender can place a per-project
 * file in the same directory; both rely on Setup having run. Console output can be switched off
 * and on at runtime, and EnableConsoleAppenders checks appender names in the root to avoid adding
 * the pair twice.
 */
using log4net;
using log4net.Appender;
using log4net.Config;
using log4net.Layout;
using log4net.Filter;

using System;
using System.IO;
using System.Reflection;

namespace Siemens.TiaPortal.OpennessApi17.Implementations
{
  public class Logger
  {
    private static RollingFileAppender _rollingFileAppender;
    private static ConsoleAppender _consoleAppender;
    private static ConsoleAppender _errorConsoleAppender;

    // call this function in your entry point
    public static void Setup()
    {
      // The cast holds for log4net's default repository, which is a Hierarchy.
      var hierarchy = (log4net.Repository.Hierarchy.Hierarchy)LogManager.GetRepository();

      var patternLayout = GetPatternLayout();
      // Location is the assembly's file path; the log goes into a Logs folder beside it.
      var assemblyFullname = typeof(Logger).Assembly.Location;
      var assemblyDirectory = (new FileInfo(assemblyFullname)).DirectoryName;

      // MinimalLock opens the file only for each write, so other processes can use it in between.
      // With the Date rolling mode and the "-yyyy-MM-dd" pattern, files from past days are kept
      // under that date suffix.
      _rollingFileAppender = new RollingFileAppender
      {
        File = Path.Combine(assemblyDirectory, "Logs", "TiaScriptingPython.log"),
        ImmediateFlush = true,
        AppendToFile = true,
        RollingStyle = RollingFileAppender.RollingMode.Date,
        DatePattern = "-yyyy-MM-dd",
        LockingModel = new FileAppender.MinimalLock(),
        Name = "TiaScriptingModuleAppender",
        Layout = patternLayout
      };
      _rollingFileAppender.ActivateOptions();

      hierarchy.Root.AddAppender(_rollingFileAppender);

      EnableConsoleAppenders();

      // Level All on the root lets every event reach the appenders, and any narrowing is left to
      // each appender's own threshold and filters.
      hierarchy.Root.Level = log4net.Core.Level.All;
      hierarchy.Configured = true;
    }

    /// <summary>
    /// Expects a full file path. Before Setup the field is null and the call does nothing;
    /// otherwise ActivateOptions reopens the appender on the new file, and later project files go
    /// into that file's directory.
    /// </summary>
    public static void ChangeLogDirectory(string newLogFullPath)
    {
        if (_rollingFileAppender != null)
        {
            _rollingFileAppender.File = newLogFullPath;
            _rollingFileAppender.ActivateOptions();
        }
    }
    /// <summary>
    /// The directory comes from the main log file, so Setup must run first or _rollingFileAppender
    /// is null. The second-level timestamp makes a new file for each run, and each call replaces
    /// the project appender of the call before.
    /// </summary>
    public static void AddProjectAppender(string projectName)
    {
        var hierarchy = (log4net.Repository.Hierarchy.Hierarchy)LogManager.GetRepository();

        var patternLayout = new PatternLayout { ConversionPattern = "%date [%thread] %-5level %logger %method - %message%newline" };
        patternLayout.ActivateOptions();
        // Second-resolution timestamp in the form yyyyMMddTHHmmss; for example, project "P" gives
        // a file named Upgrader_P_ followed by that timestamp and ".log".
        var timestamp = DateTime.Now.ToString("yyyyMMddTHHmmss");
        var logDirectory = (new FileInfo(_rollingFileAppender.File)).DirectoryName;

        var appender = new RollingFileAppender
        {
            File = Path.Combine(logDirectory, "Upgrader_" + projectName + "_" + timestamp + ".log"),
            ImmediateFlush = true,
            AppendToFile = true,
            RollingStyle = RollingFileAppender.RollingMode.Date,
            DatePattern = "-yyyy-MM-dd",
            LockingModel = new FileAppender.MinimalLock(),
            Name = "TiaPortalProjectUpgraderAppender",
            Layout = patternLayout
        };
        appender.ActivateOptions();
        // Removing by name before adding keeps at most one appender with this name. The removed
        // appender is closed to release its file, and ?. covers the first call, when
        // RemoveAppender finds nothing.
        hierarchy.Root.RemoveAppender(appender.Name)?.Close();
        hierarchy.Root.AddAppender(appender);
    }

    /// <summary>
    /// Removes and closes both console appenders. The static fields still point at the closed
    /// objects, but EnableConsoleAppenders creates fresh ones because it checks the root by name.
    /// </summary>
    public static void DisableConsoleAppenders()
    {
      var hierarchy = (log4net.Repository.Hierarchy.Hierarchy)LogManager.GetRepository();

      if (_consoleAppender != null)
      {
        hierarchy.Root.RemoveAppender(_consoleAppender);
        _consoleAppender.Close();
      }

      if (_errorConsoleAppender != null)
      {
        hierarchy.Root.RemoveAppender(_errorConsoleAppender);
        _errorConsoleAppender.Close();
      }

      hierarchy.Configured = true;
    }

    public static void EnableConsoleAppenders()
    {
      var hierarchy = (log4net.Repository.Hierarchy.Hierarchy)LogManager.GetRepository();

      // When either console appender is already in the root, nothing is added, so repeated calls
      // do not print events twice.
      if (!IsConsoleAppenderEnabled())
      {
        var patternLayout = GetPatternLayout();
        _consoleAppender = new ConsoleAppender
        {
          Layout = patternLayout,
          Name = "TiaScriptingModuleConsoleAppender",
          Threshold = log4net.Core.Level.All
        };
        // The range filter limits this appender to Debug through Warn. Because the error appender
        // takes Error and above, each event at Debug or higher appears on exactly one console
        // stream, and events below Debug reach neither.
        _consoleAppender.AddFilter(new LevelRangeFilter { LevelMin = log4net.Core.Level.Debug, LevelMax = log4net.Core.Level.Warn });
        _consoleAppender.ActivateOptions();

        _errorConsoleAppender = new ConsoleAppender
        {
          Layout = patternLayout,
          Name = "TiaScriptingModuleErrorConsoleAppender",
          Threshold = log4net.Core.Level.Error,
          Target = "Console.Error"
        };
        _errorConsoleAppender.ActivateOptions();

        hierarchy.Root.AddAppender(_consoleAppender);
        hierarchy.Root.AddAppender(_errorConsoleAppender);
        hierarchy.Configured = true;
      }
    }

    /// <summary>
    /// Matches by appender name, so any appender added to the root under one of these names also
    /// counts as enabled.
    /// </summary>
    private static bool IsConsoleAppenderEnabled()
    {
      var hierarchy = (log4net.Repository.Hierarchy.Hierarchy)LogManager.GetRepository();
      foreach (var appender in hierarchy.Root.Appenders)
      {
        if (appender.Name == "TiaScriptingModuleConsoleAppender" || appender.Name == "TiaScriptingModuleErrorConsoleAppender")
        {
          return true;
        }
      }

      return false;
    }

    /// <summary>
    /// Returns a new, activated layout on each call; the %method pattern asks log4net for caller
    /// location data.
    /// </summary>
    private static PatternLayout GetPatternLayout()
    {
      var patternLayout = new PatternLayout { ConversionPattern = "%date [%thread] %-5level %logger %method - %message%newline" };
      patternLayout.ActivateOptions();
      return patternLayout;
    }
  }
}
