using System.Text.Json.Serialization;

namespace Lornetec.HttpListener.Create.Services;

/// <summary>
/// Firm's Microsoft sign-in surface: the Entra tenant the firm signs in with. Its identifiers
/// describe the FIRM's tenant. Immutable wire shape.
/// </summary>
/// <param name="TenantId">The firm's Entra tenant id (GUID), copied from their Microsoft Entra admin centre.</param>
/// <param name="Domain">The verified domain the firm signs in with, e.g. <c>firm.example</c>.</param>
/// <param name="SignedInAs">The signed-in user, e.g. <c>user@firm.example</c>.</param>
public sealed record FirmMyOrganisation(
    [property: JsonPropertyName("tenant_id")] string TenantId,
    [property: JsonPropertyName("domain")] string Domain,
    [property: JsonPropertyName("signed_in_as")] string SignedInAs);
