/*
 * Holds the shared state of the partial Prefill class: the directory, matter source, clock,
 * resolver registry, culture and party roles that the other parts read. It also holds ItemPath,
 * the prefix that marks a binding as reading a field of a list item, and the MarkedRegion record.
 */
using Lornetec.HttpListener.Create.Configuration;
using Lornetec.HttpListener.Create.Extensibility;
using Lornetec.HttpListener.Create.Sources;

namespace Lornetec.HttpListener.Create.Services;

public sealed record MarkedRegion(string Kind, string Name, string KeptId);

public sealed partial class Prefill
{
    public const string ItemPath = "item.";

    private readonly IFirmDirectory _directory;
    private readonly IMatterSource _matters;
    private readonly TimeProvider _clock;
    private readonly BindingResolverRegistry _resolvers;
    private readonly System.Globalization.CultureInfo _culture;
    private readonly IReadOnlyList<PartyRole> _partyRoles;

    // The firm's party roles, which may be left out.
    public Prefill(
        IFirmDirectory directory, IMatterSource matters, TimeProvider clock, BindingResolverRegistry resolvers,
        System.Globalization.CultureInfo? culture = null, IReadOnlyList<PartyRole>? partyRoles = null)
    {
        _directory = directory;
        _matters = matters;
        _clock = clock;
        _resolvers = resolvers;
        // A null culture becomes FirmCulture.Named(null), and null party roles become an empty
        // list, so resolvers never see null here.
        _culture = culture ?? FirmCulture.Named(null);
        _partyRoles = partyRoles ?? Array.Empty<PartyRole>();
    }
}
