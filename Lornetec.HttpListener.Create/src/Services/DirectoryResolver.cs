using Lornetec.HttpListener.Create.Extensibility;

namespace Lornetec.HttpListener.Create.Services;

/// <summary>
/// Facts from the firm directory: the person behind this session and the person the
/// document is written for.
/// </summary>
public sealed class DirectoryResolver : IBindingResolver
{
    public string Id => "directory";
    public string Label => "Firm directory";

    public IReadOnlyCollection<string> Paths { get; } =
        ["user", "user.manager", "user.office", "user.manager.office", "user.email",
         "signature(author)", "signature(author, office)", "entity(office)",
         "representative(author)", "contact(user)"];

    public string? Resolve(string entityPath, BindingContext context)
    {
        // "user" paths other than "user.manager" and "user.manager.office" describe the session's
        // person. Those two, and the signature, entity and representative paths, describe the
        // author.
        var user = context.User;
        var who = context.Author;
        var directory = context.Directory;
        return entityPath switch
        {
            "user" => user?.Name,
            "user.manager" => who is null ? null
                : Prefill.Joined(", ", who.Name, who.Title),
            // The office alone, without the firm's name.
            "user.office" => user?.Office,
            "user.manager.office" => who?.Office,
            "user.email" => user?.Email,
            "signature(author)" or "signature(author, office)" => who is null ? null
                : Prefill.Joined("\n", who.Name, who.Title, who.Admission, directory.EntityFor(who.Office)),
            "entity(office)" => who is null ? null
                : directory.EntityFor(who.Office),
            "representative(author)" => who is null ? null
                : Prefill.Joined(", ", who.Name, directory.EntityFor(who.Office)),
            // How to reach the person with the file.
            "contact(user)" => string.IsNullOrWhiteSpace(user?.Phone)
                ? null : Prefill.Joined(", ", user.Name, user.Phone),
            _ => null,
        };
    }
}
