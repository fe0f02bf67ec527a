/*
 * Concrete transport classes implement the ICreate* contracts as plain settable properties, and
 * some carry static From factories that convert internal configuration, catalogue, licensing, sync
 * and update models into those shapes. The factories translate enums, either from internal enums
 * or from fixed strings, and format timestamps as round-trip ISO 8601 strings under the invariant
 * culture, leaving missing timestamps null. Nested collections are copied into new lists. An
 * unknown integration kind or update stage throws ArgumentOutOfRangeException, while an unknown
 * setting source, sync outcome or found-place kind falls back to a default value. Many string
 * properties start as empty strings, and the rest stay null until set.
 */
using System.Collections.Generic;
using Lornetec.HttpListener.Create.Configuration;
using Lornetec.HttpListener.Create.Extensibility;
using Lornetec.HttpListener.Create.Services;

namespace Lornetec.HttpListener.Create.Transport
{
    /// <summary>
    /// The operation result has no defaults: Done is false, and Message and Link stay null unless a
    /// caller sets them.
    /// </summary>
    internal sealed class CreateOutcome : ICreateOutcome
    {
        public bool Done { get; set; }

        public string Message { get; set; }

        public string Link { get; set; }
    }

    internal sealed class CreateTextChange : ICreateTextChange
    {
        public ECreateTextSetting Key { get; set; }

        /// <summary>
        /// The value starts as an empty string rather than null, so a change built without a value
        /// still carries a string.
        /// </summary>
        public string Value { get; set; } = string.Empty;
    }

    internal sealed class CreateFolderMode : ICreateFolderMode
    {
        public string Library { get; set; }

        public string Documents { get; set; }
    }

    internal sealed class CreateFolderChoice : ICreateFolderChoice
    {
        public string Title { get; set; } = string.Empty;

        public string Start { get; set; }
    }

    internal sealed class CreateActivation : ICreateActivation
    {
        public string ProductKey { get; set; } = string.Empty;
    }

    internal sealed class CreateIntegration : ICreateIntegration
    {
        public ECreateIntegrationKind Kind { get; set; }

        public ECreateIntegrationStatus Status { get; set; }

        public string Id { get; set; } = string.Empty;

        public string Label { get; set; } = string.Empty;

        public string Description { get; set; } = string.Empty;

        /// <summary>
        /// The kind string is matched by exact, case-sensitive comparison against four fixed
        /// values. Anything else, including a different casing such as "Filing" or a null kind,
        /// reaches the discard arm and throws ArgumentOutOfRangeException naming entry and carrying
        /// the offending kind. The Available flag alone decides Status: true gives Available, and
        /// false gives ComingSoon.
        /// </summary>
        public static CreateIntegration From(CatalogueEntry entry)
        {
            return new CreateIntegration
            {
                Id = entry.Integration.Id,
                Kind = entry.Integration.Kind switch
                {
                    "filing" => ECreateIntegrationKind.Filing,
                    "matters" => ECreateIntegrationKind.Matters,
                    "contacts" => ECreateIntegrationKind.Contacts,
                    "directory" => ECreateIntegrationKind.Directory,
                    _ => throw new System.ArgumentOutOfRangeException(nameof(entry), entry.Integration.Kind, null),
                },
                Label = entry.Integration.Label,
                Description = entry.Integration.Description,
                Status = entry.Available ? ECreateIntegrationStatus.Available : ECreateIntegrationStatus.ComingSoon,
            };
        }
    }

    internal sealed class CreateAbout : ICreateAbout
    {
        public string Version { get; set; } = string.Empty;

        public string Channel { get; set; } = string.Empty;

        public string SignedInAs { get; set; }

        public string DataFolder { get; set; }

        public string LogFolder { get; set; }
    }

    internal sealed class CreateEffectiveSetting : ICreateEffectiveSetting
    {
        public string Key { get; set; } = string.Empty;

        public string Value { get; set; } = string.Empty;

        public ECreateSettingSource Source { get; set; }

        /// <summary>
        /// This maps the internal source one-to-one onto the transport enum. Any value outside the
        /// four listed cases becomes None instead of throwing, so a newly added source shows up as
        /// None until it is mapped here.
        /// </summary>
        public static ECreateSettingSource From(SettingSource source)
        {
            return source switch
            {
                SettingSource.Policy => ECreateSettingSource.Policy,
                SettingSource.Firm => ECreateSettingSource.Firm,
                SettingSource.User => ECreateSettingSource.User,
                SettingSource.BuildDefault => ECreateSettingSource.BuildDefault,
                _ => ECreateSettingSource.None,
            };
        }
    }

    internal sealed class CreateFirmConnection : ICreateFirmConnection
    {
        public string Id { get; set; } = string.Empty;

        public string System { get; set; } = string.Empty;

        public string Label { get; set; }

        public string TenantId { get; set; }

        public string Server { get; set; }

        public string Library { get; set; }

        public string Path { get; set; }
    }

    internal sealed class CreateFilingTarget : ICreateFilingTarget
    {
        public string Id { get; set; } = string.Empty;

        public string Label { get; set; } = string.Empty;
    }

    internal sealed class CreateFirmSettings : ICreateFirmSettings
    {
        public double Version { get; set; }

        public string PublishedBy { get; set; }

        public string PublishedAt { get; set; }

        public string Note { get; set; }

        public List<ICreateFirmConnection> Connections { get; set; } = new();

        /// <summary>
        /// PublishedAt uses the "o" round-trip format when present and stays null when absent. The
        /// List constructor enumerates the Select eagerly, so each connection is copied into a new
        /// CreateFirmConnection immediately, and the result does not track later changes to
        /// firm.Connections. A null Connections collection makes Select throw
        /// ArgumentNullException.
        /// </summary>
        public static CreateFirmSettings From(FirmSettingsDocument firm)
        {
            return new CreateFirmSettings
            {
                Version = firm.Version,
                PublishedBy = firm.PublishedBy,
                PublishedAt = firm.PublishedAt?.ToString("o", System.Globalization.CultureInfo.InvariantCulture),
                Note = firm.Note,
                Connections = new List<ICreateFirmConnection>(
                    System.Linq.Enumerable.Select(
                        firm.Connections,
                        connection => new CreateFirmConnection
                        {
                            Id = connection.Id,
                            System = connection.System,
                            Label = connection.Label,
                            TenantId = connection.TenantId,
                            Server = connection.Server,
                            Library = connection.Library,
                            Path = connection.Path,
                        })),
            };
        }
    }

    internal sealed class CreateConnectionStatus : ICreateConnectionStatus
    {
        public string Id { get; set; }

        public string Label { get; set; } = string.Empty;

        /// <summary>
        /// Unless the caller sets another value, System defaults to "microsoft365".
        /// </summary>
        public string System { get; set; } = "microsoft365";

        public string SignedInAs { get; set; }

        public string Problem { get; set; }

        public string ApprovalLink { get; set; }
    }

    internal sealed class CreateSettingValue : ICreateSettingValue
    {
        public string Key { get; set; } = string.Empty;

        public string Value { get; set; } = string.Empty;
    }

    internal sealed class CreateFirmLibrary : ICreateFirmLibrary
    {
        public bool Looking { get; set; }

        public double? Current { get; set; }

        public List<ICreateFoundPlace> Found { get; set; } = new List<ICreateFoundPlace>();

        public string SwitchedFrom { get; set; }

        public bool LocalOnly { get; set; }
    }

    internal sealed class CreateFoundPlace : ICreateFoundPlace
    {
        public ECreateFindKind Kind { get; set; }

        public string Label { get; set; } = string.Empty;

        public string Detail { get; set; } = string.Empty;

        public List<ICreateSettingValue> Settings { get; set; } = new List<ICreateSettingValue>();

        /// <summary>
        /// Only the exact string "matterList" maps to MatterList. Every other kind, including null
        /// or a different casing, becomes TemplateLibrary. Each setting is copied into a new
        /// CreateSettingValue in source order.
        /// </summary>
        public static ICreateFoundPlace From(FoundPlace place)
        {
            return new CreateFoundPlace
            {
                Kind = place.Kind == "matterList" ? ECreateFindKind.MatterList : ECreateFindKind.TemplateLibrary,
                Label = place.Label,
                Detail = place.Detail,
                Settings = new List<ICreateSettingValue>(
                    System.Linq.Enumerable.Select(
                        place.Settings,
                        setting => new CreateSettingValue
                        {
                            Key = setting.Key,
                            Value = setting.Value,
                        })),
            };
        }
    }

    internal sealed class CreateSentProperty : ICreateSentProperty
    {
        public string Name { get; set; } = string.Empty;

        public string Value { get; set; } = string.Empty;
    }

    internal sealed class CreateSentTelemetry : ICreateSentTelemetry
    {
        public string At { get; set; } = string.Empty;

        public string Name { get; set; } = string.Empty;

        public List<ICreateSentProperty> Properties { get; set; } = new();

        /// <summary>
        /// At is formatted as a round-trip "o" string. The properties are reordered so that those
        /// declared for this event name in TelemetryCatalogue come first (sort key 0) and
        /// undeclared ones come after (sort key 1). OrderBy is stable, so each group keeps its sent
        /// order. For example, if the spec declares only "a" and the sent properties are [x, a, y],
        /// the result is [a, x, y]. When the event name is not in the catalogue, every property
        /// gets key 1 and the order is unchanged. The catalogue lookup runs once per property.
        /// </summary>
        public static CreateSentTelemetry From(Telemetry.SentTelemetry sent)
        {
            return new CreateSentTelemetry
            {
                At = sent.At.ToString("o", System.Globalization.CultureInfo.InvariantCulture),
                Name = sent.Name,
                Properties = new List<ICreateSentProperty>(
                    System.Linq.Enumerable.Select(
                        System.Linq.Enumerable.OrderBy(
                            sent.Properties,
                            property => Telemetry.TelemetryCatalogue.ByName.TryGetValue(sent.Name, out var spec)
                                && System.Linq.Enumerable.Any(spec.Properties, declared => declared.Name == property.Key)
                                    ? 0
                                    : 1),
                        property => new CreateSentProperty
                        {
                            Name = property.Key,
                            Value = property.Value,
                        })),
            };
        }
    }

    internal sealed class CreateOwnerToolsRefusal : ICreateOwnerToolsRefusal
    {
        public string Code { get; set; } = string.Empty;

        public string Message { get; set; } = string.Empty;
    }

    internal sealed class CreateLibraryStatus : ICreateLibrary
    {
        public string Key { get; set; } = string.Empty;

        public string Name { get; set; } = string.Empty;

        public string Location { get; set; } = string.Empty;

        public bool Primary { get; set; }

        public string Connection { get; set; }
    }

    internal sealed class CreateConnectorSync : ICreateConnectorSync
    {
        public string Id { get; set; } = string.Empty;

        public string Label { get; set; } = string.Empty;

        public string Integration { get; set; }

        public ECreateSyncOutcome Outcome { get; set; }

        public string Summary { get; set; }

        public string Error { get; set; }

        public string LastSynced { get; set; }

        public double? Count { get; set; }

        /// <summary>
        /// The four outcome values map directly, and any other outcome becomes Idle. LastSynced is
        /// an "o" round-trip string, or null when the sync has no timestamp. Count and the text
        /// fields are passed through unchanged.
        /// </summary>
        public static CreateConnectorSync From(SyncReport.ConnectorSync sync)
        {
            return new CreateConnectorSync
            {
                Id = sync.Id,
                Integration = sync.Integration,
                Label = sync.Label,
                Outcome = sync.Outcome switch
                {
                    SyncReport.SyncOutcome.Synced => ECreateSyncOutcome.Synced,
                    SyncReport.SyncOutcome.Failed => ECreateSyncOutcome.Failed,
                    SyncReport.SyncOutcome.NeedsSignIn => ECreateSyncOutcome.NeedsSignIn,
                    _ => ECreateSyncOutcome.Idle,
                },
                Summary = sync.Summary,
                Error = sync.Error,
                LastSynced = sync.LastSynced?.ToString("o", System.Globalization.CultureInfo.InvariantCulture),
                Count = sync.Count,
            };
        }
    }

    internal sealed class CreateDirectoryChoice : ICreateDirectoryChoice
    {
        public ECreateDirectorySource Value { get; set; }

        public string Label { get; set; } = string.Empty;
    }

    internal sealed class CreateLastSync : ICreateLastSync
    {
        public string At { get; set; } = string.Empty;

        public string Said { get; set; } = string.Empty;

        public bool Ok { get; set; }
    }

    internal sealed class CreateLicenceState : ICreateLicenceState
    {
        public bool Licensed { get; set; }

        public string LicensedTo { get; set; }

        public double? DaysRemaining { get; set; }

        public bool IsTrial { get; set; }

        public bool Preview { get; set; }

        public string ExpiresOn { get; set; }

        public bool Expired { get; set; }

        public bool KeyFromPolicy { get; set; }

        public string LicenceType { get; set; }

        public string ProductKey { get; set; }

        public bool? TrialUsed { get; set; }

        public string TrialUrl { get; set; }

        public string BuyUrl { get; set; }

        /// <summary>
        /// The settings argument is optional: when it is null, the null-conditional calls yield
        /// null, and Url turns that into null TrialUrl and BuyUrl. ExpiresOn uses "O", which is the
        /// same round-trip pattern as the lowercase "o" used elsewhere. Every other field is copied
        /// straight from the status.
        /// </summary>
        public static CreateLicenceState From(
            Lornetec.HttpListener.Create.Licensing.CreateLicenceStatus status,
            ICreateSettings settings = null)
        {
            return new CreateLicenceState
            {
                Licensed = status.Licensed,
                LicensedTo = status.LicensedTo,
                DaysRemaining = status.DaysRemaining,
                IsTrial = status.IsTrial,
                Preview = status.Preview,
                ExpiresOn = status.ExpiresOn?.ToString("O", System.Globalization.CultureInfo.InvariantCulture),
                Expired = status.Expired,
                KeyFromPolicy = status.KeyFromPolicy,
                LicenceType = status.LicenceType,
                ProductKey = status.ProductKey,
                TrialUsed = status.TrialUsed,
                TrialUrl = Url(settings?.Get("licence.trialUrl")),
                BuyUrl = Url(settings?.Get("licence.buyUrl")),
            };
        }

        /// <summary>
        /// A null, empty or whitespace-only value becomes null, so an unset link is never sent as
        /// blank text. Any other value is trimmed, so " x " becomes "x".
        /// </summary>
        private static string Url(string value)
        {
            return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
        }
    }

    internal sealed class CreateUpdate : ICreateUpdate
    {
        public ECreateUpdateStage Stage { get; set; }

        public string AvailableVersion { get; set; }

        public double? Progress { get; set; }

        public string Problem { get; set; }

        public string CheckedAt { get; set; }

        public string Notes { get; set; }

        public string PerUserCopy { get; set; }

        /// <summary>
        /// Each of the nine internal stages maps to the transport stage of the same name. A stage
        /// outside that list throws ArgumentOutOfRangeException carrying the unmapped stage, so
        /// adding an UpdateStage member requires a matching arm here.
        /// </summary>
        public static CreateUpdate From(Lornetec.HttpListener.Create.Services.UpdateStatus status)
        {
            return new CreateUpdate
            {
                Stage = status.Stage switch
                {
                    UpdateStage.NotInstalled => ECreateUpdateStage.NotInstalled,
                    UpdateStage.Managed => ECreateUpdateStage.Managed,
                    UpdateStage.Off => ECreateUpdateStage.Off,
                    UpdateStage.Idle => ECreateUpdateStage.Idle,
                    UpdateStage.Checking => ECreateUpdateStage.Checking,
                    UpdateStage.UpToDate => ECreateUpdateStage.UpToDate,
                    UpdateStage.Downloading => ECreateUpdateStage.Downloading,
                    UpdateStage.Ready => ECreateUpdateStage.Ready,
                    UpdateStage.Failed => ECreateUpdateStage.Failed,
                    _ => throw new System.ArgumentOutOfRangeException(nameof(status), status.Stage, null),
                },
                AvailableVersion = status.AvailableVersion,
                Progress = status.Progress,
                Problem = status.Problem,
                CheckedAt = status.CheckedAt?.ToString("o", System.Globalization.CultureInfo.InvariantCulture),
                Notes = status.Notes,
                PerUserCopy = status.PerUserCopy,
            };
        }
    }
}
