using System;
using System.IO;

namespace Lornetec.HttpListener.Create.Extensibility;

/// <summary>Reads a clause bank from a file of one format.</summary>
public interface IClauseBankImporter
{
    /// <summary>The importer's id.</summary>
    string Id { get; }

    /// <summary>What a user sees the importer called.</summary>
    string Label { get; }

    /// <summary>Whether the importer reads a file of this name that starts with <paramref name="head"/>.</summary>
    bool CanRead(string fileName, ReadOnlySpan<byte> head);

    /// <summary>Reads the clause bank in <paramref name="source"/>.</summary>
    ClauseBankResult Read(Stream source, ClauseBankContext context);
}
