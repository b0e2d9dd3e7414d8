/*
 * Extension methods that assemble the installer host. They register the WPF hosted service, the
 * windows, the view models and the progress reporter as singletons, hook in logging and the
 * installer controllers, and write the release channel from the command line into the static
 * Settings. RunAsAdminAsync decides between running the host and relaunching the executable
 * elevated. Only a process started with "--elevated" runs the host.
 */
using System.Diagnostics;
using CommunityToolkit.Mvvm.Messaging;
using SolvaRio.Installer.UI.Controllers;
using SolvaRio.Installer.UI.Models;
using SolvaRio.Installer.UI.Models.Messages;
using SolvaRio.Installer.UI.ViewModels;
using SolvaRio.Installer.UI.Views;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using System.Reflection;

namespace SolvaRio.Installer.UI;

public static class HostBuilderExtensions
{
    public static IServiceCollection ConfigureInstallerFlow(this IServiceCollection services,
        Action<InstallerFlowContext>? action = null)
    {
        // One context instance is registered and then handed to the callback, so settings made in
        // the callback are the ones consumers resolve.
        var flowContext = new InstallerFlowContext();
        services.AddSingleton(flowContext);
        action?.Invoke(flowContext);
        return services;
    }




    public static IHostBuilder ConfigureInstallerUI(this IHostBuilder builder, Action<InstallerFlowContext>? action = null)
    {
        return builder.ConfigureServices(services =>
        {
            services.AddHostedService<App>()
                .AddSingleton<ShellWindow>()
                .AddSingleton<SplashScreenWindow>()
                .AddSingleton<ApplicationViewModel>()
                .AddSingleton<InstallerFlowWindow>()
                .AddSingleton<InstallerFlowViewModel>()
                .AddSingleton<IProductHandlerProgress, ProductHandlerUIProgress>()
                .ConfigureInstallerFlow(action);
        })
        .ConfigureSerilogLogging(true)
        .ConfigureInstaller(cfg =>
        {
            cfg.UseController<InstallerController>()
               .UseLicenseController<Controllers.LicenseController>();
        })
        .SetDefaultChannel();
    }

    /// <summary>
    /// Runs when the builder is configured. For args "app.exe --channel beta", index is 1 and
    /// length 3 is at least index + 2, giving "beta". A trailing "--channel" with no value falls
    /// back to "primary".
    /// </summary>
    public static IHostBuilder SetDefaultChannel(this IHostBuilder hostBuilder)
    {
        string[] args = Environment.GetCommandLineArgs();
        var index = Array.IndexOf(args, "--channel");
        if (index > -1 && args.Length >= index + 2)
        {
            Settings.DefaultChannel = args[index + 1];
        }
        else
        {
            Settings.DefaultChannel = "primary";
        }
        return hostBuilder;
    }

    public static async Task RunAsAdminAsync(this IHost host)
    {
        // Without the flag this process only starts an elevated copy and returns, never running
        // the host itself.
        bool isElevated = Environment.GetCommandLineArgs().Contains("--elevated");
        if (!isElevated)
        {
            Elevate();
        }
        else
        {
            await host.RunAsync();
        }
    }

    private static void Elevate()
    {
        try
        {
            // Prefers the running module's path. It falls back to the entry assembly's name plus
            // ".exe" in the base directory when that path is empty or missing on disk.
            var exeName = Process.GetCurrentProcess()?.MainModule?.FileName;
            var dir = Path.Combine(AppContext.BaseDirectory);
            var name = Assembly.GetEntryAssembly()!.GetName().Name + ".exe";
            exeName = !string.IsNullOrWhiteSpace(exeName) && File.Exists(exeName) ? exeName : Path.Combine(dir, name);

            using Process p = new Process()
            {
                StartInfo =
                        {
                            FileName = exeName,
                            WorkingDirectory = dir,
                            UseShellExecute = true,
                            CreateNoWindow = false,
                            Verb = "runas",
                        },
                EnableRaisingEvents = true

            };
            // Skip(1) drops the executable path. The original arguments are forwarded and
            // "--elevated" is appended, so the new process runs the host instead of relaunching
            // again.
            foreach (var argument in Environment.GetCommandLineArgs().Skip(1).Append("--elevated"))
                p.StartInfo.ArgumentList.Add(argument);

            p.Start();
        }
        catch (System.ComponentModel.Win32Exception ex)
        {
            // On a Win32 error from the shell launch, the same executable is started again with
            // the same arguments but with UseShellExecute turned off.
            var exeName = Process.GetCurrentProcess()?.MainModule?.FileName;
            var dir = Path.Combine(AppContext.BaseDirectory);
            var name = Assembly.GetEntryAssembly()!.GetName().Name + ".exe";
            exeName = !string.IsNullOrWhiteSpace(exeName) && File.Exists(exeName) ? exeName : Path.Combine(dir, name);

            using Process p = new Process()
            {
                StartInfo =
                        {
                            FileName = exeName,
                            WorkingDirectory = dir,
                            UseShellExecute = false,
                            CreateNoWindow = false,
                            Verb = "runas",
                        },
                EnableRaisingEvents = true

            };
            foreach (var argument in Environment.GetCommandLineArgs().Skip(1).Append("--elevated"))
                p.StartInfo.ArgumentList.Add(argument);

            p.Start();
        }
        catch (Exception ex)
        {
            // Any other failure is written to the console and rethrown to the caller of
            // RunAsAdminAsync.
            Console.WriteLine(ex);
            throw;
        }
    }


}
