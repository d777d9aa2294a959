using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.VisualBasic;

namespace Telreria;

// Tries to use system CSV library for parsing, does escaping manually
// since it is tricky: https://en.wikipedia.org/wiki/Comma-separated_values#Basic_rules
public class CSV
{
    // Ensure the data is properly formed, escaping quotes, escaping commas into quotes,
    // and wrapping big strings in quotes so they can work in the csv.
    public static string Escape(string unescaped)
    {
        // Trust that unescaped is the actual data such that "foo,""bar""" becomes foo,"bar"
        unescaped ??= "";

        if (unescaped.Contains('\"'))
        {
            unescaped = unescaped.Replace("\"", "\"\"");
        }

        if (unescaped.Contains(',')
            || unescaped.Contains('\"')
            || unescaped.Contains('\n')
            || unescaped.Contains('\r')
           )
        {
            unescaped = $"\"{unescaped}\"";
        }

        return unescaped;
    }

    private static bool IsOddAndNonzero(int n)
    {
        return n > 0 && (n % 2 == 1);
    }

    private static int CountQuotesAtStart(string item)
    {
        return item.TakeWhile(c => c == '\"').Count();
    }

    private static int CountQuotesAtEnd(string item)
    {
        // This little reversal function is built in, 
        // interesting the details it supports. Like say for german style quotes...
        return CountQuotesAtStart(Strings.StrReverse(item));
    }

    private static bool HasEnd(string item)
    {
        return (item.Length != 1) && IsOddAndNonzero(CountQuotesAtEnd(item));
    }


    // CSV has this silly thing where quotes are used to escape commas
    // because commas are used to escape columns.
    // so we have to look for and deal with this nonsense
    private static List<string> Debork(List<string> items)
    {
        var n = items.Count;
        for (var i = 0; i < n - 1; i++)
        {
            if (!IsOddAndNonzero(CountQuotesAtStart(items[i]))) continue;
            while (!HasEnd(items[i]))
            {
                if (i + 1 >= n) return new List<string>();

                items[i] += $",{items[i + 1]}";
                items.RemoveAt(i + 1);
                n -= 1;
            }
        }

        return items;
    }


    public static string RemoveEscapes(string escaped)
    {
        if (escaped == null)
        {
            return "";
        }

        if (escaped == "")
        {
            return escaped;
        }

        if (escaped.Length > 1)
        {
            if (escaped.All(n => n == '\"') && IsOddAndNonzero(CountQuotesAtStart(escaped)))
            {
                return $"~Error Deserializing malformed CSV data '{escaped}'~";
            }
        }

        if (escaped.Contains('\"'))
        {
            var startStatus = escaped.StartsWith('\"');
            var endStatus = escaped.EndsWith('\"');
            if (startStatus != endStatus || escaped.Length == 1)
            {
                return $"~Error Deserializing malformed CSV data '{escaped}'~";
            }

            if (startStatus)
            {
                escaped = escaped.Remove(escaped.Length - 1, 1).Remove(0, 1);
            }
        }

        if (escaped.Contains("\"\""))
        {
            escaped = escaped.Replace("\"\"", "\"");
        }

        return escaped;
    }

    // True when the line stops inside a quoted field: a quote opens a field at its start, and
    // inside one a doubled quote is an escaped quote.
    private static bool EndsInsideQuotes(string line)
    {
        var inside = false;
        for (var i = 0; i < line.Length; i++)
        {
            if (line[i] != '\"') continue;
            if (inside && i + 1 < line.Length && line[i + 1] == '\"') i++;
            else if (inside || i == 0 || line[i - 1] == ',') inside = !inside;
        }

        return inside;
    }

    private static List<string> CSVLineToValues(string line, List<string> headers)
    {
        var expectedCount = headers.Count;
        var rawValues = line.Split(",").ToList();
        if (rawValues.Count != expectedCount)
        {
            rawValues = Debork(rawValues);
            if (rawValues.Count != expectedCount)
            {
                return new List<string>();
            }
        }

        return rawValues.Select(RemoveEscapes).ToList();
    }

    public static string Serialize(object o, char sep = ',')
    {
        var root = JsonSerializer.SerializeToDocument(o).RootElement;
        var enm = root.EnumerateArray();
        var nl = Environment.NewLine ?? "";
        var lines = new List<string>();
        lines.AddRange(enm.Any()
            ? new List<string> { string.Join(sep, enm.First().EnumerateObject().Select(item => Escape(item.Name))) }
            : new List<string> { string.Empty });
        lines.AddRange(enm.Select(row =>
            string.Join(sep, row.EnumerateObject().Select(item => Escape(item.Value.ToString())))));
        return string.Join(nl, lines.ToArray());
    }


    public static IEnumerable<T> Deserialize<T>(string data, out List<string> bad)
    {
        var ret = new List<T>();
        // A quoted field may hold line breaks, so a line that ends inside quotes goes on in the next.
        var lines = new List<string>();
        foreach (var part in data.ReplaceLineEndings().Split(Environment.NewLine))
        {
            if (lines.Count > 0 && EndsInsideQuotes(lines[^1]))
                lines[^1] += Environment.NewLine + part;
            else
                lines.Add(part);
        }
        lines = lines.Where(line => !string.IsNullOrWhiteSpace(line)).ToList();
        bad = new List<string>();

        // Strictly: We need at least 2 lines, because
        // the first line is just headers
        if (lines.Count < 2)
        {
            return new List<T>();
        }

        var headers = lines[0]?.Split(',')?.ToList();
        lines.RemoveAt(0);
        foreach (var line in lines)
        {
            var json = new JsonObject();
            var expCount = headers.Count;
            var values = CSVLineToValues(line, headers);
            if (values.Count < expCount)
            {
                bad.Add($"CSV could not be parsed: '{line}'.");
                continue;
            }

            for (var i = 0; i < expCount; i++)
            {
                // Serialize wrote every value as text: numbers and booleans are read back as such.
                var type = typeof(T).GetProperty(headers[i])?.PropertyType;
                var code = type == null ? TypeCode.String : Type.GetTypeCode(Nullable.GetUnderlyingType(type) ?? type);
                json[headers[i]] = code is TypeCode.Boolean or >= TypeCode.SByte and <= TypeCode.Decimal
                    ? (values[i] == "" ? null : JsonNode.Parse(values[i].ToLowerInvariant()))
                    : values[i];
            }

            ret.Add(json.Deserialize<T>());
        }

        return ret;
    }
}
