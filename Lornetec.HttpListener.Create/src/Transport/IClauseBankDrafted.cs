/*
 * Read-only view of one row, with the same members as ClauseBankDrafted.
 */
namespace Lornetec.HttpListener.Create.Transport;

public interface IClauseBankDrafted
{
    int Key { get; }
    string Id { get; }
    bool Drafted { get; }
    string? Problem { get; }
    string? Error { get; }
    string? Code { get; }
}
