/*
 * Keeps one shared JsonSerializerOptions that every helper here uses. It allows trailing commas,
 * includes fields, matches names without regard to case, writes names unchanged and ignores
 * reference cycles.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Telreria;

public class JSON
{
    static public JsonSerializerOptions DefaultJSONOptions = new()
    {
        AllowTrailingCommas = true,
        IncludeFields = true,
        PropertyNameCaseInsensitive = true,
        DictionaryKeyPolicy = null,
        PropertyNamingPolicy = null,
        ReferenceHandler = ReferenceHandler.IgnoreCycles,
    };

    /// <summary>
    /// Copies the six default settings onto an options object built elsewhere. Every other setting
    /// on opts stays as it was.
    /// </summary>
    public static void SetDefaultJsonOptions(JsonSerializerOptions opts)
    {
        opts.AllowTrailingCommas = DefaultJSONOptions.AllowTrailingCommas;
        opts.IncludeFields = DefaultJSONOptions.IncludeFields;
        opts.PropertyNameCaseInsensitive = DefaultJSONOptions.PropertyNameCaseInsensitive;
        opts.DictionaryKeyPolicy = DefaultJSONOptions.DictionaryKeyPolicy;
        opts.PropertyNamingPolicy = DefaultJSONOptions.PropertyNamingPolicy;
        opts.ReferenceHandler = DefaultJSONOptions.ReferenceHandler;
    }

    public static string Serialize<T>(T input)
    {
        return JsonSerializer.Serialize(input, DefaultJSONOptions);
    }

    public static void Serialize<T>(StreamWriter sw, T input)
    {
        sw.Write(Serialize(input));
        sw.Flush();
    }

    public static string SerializePretty<T>(T input)
    {
        // Copies the shared options first, so turning on WriteIndented does not change them for
        // other callers.
        var opts = new JsonSerializerOptions(DefaultJSONOptions);
        opts.WriteIndented = true;
        return JsonSerializer.Serialize(input, opts);
    }

    public static string FixPossibleNullGuids(string json)
    {
        // This is a plain text replacement. It only catches a property whose name ends in Guid,
        // written with no space after the colon and followed by a comma.
        return json.Replace("Guid\":null,", $"Guid\":\"{Guid.Empty}\",")
            .Replace("Guid\":\"\",", $"Guid\":\"{Guid.Empty}\",");
    }

    public static T TryDeserialize<T>(string input, T defaultValue)
    {
        try
        {
            var result = Deserialize<T>(input);
            // A null result, as for the JSON text null, also falls back to defaultValue.
            return result != null ? result : defaultValue;
        }
        catch (Exception)
        {
            return defaultValue;
        }
    }

    public static T Deserialize<T>(string input)
    {
        return JsonSerializer.Deserialize<T>(input, DefaultJSONOptions);
    }
}
