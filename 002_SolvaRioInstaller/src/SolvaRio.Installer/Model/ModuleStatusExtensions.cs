/*
 * Decides whether one module of a product gets installed by folding several sources into one
 * ModuleStatus. The manifest status comes first. Then the module's conditions, the saved local
 * configuration and the user's choice each map to Enabled or Disabled and are merged in turn with
 * Combine, so later sources win between Enabled and Disabled while Required and Forbidden hold.
 * The driver and file-text checks answer true when they throw, and a StubCondition always counts
 * as met.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using SolvaRio.Diagnostics;
using Microsoft.Extensions.Logging;

namespace SolvaRio.Installer.Model;

public static class ModuleStatusExtensions
{
	private const int StatusMask = (int)(ModuleStatus.Enabled | ModuleStatus.Disabled);

	/// <summary>
	/// Tests the raw value without ToActualStatus, so only the exact Required or Enabled members
	/// give true.
	/// </summary>
	public static bool IsEnabled(this ModuleStatus moduleStatus)
	{
		return moduleStatus is ModuleStatus.Required or ModuleStatus.Enabled;
	}

	/// <summary>
	/// Unlike IsEnabled, this and IsDisabled normalize undefined values through ToActualStatus
	/// before testing; Forbidden counts as disabled.
	/// </summary>
	public static bool IsRequired(this ModuleStatus moduleStatus) => moduleStatus.ToActualStatus() == ModuleStatus.Required;

	public static bool IsDisabled(this ModuleStatus moduleStatus) => !moduleStatus.ToActualStatus().IsEnabled();

	/// <summary>
	/// Applies status from another module
	/// </summary>
	/// <param name="moduleStatus"></param>
	/// <param name="newStatus"></param>
	/// <returns></returns>
	public static ModuleStatus Combine(this ModuleStatus moduleStatus, ModuleStatus newStatus)
	{
		newStatus = newStatus.ToActualStatus();

		// Enabled and Disabled always take the normalized new status, Required yields only to
		// Required or Forbidden, and Forbidden or any other current value is kept. For example,
		// Enabled.Combine(Disabled) is Disabled, Required.Combine(Disabled) stays Required,
		// Required.Combine(Forbidden) is Forbidden and Forbidden.Combine(Enabled) stays Forbidden.
		if (moduleStatus == ModuleStatus.Required && (newStatus == ModuleStatus.Required || newStatus == ModuleStatus.Forbidden) ||
		    moduleStatus == ModuleStatus.Enabled || moduleStatus == ModuleStatus.Disabled)
		{
			return newStatus;
		}

		return moduleStatus;
	}

	/// <summary>
	/// A value that is not a named member keeps only the bits it shares with Disabled; named
	/// members pass through unchanged.
	/// </summary>
	public static ModuleStatus ToActualStatus(this ModuleStatus status)
	{
		if (!Enum.IsDefined(typeof(ModuleStatus), status))
		{
			// invalid value
			status &= ModuleStatus.Disabled;
		}

		return status;
	}

	/// <summary>
	/// Returns null when no manifest module has this code, and throws when userOptions is null.
	/// Each pass below feeds only Enabled or Disabled into Combine, so a Required or Forbidden
	/// manifest status comes out unchanged, and for Enabled or Disabled the last pass that has a
	/// value decides. The explanation is rewritten only when a pass flips Disabled to Enabled or
	/// back, so a pass that agrees keeps the earlier wording.
	/// </summary>
	public static HandlerOptionsModule? EvaluateHandlerOptionModule(this string moduleCode, Product product, LocalConfiguration.Product? localProduct, HandlerOptions userOptions,
		ILogger? logger, ProcessType type)
	{
		if (userOptions == null)
		{
			throw new ArgumentNullException(nameof(userOptions), @"HandlerOptions must be initialized");
		}

		var productManifestModule = product.Modules.FirstOrDefault(m => m.Code == moduleCode);
		if (productManifestModule == null)
		{
			logger?.LogWarning("Module with code " + moduleCode + " hasn't been found in the product's manifest");
			return null;
		}

		var calculatedModuleStatus = productManifestModule.Status.ToActualStatus();
		var moduleStatusExplanation = calculatedModuleStatus switch
		{
			ModuleStatus.Required => "The module is required",
			ModuleStatus.Forbidden => "The module installation is forbidden",
			ModuleStatus.Enabled => "The module is enabled by default. You can disable it if it's not needed.",
			_ => "The module is disabled by default. You can enable it if needed."
		};

		logger?.LogInformation($@"Module {moduleCode}: status from manifest - {calculatedModuleStatus}");
		// pass 1: module conditions in manifest
		var conditionEvaluation = EvaluateModuleConditions(productManifestModule, product, userOptions, logger, type);
		// Null means the module has no conditions and this pass is skipped; true maps to Enabled
		// and false to Disabled.
		if (conditionEvaluation != null)
		{
			logger?.LogInformation($@"Module {moduleCode}: condition has been met, status BEFORE attempt to change - {calculatedModuleStatus}");
			var evaluatedConditionStatus = conditionEvaluation.Value ? ModuleStatus.Enabled : ModuleStatus.Disabled;

			if (evaluatedConditionStatus == ModuleStatus.Enabled && calculatedModuleStatus == ModuleStatus.Disabled)
			{
				moduleStatusExplanation = "The module has been enabled by conditions. You can disable it if it's not needed.";
			}
			else if (evaluatedConditionStatus == ModuleStatus.Disabled && calculatedModuleStatus == ModuleStatus.Enabled)
			{
				moduleStatusExplanation = "The module has been disabled by conditions. You can enable it if needed.";
			}

			calculatedModuleStatus = calculatedModuleStatus.Combine(evaluatedConditionStatus);
			logger?.LogInformation($@"Module {moduleCode}: condition has been met, status AFTER attempt to change - {calculatedModuleStatus}");
		}
		// pass 2: module status in local config
		if (localProduct != null)
		{
			// A code missing from the saved configuration, or a null Modules map, leaves the
			// status from the earlier passes; a saved true maps to Enabled.
			if (localProduct.Modules?.ContainsKey(moduleCode) ?? false)
			{
				var previousModuleValue = localProduct.Modules.First(x => x.Key == moduleCode).Value;
				logger?.LogInformation($@"Module {moduleCode}: has been found in local configuration with value - {previousModuleValue}, status BEFORE attempt to change - {calculatedModuleStatus}");
				var evaluatedPreviousOptionStatus = previousModuleValue ? ModuleStatus.Enabled : ModuleStatus.Disabled;

				if (evaluatedPreviousOptionStatus == ModuleStatus.Enabled && calculatedModuleStatus == ModuleStatus.Disabled)
				{
					moduleStatusExplanation = "The module has been enabled by previous installation options. You can disable it if it's not needed.";
				}
				else if (evaluatedPreviousOptionStatus == ModuleStatus.Disabled && calculatedModuleStatus == ModuleStatus.Enabled)
				{
					moduleStatusExplanation = "The module has been disabled by previous installation options. You can enable it if needed.";
				}

				calculatedModuleStatus = calculatedModuleStatus.Combine(evaluatedPreviousOptionStatus);
				logger?.LogInformation($@"Module {moduleCode}: has been found in local configuration with value - {previousModuleValue}, status AFTER attempt to change - {calculatedModuleStatus}");
			}
			else
			{
				logger?.LogInformation($@"Module {moduleCode}: has NOT been found in local configuration, keep previous value {calculatedModuleStatus}");
			}
		}

		// pass 3: module options by user
		var option = userOptions.Modules.FirstOrDefault(x => x.ModuleCode == moduleCode);
		// Only the first user option with this code counts; as the last pass it overrides
		// conditions and saved values, but it cannot change Required or Forbidden.
		if (option != null)
		{
			logger?.LogInformation($@"Module {moduleCode}: attempt to change module status by user, status BEFORE - {calculatedModuleStatus}");
			var evaluatedUserOptionStatus = option.IsEnabled ? ModuleStatus.Enabled : ModuleStatus.Disabled;
			if (evaluatedUserOptionStatus == ModuleStatus.Enabled && calculatedModuleStatus == ModuleStatus.Disabled)
			{
				moduleStatusExplanation = "The module has been enabled by user selection";
			}
			else if (evaluatedUserOptionStatus == ModuleStatus.Disabled && calculatedModuleStatus == ModuleStatus.Enabled)
			{
				moduleStatusExplanation = "The module has been disabled by user selection";
			}

			calculatedModuleStatus = calculatedModuleStatus.Combine(evaluatedUserOptionStatus);
			logger?.LogInformation($@"Module {moduleCode}: attempt to change module status by user, status AFTER - {calculatedModuleStatus}");
		}

		logger?.LogInformation($@"Module {moduleCode}: eventual module status - {calculatedModuleStatus}");
		// IsEnabled is true only for Required or Enabled, so a Forbidden module always comes out
		// disabled.
		return new HandlerOptionsModule
		{
			ModuleCode = moduleCode,
			IsEnabled = IsEnabled(calculatedModuleStatus),
			CalculatedModuleStatus = calculatedModuleStatus,
			ModuleStatusExplanation = moduleStatusExplanation
		};
	}

	/// <summary>
	/// A single Condition takes precedence and the Conditions list is then ignored. Otherwise every
	/// listed condition must hold, and evaluation stops at the first false one.
	/// </summary>
	private static bool? EvaluateModuleConditions(Module module, Product product, HandlerOptions options, ILogger? logger, ProcessType type)
	{
		if (module.Condition == null && (module.Conditions?.Count ?? 0) == 0)
		{
			return null;
		}

		if (module.Condition != null)
		{
			return EvaluateModuleCondition(module, product, options, module.Condition, type, logger);
		}

		foreach (var condition in module.Conditions!)
		{
			var conditionTest = EvaluateModuleCondition(module, product, options, condition, type, logger);
			if (!conditionTest)
			{
				return false;
			}
		}

		return true;
	}

	/// <summary>
	/// Dispatches on the runtime type to the typed overloads below. A StubCondition, which the JSON
	/// converter creates for unknown names, counts as met, and any other unlisted type throws
	/// NotImplementedException.
	/// </summary>
	[SuppressMessage("ReSharper", "ExceptionNotDocumented")]
	private static bool EvaluateModuleCondition(Module module, Product product, HandlerOptions options, ICondition condition, ProcessType type, ILogger? logger) =>
		condition switch
		{
			FileCondition fileCondition => EvaluateModuleCondition(module, product, options, fileCondition, type, logger),
			DriverCondition driverCondition => EvaluateModuleCondition(module, product, options, driverCondition, type, logger),
			FileContainsCondition fileContainsCondition => EvaluateModuleCondition(module, product, options, fileContainsCondition, type, logger),
			StubCondition => true,
			_ => throw new NotImplementedException()
		};

	/// <summary>
	/// The target path is expanded by ProductHandler.InterpolateString first. For Install the
	/// condition holds when the file is missing or its SHA-1 string differs from the packed file's
	/// hash; for other process types it holds when the file exists.
	/// </summary>
	private static bool EvaluateModuleCondition(Module module, Product product, HandlerOptions options, FileCondition condition, ProcessType type, ILogger? logger)
	{
		var fileInfo = new FileInfo(ProductHandler.InterpolateString(module, product, options, condition.TargetPath));
		return type switch
		{
			ProcessType.Install =>
				// install then override by packed version if not exists or has different hash 
				!fileInfo.Exists || fileInfo.GetSHA1String() != condition.File.Hash,
			_ =>
				// uninstall then not remove altered files
				fileInfo.Exists
		};
	}

	/// <summary>
	/// Holds when the device's driver is not installed at the minimal version; if the check throws,
	/// a warning is logged and the condition counts as met.
	/// </summary>
	private static bool EvaluateModuleCondition(Module module, Product product, HandlerOptions options, DriverCondition condition, ProcessType type, ILogger? logger)
	{
		try
		{
			return !DriverUtils.IsDriverInstalled(condition.DeviceId, condition.MinimalVersion);
		}
		catch (Exception ex)
		{
			logger?.LogWarning(ex, @"Error test driver list");
		}

		return true;
	}

	/// <summary>
	/// Uses condition.Path as given, without interpolation. Holds when the file exists and either
	/// no text is set or the content contains it, ignoring case; reading errors are logged and
	/// count as met.
	/// </summary>
	private static bool EvaluateModuleCondition(Module module, Product product, HandlerOptions options, FileContainsCondition condition, ProcessType type, ILogger? logger)
	{
		if (type == ProcessType.Uninstall)
		{
			// the check is skipped when uninstalling
			return true;
		}
		try
		{
			return System.IO.File.Exists(condition.Path)
				   && (string.IsNullOrEmpty(condition.TextInFile)
				       || System.IO.File.ReadAllText(condition.Path).Contains(condition.TextInFile, StringComparison.InvariantCultureIgnoreCase));
		}
		catch (Exception ex)
		{
			logger?.LogWarning(ex, @"Error checking file presence");
		}

		return true;
	}
}
