/*
 * Holds the request shapes for clause bank reads and imports and for template, region, publish,
 * retire, version and thumbnail calls, as private records nested in the bindings.
 */
using System;
using System.Collections.Generic;
using Lornetec.HttpListener.Create.Extensibility;
using Lornetec.HttpListener.Create.Services;

namespace Lornetec.HttpListener.Create.Transport
{
	public sealed partial class CreateLibraryBindings : IDisposable
	{
		/// <summary>
		/// The clause bank's reading request. The Word file rides in as base 64.
		/// </summary>
		private sealed partial record ClauseBankReadRequest(
			string WordFileBase64,
			string FileName = null,
			ClauseBankSplit Split = default);

		/// <summary>
		/// Unlike the read request, FileName and Split have no defaults here, and Rows carries the
		/// rows to import.
		/// </summary>
		private sealed record ClauseBankImportRequest(
			string WordFileBase64,
			string FileName,
			ClauseBankSplit Split,
			IReadOnlyList<ClauseBankRow> Rows);

		private sealed record TemplateRef(string Id);
		private sealed record RegionRef(string Id, string RegionId);
		private sealed record PublishRequest(
			string Id,
			string MustUpdate,
			string Notes,
			string GateReason = null);
		private sealed record RetireRequest(string Id, string SupersededBy);
		private sealed record VersionRef(string Id, int Version);
		/// <summary>
		/// From and To are two version numbers of one template.
		/// </summary>
		private sealed record VersionsRef(string Id, int From, int To);
		private sealed record ThumbnailRef(string Id, int Version, bool Small);
	}
}
