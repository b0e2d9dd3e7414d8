/*
 * Holds one product's ordered list of installer steps, along with the product data, icon and local
 * configuration entry that those steps read. AddStep links each step back to this flow before
 * inserting it. It returns the flow so that calls can be chained.
 */
using System.Collections.Generic;
using LocalConfiguration = SolvaRio.Installer.Model.Configuration.LocalConfiguration;

namespace SolvaRio.Installer.UI.Models;

using System.Windows.Media.Imaging;
using SolvaRio.Installer.Model;
using Product = Model.Product;

public class InstallerFlow
{
    public IReadOnlyList<IInstallerFlowStep> Steps => _steps;

    public InstallerFlowContext Context { get; }
    public string ProductCode { get; }

    public Product Product { get; set; }

    public BitmapImage Icon { get; set; }

    public LocalConfiguration.Product LocalProduct { get; set; }

    private List<IInstallerFlowStep> _steps = new List<IInstallerFlowStep>();

    public InstallerFlow(InstallerFlowContext context, string productCode)
    {
        Context = context;
        ProductCode = productCode;
    }

    public InstallerFlow AddStep<T>(T instance = null, int? position = null)
        where T : class, IInstallerFlowStep, new()
    {
        instance ??= new T();

        instance.InstallerFlow = this;

        // The position is clamped. Null or any value at or past Count appends, and zero or less
        // inserts at the front. With three steps, position 5 appends and -2 goes to index 0.
        if (position == null)
        {
            _steps.Insert(_steps.Count, instance);
        }
        else if (position <= 0)
        {
            _steps.Insert(0, instance);
        }
        else if (position < _steps.Count)
        {
            _steps.Insert((int)position, instance);
        }
        else
        {
            _steps.Insert(_steps.Count, instance);
        }

        return this;
    }
}
