/*
 * Carries a mail list's sort key, sort direction and filter, defaulting to date, desc and all,
 * together with the sort keys and filters it accepts.
 */
using System.Net.Mail;
using System.Text.Json;
using Evribex.Core.Abstractions;
using Evribex.Core.Events;

namespace Evribex.Server.Services;

public sealed class MailListView
{
    public static readonly string[] Sorts = ["date", "from", "to", "subject", "attach", "importance", "size", "flag"];
    public static readonly string[] Filters = ["all", "unread", "tome", "flagged", "attachments"];
    public string Sort { get; set; } = "date";
    public string Dir { get; set; } = "desc";
    public string Filter { get; set; } = "all";
    /// <summary>
    /// Returns a new instance rather than changing this one; for example Sort "size", Dir "ASC",
    /// Filter "x" becomes size, desc, all, because every check is case-sensitive.
    /// </summary>
    public MailListView Normalized()
        => new()
        {
            Sort = Sorts.Contains(Sort) ? Sort : "date",
            Dir = Dir == "asc" ? "asc" : "desc",
            Filter = Filters.Contains(Filter) ? Filter : "all"
        };
}
