/*
 * Read-only view of a batch, exposing its rows as IClauseBankDrafted items.
 */
using System.Collections.Generic;

namespace Lornetec.HttpListener.Create.Transport;

public interface IClauseBankImported
{
    IReadOnlyList<IClauseBankDrafted> Rows { get; }
}
