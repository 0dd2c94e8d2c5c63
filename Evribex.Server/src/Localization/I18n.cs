using System.Collections;
using System.Collections.Concurrent;
using System.Globalization;
using System.Reflection;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Evribex.Server.Localization;

/// <summary>
/// Server-side texts (mails, public pages, notifications) in the interface languages. The texts are
/// read from the language files <c>{code}.json</c> in <see cref="Directory"/>; a key missing from a
/// language falls back to <see cref="UiLanguages.Fallback"/>, and a key missing there too is shown as
/// itself. Placeholders are written <c>{name}</c> (a property of an argument object or an entry of an
/// argument dictionary) or <c>{0}</c>, <c>{1}</c> (plain arguments by position; a named placeholder
/// takes the next plain argument not yet used).
/// </summary>
public static partial class I18n
{
    private static readonly ConcurrentDictionary<string, IReadOnlyDictionary<string, string>> Files = new(StringComparer.Ordinal);

    /// <summary>The folder that holds the language files.</summary>
    public static string Directory { get; set; } = Path.Combine(AppContext.BaseDirectory, "wwwroot", "i18n");

    /// <summary>The text for <paramref name="key"/> in <paramref name="lang"/>, with <paramref name="args"/> filled in.</summary>
    public static string T(string? lang, string key, params object?[]? args)
    {
        var code = UiLanguages.Normalize(lang) ?? UiLanguages.Fallback;
        if (!Load(code).TryGetValue(key, out var text)
            && (code == UiLanguages.Fallback || !Load(UiLanguages.Fallback).TryGetValue(key, out text)))
        {
            text = key;
        }
        return args is null || args.Length == 0 ? text : Fill(text, args, UiLanguages.Culture(code));
    }

    private static IReadOnlyDictionary<string, string> Load(string code) => Files.GetOrAdd(code, static c =>
    {
        var map = new Dictionary<string, string>(StringComparer.Ordinal);
        var path = Path.Combine(Directory, c + ".json");
        if (!File.Exists(path)) return map;
        using var doc = JsonDocument.Parse(File.ReadAllText(path));
        Flatten(doc.RootElement, string.Empty, map);
        return map;
    });

    // Nested objects give dotted keys: {"server":{"poll":{"vote":"Vote"}}} holds "server.poll.vote".
    private static void Flatten(JsonElement element, string prefix, Dictionary<string, string> map)
    {
        if (element.ValueKind == JsonValueKind.Object)
        {
            foreach (var p in element.EnumerateObject())
                Flatten(p.Value, prefix.Length == 0 ? p.Name : prefix + "." + p.Name, map);
        }
        else if (element.ValueKind == JsonValueKind.String && prefix.Length > 0)
        {
            map[prefix] = element.GetString()!;
        }
    }

    private static string Fill(string text, object?[] args, CultureInfo culture)
    {
        Func<string, object?>? named = args is [{ } single] && single is not (string or ValueType) ? single switch
        {
            IDictionary dictionary => name => dictionary.Contains(name) ? dictionary[name] : null,
            IReadOnlyDictionary<string, object?> readOnly => name => readOnly.TryGetValue(name, out var v) ? v : null,
            _ => name => single.GetType().GetProperty(name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase)?.GetValue(single),
        } : null;
        var next = 0;
        // "{status, select, ACCEPTED {Accepted} other {Answered}}" picks the option named by the value, else "other".
        text = Select().Replace(text, m =>
        {
            var value = Convert.ToString(named?.Invoke(m.Groups[1].Value), culture);
            var options = m.Groups[2].Captures.Select((c, i) => (Name: c.Value, Text: m.Groups[3].Captures[i].Value)).ToList();
            return options.FirstOrDefault(o => o.Name == value).Text ?? options.FirstOrDefault(o => o.Name == "other").Text ?? value ?? string.Empty;
        });
        return Placeholder().Replace(text, m =>
        {
            var name = m.Groups[1].Value;
            object? value;
            if (named is not null) value = named(name);
            else if (int.TryParse(name, NumberStyles.None, CultureInfo.InvariantCulture, out var i)) value = i < args.Length ? args[i] : null;
            else value = next < args.Length ? args[next++] : null;
            return value is null ? m.Value : Convert.ToString(value, culture) ?? string.Empty;
        });
    }

    [GeneratedRegex(@"\{(\w+)\}", RegexOptions.CultureInvariant)]
    private static partial Regex Placeholder();

    [GeneratedRegex(@"\{(\w+),\s*select,(?:\s*(\w+)\s*\{([^{}]*)\})+\s*\}", RegexOptions.CultureInvariant)]
    private static partial Regex Select();
}
