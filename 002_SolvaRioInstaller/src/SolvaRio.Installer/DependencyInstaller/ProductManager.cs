/*
 * Declares an empty public class ProductManager with no members.
 */
using System.Text.Json;
using SolvaRio.Installer.Commands;
using SolvaRio.Installer.Json;
using SolvaRio.Installer.Model;

namespace SolvaRio.Installer;

public class ProductManager
{
}
