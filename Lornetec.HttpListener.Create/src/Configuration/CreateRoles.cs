using System.Collections.Generic;
using System.Linq;

namespace Lornetec.HttpListener.Create.Configuration
{
    /// <summary>
    /// The role names that govern who may administer a firm, own templates or approve them.
    /// </summary>
    public static class CreateRoles
    {
        /// <summary>May do everything a Template Owner may, and more.</summary>
        public const string Administrator = "Create.Administrator";

        /// <summary>May run the owner tools on a template.</summary>
        public const string TemplateOwner = "Create.TemplateOwner";

        /// <summary>May approve a template.</summary>
        public const string Approver = "Create.Approver";

        /// <summary>
        /// A null collection grants no role.
        /// </summary>
        public static bool IsAdministrator(IReadOnlyCollection<string> roles) =>
            roles != null && roles.Contains(Administrator);

        /// <summary>
        /// An Administrator counts as a Template Owner without holding that role by name.
        /// </summary>
        public static bool IsTemplateOwner(IReadOnlyCollection<string> roles) =>
            IsAdministrator(roles) || (roles != null && roles.Contains(TemplateOwner));

        /// <summary>
        /// An Administrator counts as an Approver without holding that role by name.
        /// </summary>
        public static bool IsApprover(IReadOnlyCollection<string> roles) =>
            IsAdministrator(roles) || (roles != null && roles.Contains(Approver));
    }
}
