/*
 * One page of search entries with its paging cookie.
 */
using System.Collections.Generic;

namespace WellaNor.App;

internal sealed record LdapPage(IReadOnlyList<LdapEntry> Entries, byte[]? Cookie);
