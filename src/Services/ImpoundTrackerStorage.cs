/*
 * Plain data types for an impound tracker record: the fields of a saved entry, documents embedded
 * with it, and a load result that bundles both with the path they came from. A custom converter
 * lets the two hours fields accept a JSON number, boolean, string or null, and always writes them
 * back as text.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TowBill.Services;

/// <summary>
/// Non-nullable strings start as "", so a JSON payload that omits those keys deserializes to empty
/// strings rather than null.
/// </summary>
public sealed class ImpoundTrackerSaveData
{
    public DateTime TowDate { get; set; }
    public DateTime? StorageStart { get; set; }
    /// <summary>
    /// Hours may be stored as a JSON number; reading them as text keeps the written form, e.g. 2.5
    /// becomes "2.5".
    /// </summary>
    [JsonConverter(typeof(FlexibleStringConverter))]
    public string? TruckHours { get; set; }
    [JsonConverter(typeof(FlexibleStringConverter))]
    public string? DriverHours { get; set; }
    public string? CallType { get; set; }
    public string? PaymentType { get; set; }
    public string? Notes { get; set; }
    public string? Discount { get; set; }
    public string ReportNumber { get; set; } = "";
    public string? TowLocation { get; set; }
    public string VIN { get; set; } = "";
    public string Year { get; set; } = "";
    public string Make { get; set; } = "";
    public string Model { get; set; } = "";
    public string Color { get; set; } = "";
    public string? TowAgency { get; set; }
    public bool PoliceTow { get; set; }
    public bool PrivateProperty { get; set; }
    public bool Accident { get; set; }
    public bool NoContact { get; set; }
    public bool Released { get; set; }
    public bool PickedUp { get; set; }
    public bool Scrapped { get; set; }
    public DateTime? PickedUpAt { get; set; }
    public DateTime? ScrappedAt { get; set; }
    public bool SecondTruck { get; set; }
    public bool SecondDriver { get; set; }
    public bool AfterHours { get; set; }
    public bool ImpoundModifierAdmin { get; set; }
    public bool ImpoundModifierFuel { get; set; }
    public bool ImpoundModifierGate { get; set; }
}

public sealed class ImpoundTrackerEmbeddedDoc
{
    public string FileName { get; set; } = "document.pdf";
    public string MediaType { get; set; } = "application/pdf";
    /// <summary>
    /// Defaults to an empty array, so Content is never null unless a caller assigns null.
    /// </summary>
    public byte[] Content { get; set; } = Array.Empty<byte>();
    /// <summary>
    /// The default is taken when the object is constructed, so a deserialized document whose JSON
    /// lacks this key gets the load time.
    /// </summary>
    public DateTime AddedUtc { get; set; } = DateTime.UtcNow;
}

public sealed class ImpoundTrackerLoadResult
{
    /// <summary>
    /// Being required, Data must be set in every object initializer that creates a load result.
    /// </summary>
    public required ImpoundTrackerSaveData Data { get; init; }
    public List<ImpoundTrackerEmbeddedDoc> Documents { get; init; } = new();
    public string SourcePath { get; init; } = "";
}

/// <summary>JSON may send numbers, strings, booleans, or null; all are read as strings.</summary>
internal sealed class FlexibleStringConverter : JsonConverter<string?>
{
    /// <summary>
    /// Numbers are tried as decimal first to keep the literal's digits and scale (1.50 gives
    /// "1.50"), with double as the fallback for values outside decimal range such as 1e300. Any
    /// other token, such as an object or array, reaches GetString, which throws for non-string
    /// tokens.
    /// </summary>
    public override string? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) =>
        reader.TokenType switch
        {
            JsonTokenType.String => reader.GetString(),
            JsonTokenType.Number => reader.TryGetDecimal(out var d) ? d.ToString(System.Globalization.CultureInfo.InvariantCulture) : reader.GetDouble().ToString(System.Globalization.CultureInfo.InvariantCulture),
            JsonTokenType.Null => null,
            JsonTokenType.True => "true",
            JsonTokenType.False => "false",
            _ => reader.GetString(),
        };

    /// <summary>
    /// Writing always emits the text form, so a value that was read from a number is saved back as
    /// a quoted string.
    /// </summary>
    public override void Write(Utf8JsonWriter writer, string? value, JsonSerializerOptions options) =>
        writer.WriteStringValue(value);
}
