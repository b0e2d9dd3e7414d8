/*
 * Serializes values of an abstract type T as a two-property envelope and reads them back. Write
 * emits the runtime type's short name under Type and the object under Content, serializing with
 * the runtime type so that the derived properties are included. Read walks the envelope token by
 * token and keeps the type name. It then hands the reader to ReadContent, which a derived class
 * implements to build the concrete object from that name. Property names are matched
 * case-insensitively, and any other property is skipped.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SolvaRio.Installer.Json;

/// <summary>
/// Writes an object of an abstract type together with the name of its concrete type:
/// <c>{"Type":"ContentFeature","Content":{...}}</c>; on reading the derived converter creates the object from the type name.
/// </summary>
public abstract class InferredObjectJsonConverter<T> : JsonConverter<T> where T : class
{
	private const string TypePropertyName = "Type";
	private const string ContentPropertyName = "Content";

	protected abstract T ReadContent(string typeName, ref Utf8JsonReader reader, JsonSerializerOptions options);

	public override T? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
	{
		if (reader.TokenType == JsonTokenType.Null)
		{
			return null;
		}

		if (reader.TokenType != JsonTokenType.StartObject)
		{
			throw new JsonException($"Object expected for {typeof(T).Name}");
		}

		string? typeName = null;
		T? result = null;

		while (reader.Read() && reader.TokenType != JsonTokenType.EndObject)
		{
			if (reader.TokenType != JsonTokenType.PropertyName)
			{
				throw new JsonException($"Property expected for {typeof(T).Name}");
			}

			var propertyName = reader.GetString();
			reader.Read();

			if (string.Equals(propertyName, TypePropertyName, StringComparison.OrdinalIgnoreCase))
			{
				typeName = reader.GetString();
			}
			else if (string.Equals(propertyName, ContentPropertyName, StringComparison.OrdinalIgnoreCase))
			{
				// Type must come earlier in the object, because the content is parsed in one
				// forward pass.
				if (typeName == null)
				{
					throw new JsonException($"Type name of {typeof(T).Name} must precede its content");
				}

				// The position is recorded so the code can tell whether ReadContent advanced the
				// reader at all.
				var consumed = reader.BytesConsumed;
				result = ReadContent(typeName, ref reader, options);
				if (reader.BytesConsumed == consumed)
				{
					// the content of an unknown type has not been read
					reader.Skip();
				}
			}
			else
			{
				reader.Skip();
			}
		}

		// A missing Content, or one left unread for an unknown type, ends in an exception, so Read
		// returns null only for a JSON null.
		return result ?? throw new JsonException($"Content of {typeof(T).Name} is missing");
	}

	public override void Write(Utf8JsonWriter writer, T value, JsonSerializerOptions options)
	{
		writer.WriteStartObject();
		writer.WriteString(TypePropertyName, value.GetType().Name);
		writer.WritePropertyName(ContentPropertyName);
		JsonSerializer.Serialize(writer, value, value.GetType(), options);
		writer.WriteEndObject();
	}
}
