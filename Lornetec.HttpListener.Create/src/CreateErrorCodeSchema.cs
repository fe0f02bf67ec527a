namespace Lornetec.HttpListener.Create;

using System.Text.Json.Nodes;
using Microsoft.AspNetCore.OpenApi;
using Microsoft.OpenApi;
using Lornetec.HttpListener.Create.Models;

/// <summary>
/// Publishes the available <c>code</c> values of a <see cref="CreateError"/> as an
/// enumerated schema in the generated API description.
/// </summary>
/// <remarks>
/// Only this service's own codes are listed; licensing's own codes pass through unlisted.
/// </remarks>
internal static class CreateErrorCodeSchema
{
    /// <summary>Registers error-code value checking on <paramref name="options"/>.</summary>
    public static void AddTo(OpenApiOptions options) => options.AddDocumentTransformer((document, _, _) =>
    {
        // A generated document may have no components or schema map yet; both are created so the
        // entry below can be added.
        document.Components ??= new OpenApiComponents();
        document.Components.Schemas ??= new Dictionary<string, IOpenApiSchema>();

        // Assigned by key, so running the transformer again replaces the schema rather than adding
        // a second.
        document.Components.Schemas["CreateErrorCode"] = new OpenApiSchema
        {
            Type = JsonSchemaType.String,
            Description =
                "Every CreateError code the listener sends, so the pane's recovery table is " +
                "checked against it. Licensing's own codes pass through unlisted.",
            Enum = new List<JsonNode>(CreateErrorCodes.All.Select(code => (JsonNode)JsonValue.Create(code)!)),
        };

        return Task.CompletedTask;
    });
}
