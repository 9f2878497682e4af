/*
 * Starts the WPF application as a single machine-wide instance. A named mutex decides whether this
 * process runs, or instead brings the running window forward and exits with code 1. When it runs,
 * it loads configuration through Bootstrapper, builds the main window, applies the full-screen and
 * touch or regular style settings, and shows it. A domain-wide handler logs and reports unhandled
 * exceptions, and on exit the mutex and the Bootstrapper container are disposed.
 */
#region

using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using Prirorio.Model;
using NLog;
using MessageBox = System.Windows.MessageBox;

#endregion

namespace Prirorio
{
    public partial class App
    {
        #region Fields

        private static readonly string AppId = "D676DDC41FC2446480D667FA390A35C0";
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Replaced in OnStartup by the named mutex; OnExit disposes whichever instance is held.
        /// </summary>
        private Mutex _mutex = new Mutex();

        #endregion

        #region Methods

        protected override void OnStartup(StartupEventArgs e)
        {
            // Subscribed first so that failures later in startup are still logged and reported.
            AppDomain.CurrentDomain.UnhandledException += CurrentDomainOnUnhandledException;
            Configuration configuration;
            MainWindow mainWindow;

            try
            {
                _mutex = new Mutex(false, @"Global\PrirorioClient" + AppId);

                // A zero timeout returns at once; false means another process owns the mutex, so
                // this one hands off and exits.
                if (!_mutex.WaitOne(0, false))
                {
                    TryRestoreExistingAppWindow();
                    Current.Shutdown(1);
                    return;
                }

                configuration = Bootstrapper.Configure();
            }
            catch (Exception ex)
            {
                Logger.Fatal(ex, "Initialization error");
                MessageBox.Show(ex.Message, "Initialization error", MessageBoxButton.OK, MessageBoxImage.Error);
                Current.Shutdown(1);
                return;
            }

            Logger.Trace("Creating main window");
            // Base startup runs only after the instance check and configuration have succeeded.
            base.OnStartup(e);
            mainWindow = new MainWindow();

            if (configuration.IsFullScreen)
            {
                mainWindow.WindowStyle = WindowStyle.None;
                mainWindow.WindowState = WindowState.Maximized;
                mainWindow.ResizeMode = ResizeMode.NoResize;
            }

            ApplyDynamicStyles(configuration);

            Logger.Trace("Showing main window");
            mainWindow.Show();
            Logger.Trace("Main window is shown");
        }

        private void ApplyDynamicStyles(Configuration configuration)
        {
            ResourceDictionary resourceDictionary = new ResourceDictionary();
            if (configuration.TouchScreenMode)
            {
                resourceDictionary.Source = new Uri("TouchScreenResources.xaml", UriKind.Relative);
            }
            else
            {
                resourceDictionary.Source = new Uri("RegularScreenResources.xaml", UriKind.Relative);
            }

            // Clearing first leaves exactly one style dictionary merged, so touch and regular
            // resources never mix.
            Current.Resources.MergedDictionaries.Clear();
            Current.Resources.MergedDictionaries.Add(resourceDictionary);
        }

        private void TryRestoreExistingAppWindow()
        {
            const string appTitle = "Recorder Control";

            // The lookup matches the exact title, so a window with any other caption is not found
            // and nothing is restored.
            IntPtr foundWindow = WinApi.FindWindow(null, appTitle);

            if (foundWindow != IntPtr.Zero)
            {
                //Restore found window

                var windowPlacement = new WinApi.WindowPlacement();
                // GetWindowPlacement requires Length to be set to the structure size before the
                // call.
                windowPlacement.Length = Marshal.SizeOf(windowPlacement);

                WinApi.GetWindowPlacement(foundWindow, ref windowPlacement);

                // Only a minimized window is changed, and it comes back maximized rather than at
                // its previous size.
                if (windowPlacement.ShowCmd == WinApi.ShowCommand.Minimized)
                {
                    windowPlacement.ShowCmd = WinApi.ShowCommand.Maximize;
                    WinApi.SetWindowPlacement(foundWindow, ref windowPlacement);
                }

                //Bring window to focus

                WinApi.SetForegroundWindow(foundWindow);
            }
        }

        private void CurrentDomainOnUnhandledException(
            object sender,
            UnhandledExceptionEventArgs unhandledExceptionEventArgs
        )
        {
            Logger.Fatal(unhandledExceptionEventArgs.ExceptionObject as Exception, "Unhandled error");
            MessageBox.Show("Unhandled exception", "Unhandled error", MessageBoxButton.OK, MessageBoxImage.Error);
            // When the runtime is already terminating the process, the explicit shutdown is
            // skipped.
            if (!unhandledExceptionEventArgs.IsTerminating)
            {
                Current.Shutdown(1);
            }
        }

        protected override void OnExit(ExitEventArgs e)
        {
            _mutex?.Dispose();
            Bootstrapper.Container.Dispose();
            base.OnExit(e);
        }

        #endregion
    }
}
