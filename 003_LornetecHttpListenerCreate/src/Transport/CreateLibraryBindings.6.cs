using System;
using System.Collections.Generic;
using Lornetec.HttpListener.Create.Extensibility;
using Lornetec.HttpListener.Create.Services;

namespace Lornetec.HttpListener.Create.Transport
{
	public sealed partial class CreateLibraryBindings : IDisposable
	{
		private sealed partial record ClauseBankReadRequest(
			string WordFileBase64,
			string FileName = null,
			ClauseBankSplit Split = default)
		{
			/// <summary>
			/// Declaring Split here replaces the property the record would generate for the Split
			/// parameter, so reads and writes go through the split field.
			/// </summary>
			public ClauseBankSplit Split
			{
				get { return split; }
				init { split = value; }
			}
		}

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
		private sealed record VersionsRef(string Id, int From, int To);
		private sealed record ThumbnailRef(string Id, int Version, bool Small);

		private sealed partial record ThumbnailFile
		{
			private readonly string pngBase64;

			/// <summary>
			/// Not positional, so no PngBase64 property or Deconstruct is generated; record
			/// equality still compares the private pngBase64 field.
			/// </summary>
			public ThumbnailFile(string PngBase64)
			{
				pngBase64 = PngBase64;
			}
		}
	}
}
