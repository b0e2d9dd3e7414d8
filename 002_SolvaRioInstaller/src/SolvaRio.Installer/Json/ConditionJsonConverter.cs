/*
 * Picks the concrete ICondition class for a type name handed in by the base converter, and reads
 * the current JSON value as that class.
 */
using System.Text.Json;
using SolvaRio.Installer.Model;

namespace SolvaRio.Installer.Json;

public class ConditionJsonConverter : InferredObjectJsonConverter<ICondition>
{
	protected override ICondition ReadContent(string typeName, ref Utf8JsonReader reader, JsonSerializerOptions options)
	{
		// Names come from nameof, so renaming a class changes the JSON it accepts; an unknown name
		// becomes a StubCondition carrying an error message instead of failing the read.
		return typeName switch
		{
			nameof(FileCondition) => JsonSerializer.Deserialize<FileCondition>(ref reader, options)!,
			nameof(DriverCondition) => JsonSerializer.Deserialize<DriverCondition>(ref reader, options)!,
			nameof(FileContainsCondition) => JsonSerializer.Deserialize<FileContainsCondition>(ref reader, options)!,
			_ => new StubCondition
			{
				Message = @"Invalid condition type " + typeName + @". Your installer app is likely outdated and needs to be updated."
			}
		};
	}
}
