using Evribex.Protocols.Calendar;
using System.Xml.Linq;

namespace Evribex.Protocols.Ews;

/// <summary>
/// Maps EWS's Tasks field-URI block (<c>Task:*</c>) onto a <c>VTODO</c> component.
/// </summary>
public static class EwsTaskMapper {
    private static readonly XNamespace T = EwsXml.T;

    /// <summary>The record's <c>VTODO</c> child, or <c>null</c> when it has none.</summary>
    public static ICalComponent? Todo(ICalComponent? root) =>
        root?.Children.FirstOrDefault(c => c.Name == "VTODO");

    /// <summary>
    /// Builds the child elements of an EWS <c>Task</c> from a <c>VTODO</c>, in schema order: the
    /// item part (ids, class, subject, sensitivity, body, categories, importance, times), then
    /// the task part (complete date, due date, completeness, percentage, start date, status).
    /// The reverse of <see cref="ApplyFromEws"/>.
    /// </summary>
    public static List<XElement> ToEws(ICalComponent todo, string itemId, string changeKey, string parentFolderId,
        DateTimeOffset lastModifiedUtc) {
        var list = new List<XElement>();
        var status = todo.GetText("STATUS").ToUpperInvariant();
        var completed = Date("COMPLETED");
        var done = status == "COMPLETED" || completed is not null;
        var percent = int.TryParse(todo.GetText("PERCENT-COMPLETE"), System.Globalization.NumberStyles.Integer,
            System.Globalization.CultureInfo.InvariantCulture, out var p) ? Math.Clamp(p, 0, 100) : done ? 100 : 0;
        var priority = int.TryParse(todo.GetText("PRIORITY"), out var prio) ? prio : 0;
        var created = Date("CREATED") ?? lastModifiedUtc;

        list.Add(new XElement(T + "ItemId", new XAttribute("Id", itemId), new XAttribute("ChangeKey", changeKey)));
        list.Add(new XElement(T + "ParentFolderId", new XAttribute("Id", parentFolderId)));
        list.Add(new XElement(T + "ItemClass", "IPM.Task"));
        list.Add(new XElement(T + "Subject", EwsXml.Sanitize(todo.GetText("SUMMARY"))));
        list.Add(new XElement(T + "Sensitivity", todo.IsPrivate() ? "Private" : "Normal"));
        list.Add(new XElement(T + "Body", new XAttribute("BodyType", "Text"), EwsXml.Sanitize(todo.GetText("DESCRIPTION"))));
        list.Add(new XElement(T + "DateTimeReceived", EwsXml.FormatDateTime(created)));
        list.Add(new XElement(T + "Categories", todo.GetCategories().Select(c => new XElement(T + "String", EwsXml.Sanitize(c)))));
        // PRIORITY 1-4 is high, 6-9 low, 0/5/none normal (as ApplyFromEws writes 1 and 9).
        list.Add(new XElement(T + "Importance", priority is >= 1 and <= 4 ? "High" : priority >= 6 ? "Low" : "Normal"));
        list.Add(new XElement(T + "DateTimeCreated", EwsXml.FormatDateTime(created)));
        list.Add(new XElement(T + "HasAttachments", "false"));
        list.Add(new XElement(T + "LastModifiedTime", EwsXml.FormatDateTime(lastModifiedUtc)));
        if (completed is { } c)
            list.Add(new XElement(T + "CompleteDate", EwsXml.FormatDateTime(c)));
        if (Date("DUE") is { } due)
            list.Add(new XElement(T + "DueDate", EwsXml.FormatDateTime(due)));
        list.Add(new XElement(T + "IsComplete", EwsXml.FormatBool(done)));
        list.Add(new XElement(T + "PercentComplete", percent.ToString(System.Globalization.CultureInfo.InvariantCulture)));
        if (Date("DTSTART") is { } start)
            list.Add(new XElement(T + "StartDate", EwsXml.FormatDateTime(start)));
        list.Add(new XElement(T + "Status", done ? "Completed" : status == "IN-PROCESS" ? "InProgress" : "NotStarted"));
        return list;

        DateTimeOffset? Date(string prop) =>
            ICalDateTime.FromProperty(todo.Get(prop)) is { } d ? d.ToUtc(_ => TimeZoneInfo.Utc) : null;
    }

    /// <summary>Copies a <c>Task</c> element's supported properties onto a <c>VTODO</c> component.</summary>
    /// <remarks>
    /// Mapping: <c>Subject</c> -> SUMMARY, <c>Body</c> -> DESCRIPTION, <c>Categories</c> -> CATEGORIES,
    /// <c>Sensitivity</c> -> private flag, <c>Importance</c> -> PRIORITY, <c>StartDate</c> -> DTSTART,
    /// <c>DueDate</c> -> DUE, <c>CompleteDate</c> -> COMPLETED, <c>PercentComplete</c> ->
    /// PERCENT-COMPLETE (0-100), <c>Status</c> -> STATUS.
    ///
    /// A completed task becomes <c>STATUS:COMPLETED</c> + <c>PERCENT-COMPLETE:100</c> with a completion
    /// stamp if it has none; InProgress becomes <c>IN-PROCESS</c> and NotStarted/WaitingOnOthers/Deferred
    /// become <c>NEEDS-ACTION</c>, both clearing a stale <c>COMPLETED</c>.
    /// </remarks>
    public static void ApplyFromEws(XElement task, ICalComponent todo) {
        XElement? subject = EwsXml.Child(task, "Subject");
        if (subject != null) {
            // Only the subject is trimmed; the body text is passed through as BodyText returns it.
            todo.SetText("SUMMARY", subject.Value.Trim());
        }
        XElement? body = EwsXml.Child(task, "Body");
        if (body != null) {
            todo.SetText("DESCRIPTION", EwsCalendarMapper.BodyText(body));
        }
        XElement? categories = EwsXml.Child(task, "Categories");
        if (categories != null) {
            todo.SetCategories(EwsXml.Children(categories, "String")
                .Select(x => x.Value.Trim()).Where(x => x.Length > 0));
        }
        XElement? sensitivity = EwsXml.Child(task, "Sensitivity");
        if (sensitivity != null) {
            // Both Private and Confidential map to the private flag; any other value clears it.
            todo.SetPrivate(sensitivity.Value.Trim() is "Private" or "Confidential");
        }
        XElement? importance = EwsXml.Child(task, "Importance");
        if (importance != null) {
            // Normal importance is stored as no PRIORITY; High maps to 1 and every other value
            // maps to 9.
            if (importance.Value.Trim() == "Normal") {
                todo.Remove("PRIORITY");
            } else {
                todo.Set("PRIORITY", importance.Value.Trim() == "High" ? "1" : "9");
            }
        }
        // An empty or unparseable date clears the property.
        ApplyDate("StartDate", "DTSTART");
        ApplyDate("DueDate", "DUE");
        ApplyDate("CompleteDate", "COMPLETED");
        // NumberStyles.Float still needs the text to fit an int, so a value like "50.5" fails and
        // leaves PERCENT-COMPLETE unchanged.
        if (int.TryParse(EwsXml.Val(task, "PercentComplete"), System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out int percent)) {
            todo.Set("PERCENT-COMPLETE",
                Math.Clamp(percent, 0, 100).ToString(System.Globalization.CultureInfo.InvariantCulture));
        }
        // Status is applied after the dates and percentage, so Completed overrides both
        // PERCENT-COMPLETE and a cleared COMPLETED.
        switch (EwsXml.Val(task, "Status")) {
            case "Completed":
                todo.Set("STATUS", "COMPLETED");
                todo.Set("PERCENT-COMPLETE", "100");
                // An explicit CompleteDate from the same request is kept; the current time is used
                // only when none is set.
                if (todo.Get("COMPLETED") == null) {
                    ICalDateTime.Utc(DateTimeOffset.UtcNow).ApplyTo(todo.Set("COMPLETED", ""));
                }
                break;
            case "InProgress":
                todo.Set("STATUS", "IN-PROCESS");
                todo.Remove("COMPLETED");
                break;
            // Any other status value, or none at all, leaves STATUS and COMPLETED as they were.
            case "NotStarted" or "WaitingOnOthers" or "Deferred":
                todo.Set("STATUS", "NEEDS-ACTION");
                todo.Remove("COMPLETED");
                break;
        }

        void ApplyDate(string element, string prop) {
            XElement? e = EwsXml.Child(task, element);
            if (e == null) {
                return;
            }
            if (EwsXml.ParseDateTime(e.Value) is { } date) {
                ICalDateTime.Utc(date).ApplyTo(todo.Set(prop, ""));
            } else {
                todo.Remove(prop);
            }
        }
    }

    /// <summary>
    /// Clears the property behind an EWS field URI. Clearing the completion date reopens a completed
    /// task; clearing the status resets it to <c>NEEDS-ACTION</c> and drops the completion stamp.
    /// </summary>
    public static void ClearField(ICalComponent todo, string fieldUri) {
        switch (fieldUri) {
            case "item:Body":
                todo.Remove("DESCRIPTION");
                break;
            case "item:Categories":
                todo.Remove("CATEGORIES");
                break;
            case "item:Importance":
                todo.Remove("PRIORITY");
                break;
            case "item:Sensitivity":
                todo.SetPrivate(false);
                break;
            case "task:StartDate":
                todo.Remove("DTSTART");
                break;
            case "task:DueDate":
                todo.Remove("DUE");
                break;
            case "task:CompleteDate":
                todo.Remove("COMPLETED");
                // Only a task whose status is COMPLETED is reopened; a task in another state keeps
                // its status.
                if (todo.GetText("STATUS").Equals("COMPLETED", StringComparison.OrdinalIgnoreCase)) {
                    todo.Set("STATUS", "NEEDS-ACTION");
                }
                break;
            case "task:PercentComplete":
                todo.Remove("PERCENT-COMPLETE");
                break;
            case "task:Status":
                // Resetting the status also drops the completion stamp, so the task is not left
                // half-completed.
                todo.Set("STATUS", "NEEDS-ACTION");
                todo.Remove("COMPLETED");
                break;
        }
    }
}
