/*
 * Reads and edits the lookup lists kept in the lookups table, opening a short-lived connection per
 * call. Models are stored as "Make|Model" values and filtered per make when read.
 */
namespace TowBill.Data;

public sealed class LookupRepository
{
    private readonly Db _db;

    public LookupRepository(Db db) => _db = db;

    /// <summary>
    /// Returns values in seeded or appended order, with ties broken alphabetically; an unknown
    /// category yields an empty list.
    /// </summary>
    public List<string> Get(string category)
    {
        using var conn = _db.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = """
            SELECT value FROM lookups
            WHERE category = $c
            ORDER BY sort_order, value;
            """;
        cmd.Parameters.AddWithValue("$c", category);

        var list = new List<string>();
        using var r = cmd.ExecuteReader();
        while (r.Read()) list.Add(r.GetString(0));
        return list;
    }

    /// <summary>
    /// Matches the make prefix case-insensitively and strips it, so "Ford|F-150" yields "F-150";
    /// results are deduplicated and re-sorted alphabetically, ignoring sort_order.
    /// </summary>
    public List<string> GetModelsForMake(string make)
    {
        var all = Get("model");
        var prefix = make + "|";
        return all
            .Where(v => v.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            .Select(v => v[prefix.Length..])
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(x => x)
            .ToList();
    }

    public void Add(string category, string value)
    {
        value = value.Trim();
        if (string.IsNullOrWhiteSpace(value)) return;

        using var conn = _db.Open();
        using var cmd = conn.CreateCommand();
        // The new value goes after the category's current highest sort_order, or gets 1 when the
        // category is empty; an existing value is left unchanged.
        cmd.CommandText = """
            INSERT OR IGNORE INTO lookups (category, value, sort_order)
            VALUES ($c, $v, (SELECT COALESCE(MAX(sort_order),0)+1 FROM lookups WHERE category = $c));
            """;
        cmd.Parameters.AddWithValue("$c", category);
        cmd.Parameters.AddWithValue("$v", value);
        cmd.ExecuteNonQuery();
    }

    public void Remove(string category, string value)
    {
        using var conn = _db.Open();
        using var cmd = conn.CreateCommand();
        // Matches the value exactly without trimming, unlike Add.
        cmd.CommandText = "DELETE FROM lookups WHERE category = $c AND value = $v;";
        cmd.Parameters.AddWithValue("$c", category);
        cmd.Parameters.AddWithValue("$v", value);
        cmd.ExecuteNonQuery();
    }

    public void AddModel(string make, string model)
    {
        Add("model", make.Trim() + "|" + model.Trim());
    }
}
