/*
 * Persists towing cases and their payments, activity log entries and document records in SQLite,
 * and fills in the derived money and abandonment fields when cases are read back. Every public
 * method opens its own connection through the shared Db. Multi-statement writes run in one
 * transaction that also appends an activity row, so a change and its log entry commit or roll back
 * together. Case rows are written by BindCase and read by ReadCase, which must agree on column
 * names and on how values are encoded: enums and flags as integers, dates as text. Reads then run
 * FeeCalculator and AbandonedService against the current settings.
 */
using System.Globalization;
using System.Data;
using Microsoft.Data.Sqlite;
using TowBill.Models;
using TowBill.Services;

namespace TowBill.Data;

/// <summary>
/// Holds no open connection or cached data between calls, so each method works on the database
/// state at the moment it runs.
/// </summary>
public sealed class CaseRepository
{
    /// <summary>
    /// Source of connections; each method disposes the connection it opens before returning.
    /// </summary>
    private readonly Db _db;
    /// <summary>
    /// Read on each case query so that fee totals and the abandoned flag follow the current
    /// settings, not the settings at construction time.
    /// </summary>
    private readonly SettingsRepository _settings;

    // Explicit column list for INSERT and UPDATE
    private const string InsertSql = @"INSERT INTO cases (
    case_number, status, hold_reason, pay_type, vin, year, make, model, color, lot_spot,
    tow_date, storage_start_date, tow_location, agency, police_report_number,
    owner_name, owner_phone, insurance_claim_number,
    truck_hours, driver_hours, second_truck, second_driver, after_hours,
    apply_admin_fee, apply_fuel, apply_gate, discount, notes,
    doc_title, doc_plates, doc_insurance, doc_id, release_override_reason,
    abandoned_flagged_utc, released_utc, picked_up_utc, disposed_utc, created_utc, updated_utc
) VALUES (
    $case_number, $status, $hold_reason, $pay_type, $vin, $year, $make, $model, $color, $lot_spot,
    $tow_date, $storage_start_date, $tow_location, $agency, $police_report_number,
    $owner_name, $owner_phone, $insurance_claim_number,
    $truck_hours, $driver_hours, $second_truck, $second_driver, $after_hours,
    $apply_admin_fee, $apply_fuel, $apply_gate, $discount, $notes,
    $doc_title, $doc_plates, $doc_insurance, $doc_id, $release_override_reason,
    $abandoned_flagged_utc, $released_utc, $picked_up_utc, $disposed_utc, $created_utc, $updated_utc
);";

    /// <summary>
    /// Leaves out created_utc, so an update keeps the stored creation time even though BindCase
    /// also supplies that value; $id is added by Update after binding.
    /// </summary>
    private const string UpdateSql = @"UPDATE cases SET
    case_number=$case_number, status=$status, hold_reason=$hold_reason, pay_type=$pay_type,
    vin=$vin, year=$year, make=$make, model=$model, color=$color, lot_spot=$lot_spot,
    tow_date=$tow_date, storage_start_date=$storage_start_date, tow_location=$tow_location,
    agency=$agency, police_report_number=$police_report_number,
    owner_name=$owner_name, owner_phone=$owner_phone, insurance_claim_number=$insurance_claim_number,
    truck_hours=$truck_hours, driver_hours=$driver_hours, second_truck=$second_truck,
    second_driver=$second_driver, after_hours=$after_hours,
    apply_admin_fee=$apply_admin_fee, apply_fuel=$apply_fuel, apply_gate=$apply_gate,
    discount=$discount, notes=$notes,
    doc_title=$doc_title, doc_plates=$doc_plates, doc_insurance=$doc_insurance, doc_id=$doc_id,
    release_override_reason=$release_override_reason,
    abandoned_flagged_utc=$abandoned_flagged_utc, released_utc=$released_utc,
    picked_up_utc=$picked_up_utc, disposed_utc=$disposed_utc, updated_utc=$updated_utc
WHERE id = $id;";

    public CaseRepository(Db db, SettingsRepository settings)
    {
        _db = db;
        _settings = settings;
    }

    // ---------- Query ----------

    /// <summary>
    /// Board listing. onLotOnly excludes released/picked-up/disposed cases.
    /// </summary>
    public List<VehicleCase> GetBoardCases(string? search = null, CaseStatus? statusFilter = null,
                                           bool onLotOnly = true)
    {
        // Settings are fetched once before the query, so every row in one listing is priced and
        // flagged against the same values.
        var settings = _settings.Get();
        using var conn = _db.Open();
        using var cmd = conn.CreateCommand();

        // The correlated SUM is NULL for a case with no payments; COALESCE turns that into 0 so
        // the GetDecimal call below never meets a NULL.
        var sql = @"SELECT c.*,
       COALESCE((SELECT SUM(amount) FROM payments p WHERE p.case_id = c.id), 0) AS paid_total
FROM cases c
WHERE 1 = 1";
        // The status filter tests the stored integer values; these numbers must track the
        // CaseStatus values they stand for. The starting "WHERE 1 = 1" lets each filter add its
        // own " AND ..." clause.
        if (onLotOnly) sql += " AND c.status IN (0, 1, 2, 5)";
        // This combines with the on-lot filter, so asking for a status outside 0, 1, 2 or 5
        // returns nothing unless onLotOnly is false.
        if (statusFilter is not null)
        {
            sql += " AND c.status = $status";
            cmd.Parameters.AddWithValue("$status", (int)statusFilter.Value);
        }
        // User text only reaches the SQL as the $q parameter. One pattern is tested against nine
        // columns, so a match in any of them keeps the row.
        if (!string.IsNullOrWhiteSpace(search))
        {
            sql += @" AND (
    c.case_number LIKE $q OR c.vin LIKE $q OR c.make LIKE $q OR c.model LIKE $q
    OR c.owner_name LIKE $q OR c.agency LIKE $q OR c.lot_spot LIKE $q
    OR c.police_report_number LIKE $q OR c.color LIKE $q
 )";
            // Trimming and wrapping in % turns the search into a substring match; for example "
            // civic " becomes "%civic%".
            cmd.Parameters.AddWithValue("$q", "%" + search.Trim() + "%");
        }
        // Newest first, tiebreak by id
        sql += " ORDER BY c.tow_date DESC, c.id DESC;";
        cmd.CommandText = sql;

        var list = new List<VehicleCase>();
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            // ReadCase fills the stored columns only; the three derived properties below are set
            // per row after it.
            var vc = ReadCase(reader);
            vc.PaidTotal = reader.GetDecimal(reader.GetOrdinal("paid_total"));
            // The charges total is recomputed on every read from the case fields and settings and
            // is never stored.
            var breakdown = FeeCalculator.Calculate(vc, settings);
            vc.ChargesTotal = breakdown.Total;
            vc.IsAbandonedFlagged = AbandonedService.ShouldFlag(vc, settings);
            list.Add(vc);
        }
        return list;
    }

    /// <summary>
    /// Same query and derived fields as one board row, but with no status filter, so released,
    /// picked-up or disposed cases are found too. Returns null when no row has that id.
    /// </summary>
    public VehicleCase? GetById(long id)
    {
        var settings = _settings.Get();
        using var conn = _db.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = @"SELECT c.*,
       COALESCE((SELECT SUM(amount) FROM payments p WHERE p.case_id = c.id), 0) AS paid_total
FROM cases c WHERE c.id = $id;";
        cmd.Parameters.AddWithValue("$id", id);
        using var reader = cmd.ExecuteReader();
        if (!reader.Read()) return null;
        var vc = ReadCase(reader);
        vc.PaidTotal = reader.GetDecimal(reader.GetOrdinal("paid_total"));
        vc.ChargesTotal = FeeCalculator.Calculate(vc, settings).Total;
        vc.IsAbandonedFlagged = AbandonedService.ShouldFlag(vc, settings);
        return vc;
    }

    public string NextCaseNumber()
    {
        // The prefix comes from the local calendar day, so numbers restart at 001 each day.
        var prefix = DateTime.Today.ToString("yyyyMMdd");
        using var conn = _db.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = @"SELECT COUNT(*) FROM cases WHERE case_number LIKE $p;";
        // The pattern matches every case number that begins with today's prefix and a dash.
        cmd.Parameters.AddWithValue("$p", prefix + "-%");
        // The next number starts at the count of today's cases plus one and steps past numbers
        // already taken (a delete leaves a gap); two callers running at once can still get the
        // same number.
        var n = Convert.ToInt32(cmd.ExecuteScalar()) + 1;
        while (CaseNumberExists($"{prefix}-{n:D3}")) n++;
        // D3 pads to three digits, so 5 gives "-005"; past 999 the number simply grows to four
        // digits.
        return $"{prefix}-{n:D3}";
    }

    /// <summary>
    /// Blank input returns false without a query. Other input is trimmed, so " X " is looked up as
    /// "X".
    /// </summary>
    public bool CaseNumberExists(string caseNumber)
    {
        if (string.IsNullOrWhiteSpace(caseNumber)) return false;
        using var conn = _db.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT 1 FROM cases WHERE case_number = $n LIMIT 1;";
        cmd.Parameters.AddWithValue("$n", caseNumber.Trim());
        return cmd.ExecuteScalar() is not null;
    }

    /// <summary>True if a case with the same VIN and tow date already exists (import dedup).</summary>
    public bool HasVinOnTowDate(string vin, DateTime towDate)
    {
        // A blank VIN never counts as a duplicate, so imports without a VIN are not stopped here.
        if (string.IsNullOrWhiteSpace(vin)) return false;
        using var conn = _db.Open();
        using var cmd = conn.CreateCommand();
        // Both sides are trimmed and upper-cased, and SQLite's date() drops any time part, so
        // "abc123 " on the same day as a stored "ABC123" is a match.
        cmd.CommandText = @"SELECT 1 FROM cases
WHERE UPPER(TRIM(vin)) = $v
  AND date(tow_date) = date($d)
LIMIT 1;";
        cmd.Parameters.AddWithValue("$v", vin.Trim().ToUpperInvariant());
        // Only the calendar day of towDate is sent, in the same yyyy-MM-dd form that BindCase
        // writes.
        cmd.Parameters.AddWithValue("$d", towDate.Date.ToString("yyyy-MM-dd"));
        return cmd.ExecuteScalar() is not null;
    }

    /// <summary>
    /// True if a case was already imported from this source file (any date). Prevents re-import.
    /// </summary>
    public bool WasImportedFromFile(string fileName)
    {
        // The check is an exact text match on the activity log, so it works only if the import
        // writes its message with this same prefix and the same trimmed file name.
        if (string.IsNullOrWhiteSpace(fileName)) return false;
        using var conn = _db.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = @"SELECT 1 FROM activity
WHERE message = $m
LIMIT 1;";
        cmd.Parameters.AddWithValue("$m", "Imported from Impound Tracker: " + fileName.Trim());
        return cmd.ExecuteScalar() is not null;
    }

    // ---------- Insert / Update / Delete ----------

    public long Insert(VehicleCase c, string activityMessage)
    {
        // Both timestamps are set on the passed object, so the caller sees the values that were
        // written.
        c.CreatedUtc = DateTime.UtcNow;
        c.UpdatedUtc = c.CreatedUtc;
        // NextCaseNumber opens its own connection, so the number is chosen before, and outside,
        // the transaction below.
        if (string.IsNullOrWhiteSpace(c.CaseNumber))
            c.CaseNumber = NextCaseNumber();

        using var conn = _db.Open();
        // If any step throws before Commit, disposing the transaction rolls back the case row and
        // its activity row together.
        using var tx = conn.BeginTransaction();
        using (var cmd = conn.CreateCommand())
        {
            cmd.Transaction = tx;
            cmd.CommandText = InsertSql;
            BindCase(cmd, c);
            cmd.ExecuteNonQuery();
        }
        // last_insert_rowid() is tracked per connection, so it must run on this connection, after
        // the INSERT, to get the new case's id.
        using (var cmd2 = conn.CreateCommand())
        {
            cmd2.Transaction = tx;
            cmd2.CommandText = "SELECT last_insert_rowid();";
            var id = Convert.ToInt64(cmd2.ExecuteScalar());
            // The new id is written back into the passed case as well as returned.
            c.Id = id;
            AddActivity(conn, tx, id, activityMessage);
            tx.Commit();
            return id;
        }
    }

    /// <summary>
    /// Overwrites every column in UpdateSql from the passed object, so fields left unset on it are
    /// saved as their defaults or empty strings.
    /// </summary>
    public void Update(VehicleCase c, string? activityMessage = null)
    {
        c.UpdatedUtc = DateTime.UtcNow;
        using var conn = _db.Open();
        using var tx = conn.BeginTransaction();
        using (var cmd = conn.CreateCommand())
        {
            cmd.Transaction = tx;
            cmd.CommandText = UpdateSql;
            BindCase(cmd, c);
            // The row is matched on c.Id; if no row has that id, nothing is updated, but an
            // activity message is still written.
            cmd.Parameters.AddWithValue("$id", c.Id);
            cmd.ExecuteNonQuery();
        }
        // A null or blank message skips logging, and the update commits alone.
        if (!string.IsNullOrWhiteSpace(activityMessage))
            AddActivity(conn, tx, c.Id, activityMessage);
        tx.Commit();
    }

    /// <summary>
    /// Deletes the case row with no transaction. The folder cleanup runs after it, so a failure
    /// there cannot undo the delete.
    /// </summary>
    public void Delete(long id)
    {
        using var conn = _db.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "DELETE FROM cases WHERE id = $id;";
        cmd.Parameters.AddWithValue("$id", id);
        cmd.ExecuteNonQuery();

        // Remove stored documents folder (best-effort)
        try
        {
            // Stored files for a case are kept in a folder named after its id under DocumentsRoot.
            var dir = Path.Combine(AppPaths.DocumentsRoot, id.ToString());
            if (Directory.Exists(dir)) Directory.Delete(dir, recursive: true);
        }
        catch { /* ignore cleanup failures */ }
    }

    // ---------- Payments / Activity / Documents ----------

    public List<Payment> GetPayments(long caseId)
    {
        using var conn = _db.Open();
        using var cmd = conn.CreateCommand();
        // Columns are read by position below, so this select list and the reader ordinals must
        // stay in the same order.
        cmd.CommandText = "SELECT id, case_id, paid_at_utc, amount, method, note FROM payments WHERE case_id = $id ORDER BY paid_at_utc DESC;";
        cmd.Parameters.AddWithValue("$id", caseId);
        var list = new List<Payment>();
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            list.Add(new Payment
            {
                Id = reader.GetInt64(0),
                CaseId = reader.GetInt64(1),
                PaidAtUtc = DateTime.Parse(reader.GetString(2), null, DateTimeStyles.RoundtripKind),
                Amount = reader.GetDecimal(3),
                Method = reader.GetString(4),
                Note = reader.GetString(5)
            });
        }
        return list;
    }

    /// <summary>
    /// The payment row and its activity entry share one transaction, so a logged payment always has
    /// its row and the reverse.
    /// </summary>
    public void AddPayment(Payment payment, string activityMessage)
    {
        using var conn = _db.Open();
        using var tx = conn.BeginTransaction();
        using (var cmd = conn.CreateCommand())
        {
            cmd.Transaction = tx;
            cmd.CommandText = @"INSERT INTO payments (case_id, paid_at_utc, amount, method, note)
VALUES ($caseId, $paidAt, $amount, $method, $note);";
            cmd.Parameters.AddWithValue("$caseId", payment.CaseId);
            // The "o" round-trip format keeps full precision and the kind marker, and GetPayments
            // parses it back with RoundtripKind.
            cmd.Parameters.AddWithValue("$paidAt", payment.PaidAtUtc.ToString("o"));
            cmd.Parameters.AddWithValue("$amount", payment.Amount);
            cmd.Parameters.AddWithValue("$method", payment.Method);
            // A null note is stored as an empty string, which lets GetPayments read the column
            // with GetString.
            cmd.Parameters.AddWithValue("$note", payment.Note ?? "");
            cmd.ExecuteNonQuery();
        }
        AddActivity(conn, tx, payment.CaseId, activityMessage);
        tx.Commit();
    }

    public List<ActivityEntry> GetActivity(long caseId)
    {
        using var conn = _db.Open();
        using var cmd = conn.CreateCommand();
        // at_utc is ISO text from the "o" format, so ordering it as a string puts the newest
        // entries first as long as every row uses that format.
        cmd.CommandText = "SELECT id, case_id, at_utc, message FROM activity WHERE case_id = $id ORDER BY at_utc DESC;";
        cmd.Parameters.AddWithValue("$id", caseId);
        var list = new List<ActivityEntry>();
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            list.Add(new ActivityEntry
            {
                Id = reader.GetInt64(0),
                CaseId = reader.GetInt64(1),
                AtUtc = DateTime.Parse(reader.GetString(2), null, DateTimeStyles.RoundtripKind),
                Message = reader.GetString(3)
            });
        }
        return list;
    }

    /// <summary>
    /// Wraps the single insert in a transaction only because AddActivity takes one; the caller
    /// supplies the whole message text.
    /// </summary>
    public void AddActivityMessage(long caseId, string message)
    {
        using var conn = _db.Open();
        using var tx = conn.BeginTransaction();
        AddActivity(conn, tx, caseId, message);
        tx.Commit();
    }

    public List<CaseDocument> GetDocuments(long caseId)
    {
        using var conn = _db.Open();
        using var cmd = conn.CreateCommand();
        // Columns are read by position, so this list must match the ordinals 0 to 6 used below.
        cmd.CommandText = "SELECT id, case_id, file_name, stored_path, kind, added_utc, size_bytes FROM documents WHERE case_id = $id ORDER BY added_utc DESC;";
        cmd.Parameters.AddWithValue("$id", caseId);
        var list = new List<CaseDocument>();
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            list.Add(new CaseDocument
            {
                Id = reader.GetInt64(0),
                CaseId = reader.GetInt64(1),
                FileName = reader.GetString(2),
                StoredPath = reader.GetString(3),
                Kind = (DocumentKind)reader.GetInt32(4),
                AddedUtc = DateTime.Parse(reader.GetString(5), null, DateTimeStyles.RoundtripKind),
                SizeBytes = reader.GetInt64(6)
            });
        }
        return list;
    }

    /// <summary>
    /// Inserts only the database record; copying the file to StoredPath is done elsewhere. Returns
    /// the new document id without setting doc.Id.
    /// </summary>
    public long AddDocument(CaseDocument doc)
    {
        using var conn = _db.Open();
        using var tx = conn.BeginTransaction();
        using (var cmd = conn.CreateCommand())
        {
            cmd.Transaction = tx;
            cmd.CommandText = @"INSERT INTO documents (case_id, file_name, stored_path, kind, added_utc, size_bytes)
VALUES ($caseId, $name, $path, $kind, $added, $size);";
            cmd.Parameters.AddWithValue("$caseId", doc.CaseId);
            cmd.Parameters.AddWithValue("$name", doc.FileName);
            cmd.Parameters.AddWithValue("$path", doc.StoredPath);
            cmd.Parameters.AddWithValue("$kind", (int)doc.Kind);
            cmd.Parameters.AddWithValue("$added", doc.AddedUtc.ToString("o"));
            cmd.Parameters.AddWithValue("$size", doc.SizeBytes);
            cmd.ExecuteNonQuery();
        }
        // As in Insert, last_insert_rowid() must run on the same connection and transaction as the
        // INSERT above.
        using (var cmd2 = conn.CreateCommand())
        {
            cmd2.Transaction = tx;
            cmd2.CommandText = "SELECT last_insert_rowid();";
            var id = Convert.ToInt64(cmd2.ExecuteScalar());
            // The log entry records the original file name, not the stored path.
            AddActivity(conn, tx, doc.CaseId, "Document added: " + doc.FileName);
            tx.Commit();
            return id;
        }
    }

    /// <summary>
    /// Deletes only the documents row; fileName is used solely for the activity message, and caseId
    /// only to attach that message.
    /// </summary>
    public void RemoveDocument(long documentId, long caseId, string fileName)
    {
        using var conn = _db.Open();
        using var tx = conn.BeginTransaction();
        using (var cmd = conn.CreateCommand())
        {
            cmd.Transaction = tx;
            cmd.CommandText = "DELETE FROM documents WHERE id = $id;";
            cmd.Parameters.AddWithValue("$id", documentId);
            cmd.ExecuteNonQuery();
        }
        AddActivity(conn, tx, caseId, "Document removed: " + fileName);
        tx.Commit();
    }

    /// <summary>On-lot cases that should be flagged abandoned, oldest tow first.</summary>
    public List<VehicleCase> GetAbandonedCandidates(AppSettings settings)
    {
        // Starts from the default board listing, so only on-lot cases are considered. The filter
        // uses the passed settings, while the IsAbandonedFlagged values already on each case come
        // from the stored settings.
        return GetBoardCases()
            .Where(c => AbandonedService.ShouldFlag(c, settings))
            .OrderBy(c => c.TowDate)
            .ToList();
    }

    // ---------- Helpers ----------

    private static void AddActivity(SqliteConnection conn, SqliteTransaction? tx, long caseId, string message)
    {
        // Used inside the callers' transactions, so the log row commits or rolls back with the
        // change it describes. The timestamp is taken here at write time, not from the caller.
        using var cmd = conn.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = "INSERT INTO activity (case_id, at_utc, message) VALUES ($id, $at, $msg);";
        cmd.Parameters.AddWithValue("$id", caseId);
        cmd.Parameters.AddWithValue("$at", DateTime.UtcNow.ToString("o"));
        cmd.Parameters.AddWithValue("$msg", message);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Supplies every parameter named in InsertSql; UpdateSql uses all of them except $created_utc.
    /// Null text becomes an empty string, booleans become 1 or 0, and enums become their integer
    /// values.
    /// </summary>
    private static void BindCase(SqliteCommand cmd, VehicleCase c)
    {
        cmd.Parameters.AddWithValue("$case_number", c.CaseNumber);
        cmd.Parameters.AddWithValue("$status", (int)c.Status);
        cmd.Parameters.AddWithValue("$hold_reason", (int)c.HoldReason);
        cmd.Parameters.AddWithValue("$pay_type", (int)c.PayType);
        cmd.Parameters.AddWithValue("$vin", c.Vin ?? "");
        cmd.Parameters.AddWithValue("$year", c.Year ?? "");
        cmd.Parameters.AddWithValue("$make", c.Make ?? "");
        cmd.Parameters.AddWithValue("$model", c.Model ?? "");
        cmd.Parameters.AddWithValue("$color", c.Color ?? "");
        cmd.Parameters.AddWithValue("$lot_spot", c.LotSpot ?? "");
        // Only the date part of the tow and storage-start dates is stored; any time of day is
        // dropped.
        cmd.Parameters.AddWithValue("$tow_date", c.TowDate.ToString("yyyy-MM-dd"));
        cmd.Parameters.AddWithValue("$storage_start_date", c.StorageStartDate.ToString("yyyy-MM-dd"));
        cmd.Parameters.AddWithValue("$tow_location", c.TowLocation ?? "");
        cmd.Parameters.AddWithValue("$agency", c.Agency ?? "");
        cmd.Parameters.AddWithValue("$police_report_number", c.PoliceReportNumber ?? "");
        cmd.Parameters.AddWithValue("$owner_name", c.OwnerName ?? "");
        cmd.Parameters.AddWithValue("$owner_phone", c.OwnerPhone ?? "");
        cmd.Parameters.AddWithValue("$insurance_claim_number", c.InsuranceClaimNumber ?? "");
        cmd.Parameters.AddWithValue("$truck_hours", c.TruckHours);
        cmd.Parameters.AddWithValue("$driver_hours", c.DriverHours);
        cmd.Parameters.AddWithValue("$second_truck", c.SecondTruck ? 1 : 0);
        cmd.Parameters.AddWithValue("$second_driver", c.SecondDriver ? 1 : 0);
        cmd.Parameters.AddWithValue("$after_hours", c.AfterHours ? 1 : 0);
        cmd.Parameters.AddWithValue("$apply_admin_fee", c.ApplyAdminFee ? 1 : 0);
        cmd.Parameters.AddWithValue("$apply_fuel", c.ApplyFuelSurcharge ? 1 : 0);
        cmd.Parameters.AddWithValue("$apply_gate", c.ApplyGateFee ? 1 : 0);
        cmd.Parameters.AddWithValue("$discount", c.Discount);
        cmd.Parameters.AddWithValue("$notes", c.Notes ?? "");
        cmd.Parameters.AddWithValue("$doc_title", c.DocTitleReceived ? 1 : 0);
        cmd.Parameters.AddWithValue("$doc_plates", c.DocPlatesReceived ? 1 : 0);
        cmd.Parameters.AddWithValue("$doc_insurance", c.DocInsuranceReceived ? 1 : 0);
        cmd.Parameters.AddWithValue("$doc_id", c.DocIdReceived ? 1 : 0);
        cmd.Parameters.AddWithValue("$release_override_reason", c.ReleaseOverrideReason ?? "");
        // Optional timestamps are stored as SQL NULL when unset rather than as empty text;
        // ReadCase relies on this to tell "never happened" apart from a value.
        cmd.Parameters.AddWithValue("$abandoned_flagged_utc", c.AbandonedFlaggedUtc?.ToString("o") ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("$released_utc", c.ReleasedUtc?.ToString("o") ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("$picked_up_utc", c.PickedUpUtc?.ToString("o") ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("$disposed_utc", c.DisposedUtc?.ToString("o") ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("$created_utc", c.CreatedUtc.ToString("o"));
        cmd.Parameters.AddWithValue("$updated_utc", c.UpdatedUtc.ToString("o"));
    }

    /// <summary>
    /// Reads columns by name, so the result works with any SELECT that includes all case columns,
    /// such as the c.* queries above. Derived fields are left for the callers to fill in.
    /// </summary>
    private static VehicleCase ReadCase(SqliteDataReader reader)
    {
        // Used only for the four nullable timestamp columns; every other text column is read with
        // GetString, which needs the non-null values BindCase writes.
        static string? TextOrNull(SqliteDataReader r, string name)
        {
            var ord = r.GetOrdinal(name);
            return r.IsDBNull(ord) ? null : r.GetString(ord);
        }
        var c = new VehicleCase
        {
            Id = reader.GetInt64(reader.GetOrdinal("id")),
            CaseNumber = reader.GetString(reader.GetOrdinal("case_number")),
            Status = (CaseStatus)reader.GetInt32(reader.GetOrdinal("status")),
            HoldReason = (HoldReason)reader.GetInt32(reader.GetOrdinal("hold_reason")),
            PayType = (PayType)reader.GetInt32(reader.GetOrdinal("pay_type")),
            Vin = reader.GetString(reader.GetOrdinal("vin")),
            Year = reader.GetString(reader.GetOrdinal("year")),
            Make = reader.GetString(reader.GetOrdinal("make")),
            Model = reader.GetString(reader.GetOrdinal("model")),
            Color = reader.GetString(reader.GetOrdinal("color")),
            LotSpot = reader.GetString(reader.GetOrdinal("lot_spot")),
            TowDate = DateTime.Parse(reader.GetString(reader.GetOrdinal("tow_date"))),
            StorageStartDate = DateTime.Parse(reader.GetString(reader.GetOrdinal("storage_start_date"))),
            TowLocation = reader.GetString(reader.GetOrdinal("tow_location")),
            Agency = reader.GetString(reader.GetOrdinal("agency")),
            PoliceReportNumber = reader.GetString(reader.GetOrdinal("police_report_number")),
            OwnerName = reader.GetString(reader.GetOrdinal("owner_name")),
            OwnerPhone = reader.GetString(reader.GetOrdinal("owner_phone")),
            InsuranceClaimNumber = reader.GetString(reader.GetOrdinal("insurance_claim_number")),
            TruckHours = Convert.ToDecimal(reader.GetDouble(reader.GetOrdinal("truck_hours"))),
            DriverHours = Convert.ToDecimal(reader.GetDouble(reader.GetOrdinal("driver_hours"))),
            SecondTruck = reader.GetInt32(reader.GetOrdinal("second_truck")) == 1,
            SecondDriver = reader.GetInt32(reader.GetOrdinal("second_driver")) == 1,
            AfterHours = reader.GetInt32(reader.GetOrdinal("after_hours")) == 1,
            ApplyAdminFee = reader.GetInt32(reader.GetOrdinal("apply_admin_fee")) == 1,
            ApplyFuelSurcharge = reader.GetInt32(reader.GetOrdinal("apply_fuel")) == 1,
            ApplyGateFee = reader.GetInt32(reader.GetOrdinal("apply_gate")) == 1,
            Discount = Convert.ToDecimal(reader.GetDouble(reader.GetOrdinal("discount"))),
            Notes = reader.GetString(reader.GetOrdinal("notes")),
            DocTitleReceived = reader.GetInt32(reader.GetOrdinal("doc_title")) == 1,
            DocPlatesReceived = reader.GetInt32(reader.GetOrdinal("doc_plates")) == 1,
            DocInsuranceReceived = reader.GetInt32(reader.GetOrdinal("doc_insurance")) == 1,
            DocIdReceived = reader.GetInt32(reader.GetOrdinal("doc_id")) == 1,
            ReleaseOverrideReason = reader.GetString(reader.GetOrdinal("release_override_reason")),
        };
        // Each optional timestamp stays null when the column is NULL; otherwise it is parsed with
        // RoundtripKind to keep the kind written by the "o" format.
        var af = TextOrNull(reader, "abandoned_flagged_utc"); c.AbandonedFlaggedUtc = af is null ? null : DateTime.Parse(af, null, DateTimeStyles.RoundtripKind);
        var rl = TextOrNull(reader, "released_utc"); c.ReleasedUtc = rl is null ? null : DateTime.Parse(rl, null, DateTimeStyles.RoundtripKind);
        var pu = TextOrNull(reader, "picked_up_utc"); c.PickedUpUtc = pu is null ? null : DateTime.Parse(pu, null, DateTimeStyles.RoundtripKind);
        var di = TextOrNull(reader, "disposed_utc"); c.DisposedUtc = di is null ? null : DateTime.Parse(di, null, DateTimeStyles.RoundtripKind);
        // created_utc and updated_utc are always written by BindCase, so they are read without a
        // null check.
        c.CreatedUtc = DateTime.Parse(reader.GetString(reader.GetOrdinal("created_utc")), null, DateTimeStyles.RoundtripKind);
        c.UpdatedUtc = DateTime.Parse(reader.GetString(reader.GetOrdinal("updated_utc")), null, DateTimeStyles.RoundtripKind);
        return c;
    }
}
