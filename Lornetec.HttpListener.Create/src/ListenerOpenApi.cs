using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http.Json;
using Microsoft.AspNetCore.OpenApi;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.OpenApi;

namespace Lornetec.HttpListener.Create;

/// <summary>
/// The listener's OpenAPI description, built at startup from the same JSON
/// options the responses are serialized with.
///
/// Nullability follows the JSON rather than the types: a property that is
/// omitted when null is optional, one that is always written is required.
/// The document is fixed up after the emitter has built it.
/// </summary>
public static class ListenerOpenApi
{
	public const string DocumentName = "openapi";

	private const string OmittedWhenNull = "x-omitted-when-null";

	public static IServiceCollection AddListenerOpenApi(
		this IServiceCollection services,
		string title,
		Action<JsonSerializerOptions> configureJson)
	{
		// Whether these options leave nulls out decides which properties are
		// optional.
		JsonSerializerOptions written = new();
		// configureJson runs twice, here and for the HTTP options, so it must set the same options
		// both times or the document and the responses disagree.
		configureJson(written);

		// The same options the responses are serialized with — so the document
		// is the service.
		services.ConfigureHttpJsonOptions(options => configureJson(options.SerializerOptions));

		return services.AddOpenApi(DocumentName, options =>
		{
			options.AddSchemaTransformer((schema, context, _) =>
			{
				if (context.JsonTypeInfo.Kind == JsonTypeInfoKind.Object)
				{
					// The properties with a condition of their own on whether
					// they are written; the document transformer reads and
					// removes this mark.
					JsonNode[] omitted = context.JsonTypeInfo.Properties
						.Where(property => property.ShouldSerialize is not null)
						.Select(property => (JsonNode)property.Name)
						.ToArray();
					if (omitted.Length > 0)
					{
						schema.Extensions ??= new Dictionary<string, IOpenApiExtension>();
						schema.Extensions[OmittedWhenNull] = new JsonNodeExtension(new JsonArray(omitted));
					}
				}
				return Task.CompletedTask;
			});

			options.AddDocumentTransformer((document, _, _) =>
			{
				document.Info.Title = title;
				document.Info.Version = "v1";

				foreach (IOpenApiSchema schema in document.Components?.Schemas?.Values ?? [])
					Walk(schema, new AsWritten(written.DefaultIgnoreCondition == JsonIgnoreCondition.WhenWritingNull), []);
				return Task.CompletedTask;
			});
		});
	}

	public static void MapListenerOpenApi(this WebApplication app, string prefix)
	{
		// The document's name is the last segment of the path.
		app.MapOpenApi(prefix.TrimEnd('/') + "/{documentName}.json");
	}

	private static void Walk(IOpenApiSchema schema, AsWritten rules, HashSet<OpenApiSchema> seen)
	{
		// References and schemas already fixed are skipped, so a schema reachable twice, or
		// through itself, is fixed once and the walk ends.
		if (schema is not OpenApiSchema object_ || !seen.Add(object_))
			return;

		Fix(object_, rules);
		foreach (IOpenApiSchema property in object_.Properties?.Values ?? [])
			Walk(property, rules, seen);
		Walk(object_.Items, rules, seen);
		Walk(object_.AdditionalProperties, rules, seen);
		foreach (IOpenApiSchema member in (object_.OneOf ?? []).Concat(object_.AnyOf ?? []).Concat(object_.AllOf ?? []))
			Walk(member, rules, seen);
	}

	private static void Fix(OpenApiSchema schema, AsWritten rules)
	{
		// A number that may also be read from a string is described as just
		// the number, without the string's pattern.
		if (schema.Type is { } type && type.HasFlag(JsonSchemaType.String) &&
			(type.HasFlag(JsonSchemaType.Integer) || type.HasFlag(JsonSchemaType.Number)))
		{
			// integer | string becomes integer and loses its pattern.
			schema.Type = type & ~JsonSchemaType.String;
			schema.Pattern = null;
		}

		// What each property really does with null.
		HashSet<string> omitted = new(StringComparer.Ordinal);
		if (schema.Extensions?.Remove(OmittedWhenNull, out IOpenApiExtension? extension) == true &&
			extension is JsonNodeExtension { Node: JsonArray names })
		{
			omitted.UnionWith(names.Select(name => name!.GetValue<string>()));
		}

		if (schema.Properties is not { Count: > 0 } properties)
			return;

		schema.Required ??= new HashSet<string>(StringComparer.Ordinal);
		// Keys are copied because a oneOf property may be replaced in the dictionary below, which
		// would break a live enumeration.
		foreach (string name in properties.Keys.ToList())
		{
			IOpenApiSchema sub = properties[name];

			// A nullable property carries Null in its type, or appears as a
			// oneOf with a null member.
			bool nullable = sub is OpenApiSchema { Type: { } flags } && flags.HasFlag(JsonSchemaType.Null);
			bool isOneOf = sub is OpenApiSchema { OneOf.Count: > 1 } one &&
				one.OneOf.Any(each => each is OpenApiSchema { Type: JsonSchemaType.Null });

			// An omitted null never appears on the wire, so the property becomes optional and
			// loses its null: string | null becomes string, not required.
			if ((rules.NullsLeftOut || omitted.Contains(name)) && (nullable || isOneOf))
			{
				schema.Required.Remove(name);
				if (nullable)
				{
					((OpenApiSchema)sub).Type = ((OpenApiSchema)sub).Type!.Value & ~JsonSchemaType.Null;
				}
				else
				{
					IList<IOpenApiSchema> members = ((OpenApiSchema)sub).OneOf!;
					members.Remove(members.First(each => each is OpenApiSchema { Type: JsonSchemaType.Null }));
					// oneOf of [ref, null] becomes the ref itself, with no one-member wrapper.
					if (members.Count == 1)
						properties[name] = members[0];
				}
			}
			else
				schema.Required.Add(name);
		}
	}

	private sealed record AsWritten(bool NullsLeftOut);
}
