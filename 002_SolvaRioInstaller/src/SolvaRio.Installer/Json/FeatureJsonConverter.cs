/*
 * Reads each IFeature value by matching a type name, handed in by the base converter, to one of
 * the concrete feature classes. It then deserializes the current JSON value as that class with the
 * same options. Unlike the condition converter, a name outside the list throws JsonException, so
 * one unknown feature stops the whole product from loading.
 */
using System;
using System.Text.Json;
using SolvaRio.Installer.Model;
using Type = System.Type;

namespace SolvaRio.Installer.Json;

public class FeatureJsonConverter : InferredObjectJsonConverter<IFeature>
{
	protected override IFeature ReadContent(string typeName, ref Utf8JsonReader reader, JsonSerializerOptions options)
	{
		// Each case matches a class name through nameof, so a new feature class needs its own case
		// here or manifests that name it fail to load.
		return typeName switch
		{
			nameof(ContentFeature) => JsonSerializer.Deserialize<ContentFeature>(ref reader, options)!,
			nameof(ProcessingFeature) => JsonSerializer.Deserialize<ProcessingFeature>(ref reader, options)!,
			nameof(DesktopLinkFeature) => JsonSerializer.Deserialize<DesktopLinkFeature>(ref reader, options)!,
			nameof(StartMenuLinkFeature) => JsonSerializer.Deserialize<StartMenuLinkFeature>(ref reader, options)!,
			nameof(ServiceFeature) => JsonSerializer.Deserialize<ServiceFeature>(ref reader, options)!,
			nameof(RunOnInstallFeature) => JsonSerializer.Deserialize<RunOnInstallFeature>(ref reader, options)!,
			nameof(KeepFileOnUpdateFeature) => JsonSerializer.Deserialize<KeepFileOnUpdateFeature>(ref reader, options)!,
			nameof(KeepFilesOnUpdateFeature) => JsonSerializer.Deserialize<KeepFilesOnUpdateFeature>(ref reader, options)!,
			nameof(UninstallMsiFeature) => JsonSerializer.Deserialize<UninstallMsiFeature>(ref reader, options)!,
			nameof(UninstallDesktopDeploymentFeature) => JsonSerializer.Deserialize<UninstallDesktopDeploymentFeature>(ref reader, options)!,
			nameof(GrantFolderPermissionsFeature) => JsonSerializer.Deserialize<GrantFolderPermissionsFeature>(ref reader, options)!,
			nameof(RegisterAppInstallationFeature) => JsonSerializer.Deserialize<RegisterAppInstallationFeature>(ref reader, options)!,
			_ => throw new JsonException()
		};
	}
}
