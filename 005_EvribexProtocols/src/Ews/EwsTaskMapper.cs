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
