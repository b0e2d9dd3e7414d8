/*
 * Offers a static Execute entry point that takes a product and performs no work.
 */
using SolvaRio.Installer.Model;

namespace SolvaRio.Installer;

public class ProductVerifier
{
    public static void Execute(Product product)
    { 
        
    }
}
