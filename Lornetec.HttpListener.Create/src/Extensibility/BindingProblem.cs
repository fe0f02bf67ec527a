namespace Lornetec.HttpListener.Create.Extensibility;

/// <summary>A template question whose binding the firm's settings cannot fill.</summary>
public sealed record BindingProblem
{
  /// <summary>The question's stable id.</summary>
  public required string FieldId { get; init; }

  /// <summary>The path it names.</summary>
  public required string Path { get; init; }

  /// <summary>The reason, whole: "which is not a path Create fills".</summary>
  public required string Reason { get; init; }

  /// <summary>The problem as a sentence.</summary>
  public string Problem => $"Bound to '{this.Path}', {this.Reason}.";
}
