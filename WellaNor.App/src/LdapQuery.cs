/*
 * Paged directory search: base, filter, returned attributes, page size.
 */
using System.Collections.Generic;

namespace WellaNor.App;

internal sealed record LdapQuery(string SearchBase, string Filter, IReadOnlyList<string> Attributes, int PageSize);
