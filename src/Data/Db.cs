/*
 * Manages a local SQLite database file: builds the connection string, opens connections with
 * foreign keys enabled, and creates the schema on startup. Initialize must run before the
 * repositories use the database, since it creates the tables, adds the disposed_utc column to an
 * existing cases table that lacks it, and seeds the single settings row and the default lookup
 * lists. Each call to Open returns a new connection that the caller owns and must dispose. Lookup
 * values for vehicle models are stored as "Make|Model" strings in one category, which
 * LookupRepository splits again when reading.
 */
using Microsoft.Data.Sqlite;

namespace TowBill.Data;

public sealed class Db
{
    private readonly string _connectionString;

    public Db(string databasePath)
    {
        // ReadWriteCreate creates the database file on first open if it does not exist.
        _connectionString = new SqliteConnectionStringBuilder
        {
            DataSource = databasePath,
            Mode = SqliteOpenMode.ReadWriteCreate
        }.ToString();
    }

    public SqliteConnection Open()
    {
        var conn = new SqliteConnection(_connectionString);
        conn.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "PRAGMA foreign_keys = ON;";
        cmd.ExecuteNonQuery();
        return conn;
    }

    public void Initialize()
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        // Every statement uses IF NOT EXISTS, so running this on an existing database leaves
        // tables and data untouched; the CHECK on settings.id limits that table to one row, and
        // UNIQUE(category, value) lets the INSERT OR IGNORE calls drop duplicates.
        cmd.CommandText = """
            CREATE TABLE IF NOT EXISTS settings (
                id INTEGER PRIMARY KEY CHECK (id = 1),
                json TEXT NOT NULL
            );

            CREATE TABLE IF NOT EXISTS lookups (
                id INTEGER PRIMARY KEY AUTOINCREMENT,
                category TEXT NOT NULL,
                value TEXT NOT NULL,
                sort_order INTEGER NOT NULL DEFAULT 0,
                UNIQUE(category, value)
            );

            CREATE TABLE IF NOT EXISTS cases (
                id INTEGER PRIMARY KEY AUTOINCREMENT,
                case_number TEXT NOT NULL UNIQUE,
                status INTEGER NOT NULL,
                hold_reason INTEGER NOT NULL,
                pay_type INTEGER NOT NULL,
                vin TEXT NOT NULL DEFAULT '',
                year TEXT NOT NULL DEFAULT '',
                make TEXT NOT NULL DEFAULT '',
                model TEXT NOT NULL DEFAULT '',
                color TEXT NOT NULL DEFAULT '',
                lot_spot TEXT NOT NULL DEFAULT '',
                tow_date TEXT NOT NULL,
                storage_start_date TEXT NOT NULL,
                tow_location TEXT NOT NULL DEFAULT '',
                agency TEXT NOT NULL DEFAULT '',
                police_report_number TEXT NOT NULL DEFAULT '',
                owner_name TEXT NOT NULL DEFAULT '',
                owner_phone TEXT NOT NULL DEFAULT '',
                insurance_claim_number TEXT NOT NULL DEFAULT '',
                truck_hours REAL NOT NULL DEFAULT 1,
                driver_hours REAL NOT NULL DEFAULT 1,
                second_truck INTEGER NOT NULL DEFAULT 0,
                second_driver INTEGER NOT NULL DEFAULT 0,
                after_hours INTEGER NOT NULL DEFAULT 0,
                apply_admin_fee INTEGER NOT NULL DEFAULT 0,
                apply_fuel INTEGER NOT NULL DEFAULT 0,
                apply_gate INTEGER NOT NULL DEFAULT 0,
                discount REAL NOT NULL DEFAULT 0,
                notes TEXT NOT NULL DEFAULT '',
                doc_title INTEGER NOT NULL DEFAULT 0,
                doc_plates INTEGER NOT NULL DEFAULT 0,
                doc_insurance INTEGER NOT NULL DEFAULT 0,
                doc_id INTEGER NOT NULL DEFAULT 0,
                release_override_reason TEXT NOT NULL DEFAULT '',
                abandoned_flagged_utc TEXT NULL,
                released_utc TEXT NULL,
                picked_up_utc TEXT NULL,
                disposed_utc TEXT NULL,
                created_utc TEXT NOT NULL,
                updated_utc TEXT NOT NULL
            );

            CREATE TABLE IF NOT EXISTS payments (
                id INTEGER PRIMARY KEY AUTOINCREMENT,
                case_id INTEGER NOT NULL,
                paid_at_utc TEXT NOT NULL,
                amount REAL NOT NULL,
                method TEXT NOT NULL,
                note TEXT NOT NULL DEFAULT '',
                FOREIGN KEY(case_id) REFERENCES cases(id) ON DELETE CASCADE
            );

            CREATE TABLE IF NOT EXISTS documents (
                id INTEGER PRIMARY KEY AUTOINCREMENT,
                case_id INTEGER NOT NULL,
                file_name TEXT NOT NULL,
                stored_path TEXT NOT NULL,
                kind INTEGER NOT NULL,
                added_utc TEXT NOT NULL,
                size_bytes INTEGER NOT NULL DEFAULT 0,
                FOREIGN KEY(case_id) REFERENCES cases(id) ON DELETE CASCADE
            );

            CREATE TABLE IF NOT EXISTS activity (
                id INTEGER PRIMARY KEY AUTOINCREMENT,
                case_id INTEGER NOT NULL,
                at_utc TEXT NOT NULL,
                message TEXT NOT NULL,
                FOREIGN KEY(case_id) REFERENCES cases(id) ON DELETE CASCADE
            );

            CREATE INDEX IF NOT EXISTS idx_cases_status ON cases(status);
            CREATE INDEX IF NOT EXISTS idx_cases_vin ON cases(vin);
            CREATE INDEX IF NOT EXISTS idx_cases_number ON cases(case_number);
            """;
        cmd.ExecuteNonQuery();

        // CREATE TABLE IF NOT EXISTS never alters an existing table, so a cases table created
        // without disposed_utc only gets the column here.
        EnsureColumn(conn, "cases", "disposed_utc", "TEXT NULL");
        SeedDefaults(conn);
    }

    /// <summary>
    /// Reads the table's column list and returns early on a case-insensitive name match; otherwise
    /// appends the column with the given type clause.
    /// </summary>
    private static void EnsureColumn(SqliteConnection conn, string table, string column, string typeSql)
    {
        using var pragma = conn.CreateCommand();
        pragma.CommandText = $"PRAGMA table_info({table});";
        using var r = pragma.ExecuteReader();
        while (r.Read())
        {
            var name = r.GetString(1);
            if (string.Equals(name, column, StringComparison.OrdinalIgnoreCase))
                return;
        }

        using var add = conn.CreateCommand();
        add.CommandText = $"ALTER TABLE {table} ADD COLUMN {column} {typeSql};";
        add.ExecuteNonQuery();
    }

    /// <summary>
    /// The settings row is inserted only when missing, holding a freshly serialized AppSettings
    /// with its default values.
    /// </summary>
    private static void SeedDefaults(SqliteConnection conn)
    {
        using (var check = conn.CreateCommand())
        {
            check.CommandText = "SELECT COUNT(*) FROM settings WHERE id = 1;";
            var n = Convert.ToInt32(check.ExecuteScalar());
            if (n == 0)
            {
                var defaults = System.Text.Json.JsonSerializer.Serialize(new Models.AppSettings());
                using var ins = conn.CreateCommand();
                ins.CommandText = "INSERT INTO settings (id, json) VALUES (1, $json);";
                ins.Parameters.AddWithValue("$json", defaults);
                ins.ExecuteNonQuery();
            }
        }

        using (var check = conn.CreateCommand())
        {
            check.CommandText = "SELECT COUNT(*) FROM lookups;";
            var n = Convert.ToInt32(check.ExecuteScalar());
            // Lookups are seeded only when the table is completely empty, so if any value remains,
            // deleted defaults are not restored.
            if (n > 0) return;
        }

        var colors = new[]
        {
            "Black", "White", "Silver", "Gray", "Red", "Blue", "Green", "Yellow", "Orange",
            "Brown", "Gold", "Maroon", "Tan", "Other"
        };
        var makes = new[]
        {
            "Chevrolet", "Ford", "GMC", "Dodge", "Ram", "Toyota", "Honda", "Nissan", "Jeep",
            "Hyundai", "Kia", "Subaru", "BMW", "Mercedes-Benz", "Volkswagen", "Chrysler", "Buick",
            "Cadillac", "Mazda", "Other"
        };
        var models = new[]
        {
            ("Chevrolet", "Silverado"), ("Chevrolet", "Malibu"), ("Chevrolet", "Equinox"),
            ("Ford", "F-150"), ("Ford", "Escape"), ("Ford", "Explorer"),
            ("GMC", "Sierra"), ("GMC", "Terrain"),
            ("Dodge", "Charger"), ("Dodge", "Durango"),
            ("Ram", "1500"), ("Ram", "2500"),
            ("Toyota", "Camry"), ("Toyota", "Corolla"), ("Toyota", "Rav4"),
            ("Honda", "Civic"), ("Honda", "Accord"), ("Honda", "CR-V"),
            ("Nissan", "Altima"), ("Nissan", "Rogue"),
            ("Jeep", "Wrangler"), ("Jeep", "Grand Cherokee"),
            ("Other", "Other")
        };
        var agencies = new[] { "Private Property" };

        // The sort counter restarts at zero for each category, giving each list its own 0-based
        // display order.
        var sort = 0;
        foreach (var a in agencies) InsertLookup(conn, "agency", a, sort++);
        sort = 0;
        foreach (var c in colors) InsertLookup(conn, "color", c, sort++);
        sort = 0;
        foreach (var m in makes) InsertLookup(conn, "make", m, sort++);
        sort = 0;
        // Models are keyed as "Make|Model", for example "Ford|F-150", all under the single "model"
        // category.
        foreach (var (make, model) in models)
            InsertLookup(conn, "model", make + "|" + model, sort++);
    }

    private static void InsertLookup(SqliteConnection conn, string category, string value, int sort)
    {
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "INSERT OR IGNORE INTO lookups (category, value, sort_order) VALUES ($c, $v, $s);";
        cmd.Parameters.AddWithValue("$c", category);
        cmd.Parameters.AddWithValue("$v", value);
        cmd.Parameters.AddWithValue("$s", sort);
        cmd.ExecuteNonQuery();
    }
}
