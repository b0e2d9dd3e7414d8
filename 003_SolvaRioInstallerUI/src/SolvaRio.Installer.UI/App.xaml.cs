/*
 * Hosts a WPF user interface inside a generic host. StartAsync starts a dedicated STA thread that
 * creates the WPF Application, merges shared resource dictionaries and runs its dispatcher loop,
 * then returns at once so the host keeps starting. On WPF startup it stops the host if another
 * process with the same name is running. Otherwise it shows the splash window, waits for the
 * controller to load installers for the configured channel, and then shows the shell window
 * modally. UI failures and the WPF Exit event both end in StopApplication, so the host and the UI
 * shut down together.
 */
using SolvaRio.Installer.UI.Controllers;
using SolvaRio.Installer.UI.Views;
using SolvaRio.Installer.UI.ViewModels;
using SolvaRio.Installer.UI.Models.Messages;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Effects;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using SolvaRio.Installer.UI.Models;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Diagnostics;
using System.Reflection;
using System.Windows.Threading;

namespace SolvaRio.Installer.UI;


public class App : IHostedService
{
    private readonly IServiceProvider _serviceProvider;
    private Thread? _uiThread;
    private System.Windows.Application? _app;
    private readonly IHostApplicationLifetime _applicationLifetime;

    ILogger<App> _logger;


    // Import SwitchToThisWindow from user32.dll to display the active instance
    [DllImport("user32.dll")]
    public static extern void SwitchToThisWindow(nint hWnd, bool fAltTab);

    public App(IServiceProvider serviceProvider, ILogger<App> logger, IHostApplicationLifetime applicationLifetime)
    {
        _serviceProvider = serviceProvider;
        _logger = logger;
        _applicationLifetime = applicationLifetime;
    }

    /// <summary>
    /// Only starts the UI thread and returns a completed task; the host does not wait for any
    /// window to open or close.
    /// </summary>
    public Task StartAsync(CancellationToken cancellationToken)
    {
        RunUIThread();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Shutdown is driven from the UI side, where OnExit and the catch blocks call StopApplication,
    /// so nothing is done here.
    /// </summary>
    public Task StopAsync(CancellationToken cancellationToken)
    {
        return Task.CompletedTask;
    }

    private void RunUIThread()
    {
        try
        {
            _uiThread = new Thread(() =>
            {
                try
                {
                    // Creating the Application sets Application.Current, which ConfigureResources
                    // and OnStartup rely on, so this must happen on this thread before them.
                    _app = new System.Windows.Application();
                    ConfigureResources();
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, ex.Message);
                    _applicationLifetime.StopApplication();
                }

                // Handlers are attached before Run because Run is what raises Startup.
                _app.Startup += OnStartup;
                _app.DispatcherUnhandledException += OnUnhandledException;

                try
                {
                    _app.Exit += OnExit;
                    // Run blocks this thread for the lifetime of the UI and returns after Exit has
                    // fired.
                    _app.Run();
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, ex.Message);
                    _applicationLifetime.StopApplication();
                }
            })
            {
                // A background thread does not keep the process alive once the host ends.
                IsBackground = true,
                Name = "InstallerUIThread",
                Priority = ThreadPriority.Highest
            };
            // WPF windows require a single-threaded apartment, and the apartment state must be set
            // before Start.
            _uiThread.SetApartmentState(ApartmentState.STA);
            _uiThread.Start();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, ex.Message);
            _applicationLifetime.StopApplication();
        }
    }

    /// <summary>
    /// Returns true when no other process with this process name exists. When one is found, its
    /// main window is brought to the front and false is returned at the first match.
    /// </summary>
    private static bool CheckAlreadyRunning()
    {
        Process current = Process.GetCurrentProcess();
        Process[] processes = Process.GetProcessesByName(current.ProcessName);

        // Loop through the running processes with the same name
        foreach (Process process in processes)
        {
            // Ignore the current process
            if (process.Id != current.Id)
            {
                // Switch to the other instance's window.
                SwitchToThisWindow(process.MainWindowHandle, true);
                return false;
            }
        }

        // No other instance was found.
        return true;
    }

    /// <summary>
    /// This is async void because it is an event handler; exceptions thrown after the await still
    /// resume inside the surrounding try and are caught there.
    /// </summary>
    private async void OnStartup(object s, StartupEventArgs args)
    {
        try
        {
            //Check for multiple instance
            if (!CheckAlreadyRunning())
            {
                _applicationLifetime.StopApplication();
                return;
            }

            var splash = _serviceProvider.GetRequiredService<SplashScreenWindow>();
            splash.Show();

            var controller = _serviceProvider.GetRequiredService<IController>();
            await controller.InitInstallersAsync(channel: Settings.DefaultChannel, CancellationToken.None);

            // Initialization may have led to StopApplication being called; in that case the shell
            // window is not shown.
            if (!_applicationLifetime.ApplicationStopping.IsCancellationRequested)
            {
                splash.Hide();
                System.Windows.Application.Current.MainWindow = _serviceProvider.GetRequiredService<ShellWindow>();
                // ShowDialog keeps this handler waiting in a nested message loop until the shell
                // window is closed.
                System.Windows.Application.Current.MainWindow.ShowDialog();
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, ex.Message);
            _applicationLifetime.StopApplication();
        }
    }

    private void OnUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        try
        {
            Exception? ex;
            // Exceptions from reflection-invoked code arrive wrapped in TargetInvocationException,
            // so the inner exception is logged when there is one.
            if (e.Exception is TargetInvocationException)
            {
                ex = e.Exception.InnerException ?? e.Exception;
            }
            else
            {
                ex = e.Exception;
            }

            _logger.LogError(ex, ex.Message);
            // Marking the exception handled keeps the dispatcher and the UI running instead of
            // terminating the application.
            e.Handled = true;
        }
        catch (Exception ex1)
        {
            _logger.LogError(ex1, ex1.Message);
        }
    }

    private void OnExit(object sender, EventArgs e)
    {
        try
        {
            _applicationLifetime.StopApplication();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, ex.Message);
        }
    }

    /// <summary>
    /// Each dictionary is loaded from this assembly through a pack URI built from the assembly's
    /// name. When keys collide, dictionaries merged later take precedence in lookups.
    /// </summary>
    private void ConfigureResources()
    {
        ResourceDictionary dictionary;
        dictionary = new ResourceDictionary
        {
            Source = new Uri("pack://application:,,,/" + Assembly.GetAssembly(GetType())!.GetName().Name + ";component/Resources/Colors.xaml", UriKind.Absolute)
        };
        System.Windows.Application.Current.Resources.MergedDictionaries.Add(dictionary);


        dictionary = new ResourceDictionary
        {
            Source = new Uri("pack://application:,,,/" + Assembly.GetAssembly(GetType())!.GetName().Name + ";component/Resources/Icons.xaml", UriKind.Absolute)
        };

        System.Windows.Application.Current.Resources.MergedDictionaries.Add(dictionary);

        dictionary = new ResourceDictionary
        {
            Source = new Uri("pack://application:,,,/" + Assembly.GetAssembly(GetType())!.GetName().Name + ";component/Resources/Styles.xaml", UriKind.Absolute)
        };

        System.Windows.Application.Current.Resources.MergedDictionaries.Add(dictionary);
    }
}
