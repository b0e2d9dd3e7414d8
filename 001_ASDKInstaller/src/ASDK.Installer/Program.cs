/*
 * Builds a generic host that adds a default installer UI flow for two products, forces the
 * controller's product list to those same names, and runs the host as administrator.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using SolvaRio.Installer;
using SolvaRio.Installer.UI;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;


namespace VeriScan.Installer;

internal class Program
{
    public static async Task Main(string[] args) =>
        await Host.CreateDefaultBuilder(args)
            .ConfigureServices((hbc, s) => { s.PostConfigure<ControllerOptions>(PostConfigureControllerOptions); })
            .ConfigureInstallerUI(x =>
            {
                x.AddDefaultInstallerFlow("ASDK.Host");
                x.AddDefaultInstallerFlow("InstallerUI");
            })
            .Build()
            .RunAsAdminAsync();
    /// <summary>
    /// Registered through PostConfigure, so it runs after every Configure step and replaces any
    /// product list set earlier.
    /// </summary>
    private static void PostConfigureControllerOptions(ControllerOptions opt)
    {
        opt.Products = new List<string>
        {
            "ASDK.Host",
            "InstallerUI"
        };
    }
}
