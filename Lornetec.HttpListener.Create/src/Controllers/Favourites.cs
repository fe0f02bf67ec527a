using System.Collections.Generic;

namespace Lornetec.HttpListener.Create.Controllers;

/// <summary>
/// The starred templates as kept, which <c>GET /create/v1/favourites</c> returns and
/// <c>PUT</c> answers with.
/// </summary>
public sealed record Favourites(IReadOnlyList<string> TemplateIds);
