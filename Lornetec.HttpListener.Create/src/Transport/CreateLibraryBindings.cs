/*
 * Registers the two clause-bank request handlers on the bindings: "library.clauseBank.read" turns
 * an uploaded base64 Word file into a proposal of clauses, and "library.clauseBank.import" imports
 * the rows the caller chose from that same file. Both handlers use `_tools` through the
 * null-forgiving operator, so it must be assigned before either request arrives. Both send summary
 * counts to `Track` before returning.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Mail;
using System.Net.Sockets;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Lornetec.Docx.Format;
using Lornetec.Docx.Layout;
using Lornetec.Docx.Rendering;
using Lornetec.HttpListener.Common;
using Lornetec.HttpListener.Create.Configuration;
using Lornetec.HttpListener.Create.Extensibility;
using Lornetec.HttpListener.Create.Licensing;
using Lornetec.HttpListener.Create.Services;
using Lornetec.HttpListener.Create.Sources;
using Lornetec.WebFrame.Abstractions;
using Lornetec.WebFrame.Abstractions.Transport;
using log4net;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Logging;

namespace Lornetec.HttpListener.Create.Transport
{
    public sealed partial class CreateLibraryBindings : IDisposable
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(CreateLibraryBindings));

        private readonly TemplateCatalogue _catalogue;

        private TemplateCatalogue.Member? _library;

        private TemplateOwnerTools? _tools;

        private CreateHostContext? _libraryHost;

        private readonly FirmSettingsTools _firm;

        private const int PreviewMatters = 5;

        private static readonly TimeSpan LiveCheckWait = TimeSpan.FromSeconds(3);

        /// <summary>
        /// Maps each catalogue expression to the label shown for it, keyed by the expression
        /// string.
        /// </summary>
        private static readonly IReadOnlyDictionary<string, string> TargetWords =
            new Dictionary< string, string>
                {
                    [CreateLibraryCatalogue.Party.Expression] = "Party",
                    [CreateLibraryCatalogue.Manner.Expression] = "Manner of service",
                    [CreateLibraryCatalogue.Podium.Expression] = "Podium",
                };

        private const int MattersListed = 50;

        private const string EmailSubject = "Templates for Lornetec to migrate";

        /// <summary>
        /// Ids of the built-in importers, collected once when the type is first used.
        /// </summary>
        private static readonly string[] OwnImporters =
            CreateExtensions.BuiltIn().Importers.Importers
                .Select(importer => importer.Id)
                .ToArray();

        /// <summary>
        /// Answers the questions that read a clause bank from an uploaded Word file and import
        /// the chosen rows from it.
        /// </summary>
        private void AnswerClauseBank(ClauseBankImporterRegistry banks)
        {
            Answer<ClauseBankReadRequest>("library.clauseBank.read", (request, _) =>
            {
                // A missing split falls back to a default `ClauseBankSplit`; the import handler
                // uses the same fallback, so both requests read the file the same way when it is
                // omitted.
                var split = request.Split ?? new ClauseBankSplit();
                var proposal = _tools!.ReadClauseBank( banks, request.WordFileBase64, request.FileName, split);
                // For clauses with 2, 0 and 1 questions, "questions" is 3, while "changed" and
                // "duplicates" count clauses, not items.
                Track("ClauseBank.Read", ("split", proposal.Reader), ("clauses", proposal.Clauses.Count),
                    ("changed", proposal.Clauses.Count(clause => clause.Changes.Count > 0)),
                    ("questions", proposal.Clauses.Sum(clause => clause.Questions.Count)),
                    ("duplicates", proposal.Clauses.Count(clause => clause.Duplicate is {})));

                // The work is synchronous, so the result is wrapped in an already-completed task.
                return Task.FromResult<object>(proposal);
            });

            Answer<ClauseBankImportRequest>("library.clauseBank.import", (request, _) =>
            {
                // `Authoring` runs before any import work; the read handler does not call it.
                Authoring();

                // A null row list becomes empty, so the import still runs with nothing chosen.
                var imported = _tools!.ImportClauseBank(
                    banks, request.WordFileBase64, request.FileName, request.Split ?? new ClauseBankSplit(), request.Rows ?? Array.Empty<ClauseBankRow>());

                // "drafted" plus "failed" always equals "chosen". "notReady" is counted separately
                // by `Problem`, so a row can appear in it and in either of the other two.
                Track("ClauseBank.Imported", ("chosen", imported.Rows.Count),
                    ("drafted", imported.Rows.Count(row => row.Drafted)),
                    ("failed", imported.Rows.Count(row => !row.Drafted)),
                    ("notReady", imported.Rows.Count(row => row.Problem is {})));

                return Task.FromResult<object>(imported);
            });
        }
    }
}
