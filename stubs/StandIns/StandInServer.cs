// Stand-ins for the four outside servers Tow Bill calls (VIN decoder, billing API, bug-report form,
// update feed), for trying and testing Tow Bill on this machine. None of them is the real service:
// each works its answer out from the request and the files it is given, and the billing part never
// reports a paid subscription.
//
//   mono StandIns.exe PORT BUG_REPORTS_FILE LATEST_JSON_FILE [SHOPS_FILE]
//
// listens on http://127.0.0.1:PORT/ and answers
//   GET  /api/vehicles/DecodeVin/{vin}?format=json     TOWBILL_VPIC_URL=http://127.0.0.1:PORT/api/
//   POST /billing/v1/register, GET /billing/v1/status,
//   POST /billing/v1/checkout, v1/checkout/seat, v1/portal
//                                                      TOWBILL_BILLING_URL=http://127.0.0.1:PORT/billing
//   POST /bugs (form fields; one JSON line per report appended to BUG_REPORTS_FILE)
//                                                      TOWBILL_BUG_REPORT_URL=http://127.0.0.1:PORT/bugs
//   GET  /updates/latest.json (LATEST_JSON_FILE as is; 404 while it is missing)
//                                                      TOWBILL_UPDATE_URL=http://127.0.0.1:PORT/updates/latest.json
//   GET  /pay/{subscribe|seat|portal}/{shopId}, /r/{referralCode}: the pages the billing urls open.
// Registered shops live in memory, and also in SHOPS_FILE (one JSON line each) when it is given.
using System.Net;
using System.Text;
using System.Text.Json;

namespace StandIns;

public sealed class StandInServer : IDisposable
{
    /// <summary>BillingConfig.TrialDays of the program.</summary>
    private const int TrialDays = 7;

    // Year codes of the 10th character: 1980..2009, and again 2010..2039.
    private const string YearCodes = "ABCDEFGHJKLMNPRSTVWXY123456789";
    private static readonly int[] Weights = { 8, 7, 6, 5, 4, 3, 2, 10, 0, 9, 8, 7, 6, 5, 4, 3, 2 };

    // World manufacturer identifiers (first three characters).
    private static readonly Dictionary<string, string> Makers = new()
    {
        ["1FA"] = "FORD", ["1FT"] = "FORD", ["1G1"] = "CHEVROLET", ["1GC"] = "CHEVROLET",
        ["1HG"] = "HONDA", ["JHM"] = "HONDA", ["1N4"] = "NISSAN", ["4T1"] = "TOYOTA",
        ["JTD"] = "TOYOTA", ["5YJ"] = "TESLA", ["3VW"] = "VOLKSWAGEN", ["WBA"] = "BMW",
        ["KMH"] = "HYUNDAI", ["KNA"] = "KIA",
    };

    // Models by the VIN's maker code and model characters.
    private static readonly Dictionary<string, string> Models = new()
    {
        ["1FTFW"] = "F-150", ["1HGCM"] = "Accord", ["4T1B"] = "Camry", ["JTDKB"] = "Prius",
        ["5YJ3"] = "Model 3", ["5YJS"] = "Model S", ["5YJX"] = "Model X", ["5YJY"] = "Model Y",
    };

    private readonly HttpListener _listener = new();
    private readonly string _root;
    private readonly string _bugReportsFile;
    private readonly string _latestJsonFile;
    private readonly string? _shopsFile;
    private readonly Dictionary<string, Shop> _shops = new();

    public StandInServer(int port, string bugReportsFile, string latestJsonFile, string? shopsFile = null)
    {
        _root = $"http://127.0.0.1:{port}/";
        _bugReportsFile = bugReportsFile;
        _latestJsonFile = latestJsonFile;
        _shopsFile = shopsFile;
        if (shopsFile != null && File.Exists(shopsFile))
        {
            foreach (var line in File.ReadAllLines(shopsFile).Where(l => l.Trim().Length > 0))
            {
                var shop = JsonSerializer.Deserialize<Shop>(line)!;
                _shops[shop.AccessToken] = shop;
            }
        }

        _listener.Prefixes.Add(_root);
        _listener.Start();
        new Thread(Serve) { IsBackground = true }.Start();
    }

    public static void Main(string[] args)
    {
        if (args.Length < 3 || !int.TryParse(args[0], out var port))
        {
            Console.Error.WriteLine("usage: StandIns.exe PORT BUG_REPORTS_FILE LATEST_JSON_FILE [SHOPS_FILE]");
            Environment.Exit(2);
            return;
        }

        using var server = new StandInServer(port, args[1], args[2], args.Length > 3 ? args[3] : null);
        Console.WriteLine("Stand-ins listening on " + server._root);
        Thread.Sleep(Timeout.Infinite);
    }

    public void Dispose() => _listener.Close();

    private void Serve()
    {
        while (true)
        {
            HttpListenerContext ctx;
            try
            {
                ctx = _listener.GetContext();
            }
            catch
            {
                return; // closed
            }

            try
            {
                Handle(ctx);
            }
            catch (Exception ex)
            {
                try { Send(ctx, ex is JsonException ? 400 : 500, new { error = ex.Message }); } catch { }
            }
        }
    }

    private void Handle(HttpListenerContext ctx)
    {
        var method = ctx.Request.HttpMethod;
        var path = ctx.Request.Url.AbsolutePath;
        const string vinPath = "/api/vehicles/DecodeVin/";
        // Only the path is matched, so the format query is ignored and the answer is always JSON.
        // The public vPIC DecodeVin service also answers in XML or CSV when format asks for them.
        if (method == "GET" && path.StartsWith(vinPath))
            Send(ctx, 200, new { Results = DecodeVin(Uri.UnescapeDataString(path.Substring(vinPath.Length))) });
        else if (path.StartsWith("/billing/v1/"))
            Billing(ctx, method + " " + path.Substring("/billing/".Length).TrimEnd('/'));
        else if (method == "POST" && path == "/bugs")
            BugReport(ctx);
        else if (method == "GET" && path == "/updates/latest.json")
        {
            if (File.Exists(_latestJsonFile))
                SendText(ctx, 200, "application/json; charset=utf-8", File.ReadAllText(_latestJsonFile));
            else
                Send(ctx, 404, new { error = "No latest.json is published." });
        }
        else if (method == "GET" && (path.StartsWith("/pay/") || path.StartsWith("/r/")))
            Page(ctx, path.Trim('/').Split('/'));
        else
            Send(ctx, 404, new { error = $"Nothing at {method} {path}." });
    }

    // ---- VIN decoder ----

    private static object[] DecodeVin(string vin)
    {
        vin = vin.Trim().ToUpperInvariant();
        var errors = new List<string>();
        string year = "", make = "", model = "";
        if (vin.Length != 17)
        {
            errors.Add($"6 - A VIN has 17 characters; this one has {vin.Length}.");
        }
        else
        {
            var check = CheckDigit(vin);
            if (check == null)
                errors.Add("4 - The VIN holds a character a VIN may not have (I, O, Q or not a letter or digit).");
            else if (check != vin[8])
                errors.Add($"1 - Check digit (9th position) is {vin[8]} but computes to {check}.");

            var yearIndex = YearCodes.IndexOf(vin[9]);
            if (yearIndex < 0)
            {
                errors.Add($"11 - {vin[9]} is not a model year code.");
            }
            else
            {
                // A letter in position 7 marks the 2010-2039 cycle; never a year that hasn't begun.
                var y = 1980 + yearIndex + (char.IsLetter(vin[6]) ? 30 : 0);
                year = (y > DateTime.UtcNow.Year + 1 ? y - 30 : y).ToString();
            }

            // Only these fourteen maker codes are known, where the public decoder draws on the
            // full register of manufacturer codes. A real code missing from this table comes back
            // here with error 7 and an empty make.
            if (!Makers.TryGetValue(vin.Substring(0, 3), out make))
            {
                make = "";
                errors.Add($"7 - Manufacturer code {vin.Substring(0, 3)} is not known.");
            }

            // Models come from eight fixed prefixes, and any other VIN gets an empty model without
            // an error. The public decoder reads the model from the maker's filed data.
            model = Models.Where(m => vin.StartsWith(m.Key)).Select(m => m.Value).FirstOrDefault() ?? "";
        }

        // Five variables are returned, each with only Variable and Value. The public DecodeVin
        // answer lists many more, each also carrying ValueId and VariableId, under Count, Message
        // and SearchCriteria, which this stub leaves out.
        return new object[]
        {
            new { Variable = "Make", Value = make },
            new { Variable = "Model", Value = model },
            new { Variable = "Model Year", Value = year },
            new { Variable = "Error Code", Value = errors.Count == 0 ? "0" : string.Join(",", errors.Select(e => e.Split(' ')[0])) },
            new { Variable = "Error Text", Value = errors.Count == 0 ? "0 - VIN decoded clean." : string.Join("; ", errors) },
        };
    }

    /// <summary>The 9th character the other sixteen call for; null when one of them is not allowed.</summary>
    private static char? CheckDigit(string vin)
    {
        var sum = 0;
        for (var i = 0; i < 17; i++)
        {
            var c = vin[i];
            int value;
            if (c is >= '0' and <= '9') value = c - '0';
            else if (c is < 'A' or > 'Z' or 'I' or 'O' or 'Q') return null;
            else value = c <= 'R' ? (c - 'A') % 9 + 1 : c - 'S' + 2; // A-H 1-8, J-R 1-9, S-Z 2-9
            sum += value * Weights[i];
        }

        return sum % 11 == 10 ? 'X' : (char)('0' + sum % 11);
    }

    // ---- Billing ----

    private sealed class Shop
    {
        public string ShopId { get; set; } = "";
        public string AccessToken { get; set; } = "";
        public string InstallId { get; set; } = "";
        public string ShopName { get; set; } = "";
        public string Email { get; set; } = "";
        public string ReferralCode { get; set; } = "";
        public string? ReferredBy { get; set; }
        public DateTime RegisteredUtc { get; set; }
    }

    private void Billing(HttpListenerContext ctx, string route)
    {
        if (route == "POST v1/register")
        {
            Register(ctx);
            return;
        }

        var auth = ctx.Request.Headers["Authorization"] ?? "";
        var token = auth.StartsWith("Bearer ") ? auth.Substring(7).Trim() : "";
        if (!_shops.TryGetValue(token, out var shop))
        {
            Send(ctx, 401, new { error = "Unknown access token. Register this install first." });
            return;
        }

        var page = route switch
        {
            "POST v1/checkout" => "subscribe",
            "POST v1/checkout/seat" => "seat",
            "POST v1/portal" => "portal",
            _ => null,
        };
        if (route == "GET v1/status")
            Send(ctx, 200, Status(shop));
        else if (page != null)
            Send(ctx, 200, new { url = $"{_root}pay/{page}/{shop.ShopId}" });
        else
            Send(ctx, 404, new { error = $"No billing route {route}." });
    }

    private void Register(HttpListenerContext ctx)
    {
        using var doc = JsonDocument.Parse(ReadBody(ctx.Request));
        string Field(string name) =>
            doc.RootElement.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString()!.Trim() : "";

        var installId = Field("installId");
        if (installId.Length == 0)
        {
            Send(ctx, 400, new { error = "installId is required." });
            return;
        }

        // One shop per install: registering again keeps the shop and the day its trial began.
        var shop = _shops.Values.FirstOrDefault(s => s.InstallId == installId);
        if (shop == null)
        {
            var id = Guid.NewGuid().ToString("N");
            shop = new Shop
            {
                ShopId = id,
                AccessToken = Guid.NewGuid().ToString("N") + Guid.NewGuid().ToString("N"),
                InstallId = installId,
                ReferralCode = "TB" + id.Substring(0, 6).ToUpperInvariant(),
                RegisteredUtc = DateTime.UtcNow,
            };
            _shops[shop.AccessToken] = shop;
        }

        if (Field("shopName").Length > 0) shop.ShopName = Field("shopName");
        if (Field("email").Length > 0) shop.Email = Field("email");
        if (Field("referralCode").Length > 0) shop.ReferredBy = Field("referralCode").ToUpperInvariant();
        if (_shopsFile != null)
            File.WriteAllLines(_shopsFile, _shops.Values.Select(s => JsonSerializer.Serialize(s)));

        Send(ctx, 200, new { shopId = shop.ShopId, accessToken = shop.AccessToken });
    }

    /// <summary>
    /// No trial end is sent: the program keeps its own, so a stand-in that has just met an install
    /// never lengthens a trial that already ran out on that machine.
    /// </summary>
    private object Status(Shop shop)
    {
        var trialEnds = shop.RegisteredUtc.AddDays(TrialDays);
        var left = trialEnds - DateTime.UtcNow;
        var trial = left > TimeSpan.Zero;
        return new
        {
            status = trial ? "trial" : "locked",
            canUseApp = trial,
            currentPeriodEndUtc = (DateTime?)null,
            extraSeats = 0,
            totalSeats = 1,
            message = trial
                ? "Trial — no subscription yet."
                : "Trial ended. Subscribe to continue using Tow Bill.",
            email = shop.Email,
            shopName = shop.ShopName,
            referralCode = shop.ReferralCode,
            referralLink = $"{_root}r/{shop.ReferralCode}",
            referralPaidCount = 0,
            referralRewardsGranted = 0,
            referralNeeded = 4,
        };
    }

    private void Page(HttpListenerContext ctx, string[] parts)
    {
        var shop = parts.Length == 2 && parts[0] == "r" ? _shops.Values.FirstOrDefault(s => s.ReferralCode == parts[1])
            : parts.Length == 3 ? _shops.Values.FirstOrDefault(s => s.ShopId == parts[2])
            : null;
        var what = parts[0] == "r" ? "Referral link" : parts[1] switch
        {
            "subscribe" => "Subscribe",
            "seat" => "Add a seat",
            "portal" => "Billing portal",
            _ => null,
        };
        if (shop == null || what == null)
        {
            Send(ctx, 404, new { error = "No such page." });
            return;
        }

        SendText(ctx, 200, "text/html; charset=utf-8",
            $"<html><body><h1>{what}: {WebUtility.HtmlEncode(shop.ShopName)}</h1>"
            + "<p>This is the billing stand-in. It takes no payment; the shop stays unpaid.</p></body></html>");
    }

    // ---- Bug reports ----

    private void BugReport(HttpListenerContext ctx)
    {
        var fields = new Dictionary<string, string>();
        foreach (var pair in ReadBody(ctx.Request).Split('&'))
        {
            var eq = pair.IndexOf('=');
            if (eq > 0)
                fields[Unescape(pair.Substring(0, eq))] = Unescape(pair.Substring(eq + 1));
        }

        if (!fields.TryGetValue("summary", out var summary) || summary.Trim().Length == 0)
        {
            Send(ctx, 400, new { error = "A bug report needs a summary." });
            return;
        }

        File.AppendAllText(_bugReportsFile, JsonSerializer.Serialize(fields) + "\n");
        Send(ctx, 200, new { ok = true });
    }

    private static string Unescape(string s) => Uri.UnescapeDataString(s.Replace('+', ' '));

    // ---- Plumbing ----

    private static string ReadBody(HttpListenerRequest request)
    {
        using var reader = new StreamReader(request.InputStream, Encoding.UTF8);
        return reader.ReadToEnd();
    }

    private static void Send(HttpListenerContext ctx, int status, object body) =>
        SendText(ctx, status, "application/json; charset=utf-8", JsonSerializer.Serialize(body));

    private static void SendText(HttpListenerContext ctx, int status, string contentType, string text)
    {
        var bytes = Encoding.UTF8.GetBytes(text);
        ctx.Response.StatusCode = status;
        ctx.Response.ContentType = contentType;
        ctx.Response.ContentLength64 = bytes.Length;
        ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
        ctx.Response.Close();
    }
}
