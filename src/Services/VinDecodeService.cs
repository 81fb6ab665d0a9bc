/*
 * Turns a VIN into year, make and model by calling the NHTSA vPIC DecodeVin JSON API, whose base
 * URL can be overridden by an environment variable. DecodeAsync normalizes the VIN, builds the
 * request and reads the response as a flat list of variable/value pairs, then uses Find to pick
 * named variables. Every failure path returns a VinDecodeResult with Success false and a message
 * instead of throwing: wrong length, no results, a reported error with neither make nor model, or
 * any exception.
 */
using System.Net.Http.Json;
using System.Text.Json.Serialization;

namespace TowBill.Services
{
    public sealed class VinDecodeService
    {
        /// <summary>
        /// One static client shared by every instance. A request that runs past 20 seconds throws,
        /// and DecodeAsync catches it.
        /// </summary>
        private static readonly HttpClient Http = new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(20),
        };

        public async Task<VinDecodeResult> DecodeAsync(string vin, CancellationToken ct = default)
        {
            // Null becomes empty and so fails the length check. Lowercase input is accepted after
            // upper-casing.
            vin = (vin ?? "").Trim().ToUpperInvariant();
            // Only the length is checked here, not which characters are used.
            if (vin.Length != 17)
            {
                return VinDecodeResult.Fail("VIN must be exactly 17 characters.");
            }

            // The override is joined to the path as is, so it must end with a slash, just as the
            // default does.
            var url = (Environment.GetEnvironmentVariable("TOWBILL_VPIC_URL") ?? "https://vpic.nhtsa.dot.gov/api/") + "vehicles/DecodeVin/"
                      + Uri.EscapeDataString(vin)
                      + "?format=json";

            try
            {
                var response = await Http.GetFromJsonAsync<NhtsaResponse>(url, ct);
                if (response?.Results == null || response.Results.Count == 0)
                {
                    return VinDecodeResult.Fail("No decode results returned.");
                }

                var errorCode = Find(response, "Error Code");
                // A blank code or "0" counts as no error.
                if (!string.IsNullOrWhiteSpace(errorCode) && errorCode != "0")
                {
                    var errorText = Find(response, "Error Text") ?? "VIN decode reported an error.";
                    // If the service reports an error but still returns a make or model, the code
                    // falls through and returns success, keeping the partial decode.
                    if (string.IsNullOrWhiteSpace(Find(response, "Make"))
                        && string.IsNullOrWhiteSpace(Find(response, "Model")))
                    {
                        return VinDecodeResult.Fail(errorText);
                    }
                }

                return new VinDecodeResult
                {
                    Success = true,
                    Year = Find(response, "Model Year") ?? "",
                    Make = Find(response, "Make") ?? "",
                    Model = Find(response, "Model") ?? "",
                    Message = "VIN decoded.",
                };
            }
            catch (Exception ex)
            {
                // Also catches network and JSON errors, the timeout, and cancellation through ct.
                return VinDecodeResult.Fail("VIN decode failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Returns the value of the first variable matching the name, ignoring case, or null when
        /// none matches or its value is null.
        /// </summary>
        private static string? Find(NhtsaResponse response, string variable)
        {
            return response.Results.FirstOrDefault(r =>
                    string.Equals(r.Variable, variable, StringComparison.OrdinalIgnoreCase))
                ?.Value;
        }

        private sealed class NhtsaResponse
        {
            [JsonPropertyName("Results")]
            public List<NhtsaResult> Results { get; set; } = new();
        }

        private sealed class NhtsaResult
        {
            [JsonPropertyName("Variable")]
            public string? Variable { get; set; }

            [JsonPropertyName("Value")]
            public string? Value { get; set; }
        }
    }

    public sealed class VinDecodeResult
    {
        public bool Success { get; set; }
        public string Year { get; set; } = "";
        public string Make { get; set; } = "";
        public string Model { get; set; } = "";
        public string Message { get; set; } = "";

        /// <summary>
        /// Year, Make and Model stay empty strings.
        /// </summary>
        public static VinDecodeResult Fail(string message) => new()
        {
            Success = false,
            Message = message,
        };
    }
}
