using System.Linq;
using Lornetec.HttpListener.Create.Models;
using Lornetec.HttpListener.Create.Sources;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Abstractions;
using Microsoft.AspNetCore.Mvc.Controllers;
using Microsoft.AspNetCore.Mvc.Filters;

namespace Lornetec.HttpListener.Create.Telemetry;

/// <summary>
/// Reports refused operations from one registered result filter rather than an attribute on each
/// controller, so no controller can forget it.
/// </summary>
public sealed class RefusalTelemetry : IAsyncResultFilter
{
  public RefusalTelemetry(CreateHostContext host) => _host = host;

  public async Task OnResultExecutionAsync(ResultExecutingContext context,
      ResultExecutionDelegate next)
  {
    // Tracked before next() runs, so the refusal is reported even if writing the result fails
    // afterwards.
    if (Refusal(context.ActionDescriptor, context.Result) is { } refusal)
      _host.Telemetry.Track(refusal);
    await next().ConfigureAwait(false);
  }

  /// <summary>
  /// A refusal the controller chose to hand back, as an Op.Failed event. Null for anything that is
  /// not a CreateError carried by an object result from a controller action.
  /// </summary>
  public static TelemetryEvent? Refusal(ActionDescriptor action, IActionResult result)
  {
    // Only a CreateError carried in an ObjectResult counts; any other result, or a non-controller
    // action, reports nothing.
    if (result is not ObjectResult { Value: CreateError createError }
        || action is not ControllerActionDescriptor controller)
      return null;

    return TelemetryEvent.Of("Op.Failed",
        ("op", OpOf(controller.ControllerTypeInfo.Name)), ("code", createError.Code));
  }

  private static string OpOf(string typeName)
  {
    var name = typeName.EndsWith("Controller", StringComparison.Ordinal)
        ? typeName[..^"Controller".Length] : typeName;
    // Example: "MattersController" becomes "Matters" and then "matters". A name without the suffix
    // only loses its capital.
    return char.ToLowerInvariant(name[0]) + name[1..];
  }

  static RefusalTelemetry()
  {
    // Built with the same OpOf, so its entries match the op values that Refusal reports for
    // controllers in this assembly. Sorted ordinally.
    Ops = [.. typeof(RefusalTelemetry).Assembly.GetTypes()
        .Where(type => type is { IsAbstract: false, IsPublic: true }
            && typeof(ControllerBase).IsAssignableFrom(type))
        .Select(type => OpOf(type.Name)).Order(StringComparer.Ordinal)];
  }

  /// <summary>
  /// Every public controller's operation name, gathered from this assembly rather than typed here.
  /// </summary>
  public static readonly IReadOnlyList<string> Ops;

  private readonly CreateHostContext _host;
}
