namespace Lornetec.HttpListener.Create.Extensibility;

// One row in import-result.json importResult.confidence. AI values are Carried,
// Check, Rebuild.
public enum ImportConfidence
{
    /// <summary>
    /// Underlying values follow declaration order: Carried 0, Check 1, Rebuild 2.
    /// </summary>
    Carried,
    Check,
    Rebuild,
}
