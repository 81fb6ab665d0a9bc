using TowBill.Models;

namespace TowBill.Data;

/// <summary>
/// Loads and stores application settings as one JSON document in the single settings row.
/// </summary>
public sealed class SettingsRepository
{
    private readonly Db _db;

    public SettingsRepository(Db db) => _db = db;

    public AppSettings Get()
    {
        using var conn = _db.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT json FROM settings WHERE id = 1;";
        var json = cmd.ExecuteScalar()?.ToString();
        // A missing row or blank JSON yields default settings.
        if (string.IsNullOrWhiteSpace(json))
            return new AppSettings();
        return System.Text.Json.JsonSerializer.Deserialize<AppSettings>(json) ?? new AppSettings();
    }

    public void Save(AppSettings settings)
    {
        var json = System.Text.Json.JsonSerializer.Serialize(settings);
        using var conn = _db.Open();
        using var cmd = conn.CreateCommand();
        // Updates only an existing row, which Db.Initialize creates; without that row the save
        // writes nothing.
        cmd.CommandText = "UPDATE settings SET json = $json WHERE id = 1;";
        cmd.Parameters.AddWithValue("$json", json);
        cmd.ExecuteNonQuery();
    }
}
