/*
 * Reads and writes a Product manifest as JSON with one shared options object. After reading, both
 * deserialize methods walk every module and call ResolveReferences on its file-referencing parts.
 * A Product returned from them therefore has those links set, while one read directly with
 * JsonSerializer does not.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using SolvaRio.Installer.Model;

namespace SolvaRio.Installer.Json;

public static class JsonProductSerializer
{
	/// <summary>
	/// The two converters handle the interface-typed feature and condition values, and null
	/// properties are left out when writing.
	/// </summary>
	public static JsonSerializerOptions Options { get; } = new JsonSerializerOptions
	{
		Converters =
		{
			new FeatureJsonConverter(),
			new ConditionJsonConverter()
		},
		DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
	};

	public static Task SerializeAsync(Stream stream, Product value, CancellationToken ct) =>
		JsonSerializer.SerializeAsync(stream, value, Options, ct);

	public static string Serialize(Product value) =>
		JsonSerializer.Serialize(value, Options);

	public static async Task<Product> DeserializeAsync(Stream stream, CancellationToken ct) =>
		ResolveReferences(await JsonSerializer.DeserializeAsync<Product>(stream, Options, ct));

	public static Product Deserialize(string str) =>
		ResolveReferences(JsonSerializer.Deserialize<Product>(str, Options));

	/// <summary>
	/// Covers the single Condition, each listed condition and feature that is a
	/// FileReferenceEntity, and every file in every directory; a null collection counts as empty.
	/// </summary>
	public static void ResolveReferences(Product product, Module module)
	{
		(module.Condition as FileReferenceEntity)?.ResolveReferences(product, module);
		foreach (var item in (module.Conditions ?? Enumerable.Empty<ICondition>())
					 .OfType<FileReferenceEntity>())
		{
			item.ResolveReferences(product, module);
		}

		foreach (var item in (module.Features as IEnumerable<IFeature> ?? Enumerable.Empty<IFeature>())
					 .OfType<FileReferenceEntity>())
		{
			item.ResolveReferences(product, module);
		}

		foreach (var directory in (module.Directories ?? Enumerable.Empty<Model.Directory>()))
		{
			foreach (var file in (directory.Files ?? Enumerable.Empty<Model.File>()))
			{
				file.ResolveReferences(product, module);
			}
		}
	}

	/// <summary>
	/// Mutates the product in place and returns the same instance, which lets the deserialize
	/// methods chain it.
	/// </summary>
	public static Product ResolveReferences(Product product)
	{
		foreach (var module in product.Modules ?? Enumerable.Empty<Module>())
		{
			ResolveReferences(product, module);
		}

		return product;
	}
}
