/*
 * Reads attribute metadata off enum members: the DescriptionAttribute text, or the Name of an
 * UninstallStageName attribute; each returns null when the member lacks the attribute.
 */
using SolvaRio.Installer.Commands;
using System.ComponentModel;
using System.Reflection;

namespace SolvaRio.Installer.UI;

public static class EnumDescriptionExtensions
{
    public static string? GetDescription(this Enum enumValue)
    {
        // A value with no named member, such as an undefined number, makes ToString return digits,
        // so GetMember finds nothing and First throws.
        var member = enumValue
            .GetType()
            .GetMember(enumValue.ToString())
            .First();

        var attribute = member
            .GetCustomAttribute<DescriptionAttribute>();

        return attribute?.Description;
    }


    public static string? GetUninstallStageName(this Enum enumValue)
    {
        var member = enumValue
            .GetType()
            .GetMember(enumValue.ToString())
            .First();

        var attribute = member
            .GetCustomAttribute<UninstallStageName>();

        return attribute?.Name;
    }
}
