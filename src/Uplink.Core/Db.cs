/*
 * Keeps a monitor's data in one SQLite file, using one connection whose commands all run under a
 * single lock. Metric samples sit in one table keyed by tier and timestamp: raw readings go to
 * tier 0, and Rollup folds each tier into the next coarser one. Series, average and usage queries
 * read those tiers back. Speedtest results, outage periods, JSON state blobs and alerts each have
 * their own table. Purge trims the samples by tier and also removes old alerts.
 */
using System.Data.Common;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace Uplink.Core;

/// <summary>Rows of any tier. Columns are <see cref="Col.Names"/> in order, REAL, NULL for missing.</summary>
public sealed class Db : IDisposable
{
    /// <summary>
    /// The single connection is shared by every method, so each command has to be created and run
    /// while _gate is held.
    /// </summary>
    private readonly SqliteConnection _c;
    private readonly object _gate = new();
    /// <summary>
    /// Column order here fixes the reader positions that ReadTests uses, 0 through 13.
    /// </summary>
    private const string TestCols = "id, ts, kind, ok, down, up, ping, jitter, server, asn, ip, bytes, busy, error";

    /// <summary>0 = raw samples, 1 = minute, 2 = hour.</summary>
    public const int Raw = 0, Minute = 1, Hour = 2;

    public Db()
    {
        Paths.EnsureDataDir();
        _c = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = Paths.DbFile }.ToString());
        _c.Open();
        // WAL journal mode, relaxed fsync, and a 5000 ms wait on a locked database instead of an
        // immediate error.
        Exec("PRAGMA journal_mode=WAL; PRAGMA synchronous=NORMAL; PRAGMA busy_timeout=5000;");
        var cols = string.Join(", ", Col.Names.Select(n => n + " REAL"));
        // WITHOUT ROWID with PRIMARY KEY (tier, ts) makes each tier hold at most one row per
        // second, so INSERT OR REPLACE overwrites a bucket instead of duplicating it.
        Exec($@"CREATE TABLE IF NOT EXISTS samples (tier INTEGER NOT NULL, ts INTEGER NOT NULL, {cols}, PRIMARY KEY (tier, ts)) WITHOUT ROWID;
CREATE TABLE IF NOT EXISTS tests (id INTEGER PRIMARY KEY AUTOINCREMENT, ts INTEGER NOT NULL, kind TEXT NOT NULL, ok INTEGER NOT NULL,
    down REAL, up REAL, ping REAL, jitter REAL, server TEXT, asn TEXT, ip TEXT, bytes INTEGER NOT NULL DEFAULT 0, busy INTEGER NOT NULL DEFAULT 0, error TEXT);
CREATE INDEX IF NOT EXISTS tests_ts ON tests (ts);
CREATE TABLE IF NOT EXISTS outages (id INTEGER PRIMARY KEY AUTOINCREMENT, start_ts INTEGER NOT NULL, end_ts INTEGER, cause TEXT NOT NULL);
CREATE TABLE IF NOT EXISTS state (key TEXT PRIMARY KEY, value TEXT NOT NULL);
CREATE TABLE IF NOT EXISTS alerts (id INTEGER PRIMARY KEY AUTOINCREMENT, ts INTEGER NOT NULL, key TEXT NOT NULL, severity INTEGER NOT NULL, title TEXT NOT NULL, message TEXT NOT NULL, shown INTEGER NOT NULL DEFAULT 0);");
        // CREATE TABLE IF NOT EXISTS leaves an existing samples table unchanged, so any name later
        // added to Col.Names has to be appended here.
        AddMissingColumns();
    }

    private void AddMissingColumns()
    {
        var have = new HashSet<string>();
        lock (_gate)
        {
            using var c = Cmd("SELECT name FROM pragma_table_info('samples')");
            using var r = c.ExecuteReader();
            while (r.Read()) have.Add(r.GetString(0));
        }
        foreach (var name in Col.Names.Where(n => !have.Contains(n)))
        {
            // A failed ALTER is ignored, so startup carries on and that column stays absent.
            try { Exec($"ALTER TABLE samples ADD COLUMN {name} REAL"); }
            catch (SqliteException) { }
        }
    }

    public void Dispose() => _c.Dispose();

    /// <summary>
    /// Does not lock; callers must hold _gate. A null value is bound as DBNull so it reaches SQL as
    /// NULL.
    /// </summary>
    private SqliteCommand Cmd(string sql, params (string name, object? value)[] args)
    {
        var c = _c.CreateCommand();
        c.CommandText = sql;
        foreach (var (name, value) in args) c.Parameters.AddWithValue(name, value ?? DBNull.Value);
        return c;
    }

    private void Exec(string sql, params (string name, object? value)[] args)
    {
        lock (_gate) { using var c = Cmd(sql, args); c.ExecuteNonQuery(); }
    }

    // -- state, a JSON blob per key --

    public void SetState<T>(string key, T value) =>
        Exec("INSERT INTO state (key, value) VALUES (@k, @v) ON CONFLICT(key) DO UPDATE SET value = excluded.value",
             ("@k", key), ("@v", JsonSerializer.Serialize(value)));

    /// <summary>
    /// Returns null for a missing key and also for JSON that does not deserialize to T.
    /// </summary>
    public T? GetState<T>(string key) where T : class
    {
        string? json;
        lock (_gate)
        {
            using var c = Cmd("SELECT value FROM state WHERE key = @k", ("@k", key));
            json = c.ExecuteScalar() as string;
        }
        if (json is null) return null;
        try { return JsonSerializer.Deserialize<T>(json); } catch { return null; }
    }

    /// <summary>
    /// With no saved settings, or unreadable ones, a default Settings is returned.
    /// </summary>
    public Settings LoadSettings() => GetState<Settings>("settings") ?? new Settings();
    public void SaveSettings(Settings s) => SetState("settings", s);

    // -- raw samples --

    public void InsertRaw(long ts, double?[] values)
    {
        // Values are matched to Col.Names by position, so values must have the same length as
        // Col.Names, or the column and value counts disagree.
        var sql = new System.Text.StringBuilder("INSERT OR REPLACE INTO samples (tier, ts, ")
            .Append(string.Join(", ", Col.Names)).Append(") VALUES (0, @ts");
        var args = new List<(string, object?)> { ("@ts", ts) };
        for (int i = 0; i < values.Length; i++)
        {
            sql.Append(", @v").Append(i);
            // Null and NaN are both stored as NULL, so SQL aggregates skip them.
            args.Add(("@v" + i, values[i] is double d && !double.IsNaN(d) ? d : null));
        }
        sql.Append(')');
        Exec(sql.ToString(), args.ToArray());
    }

    /// <summary>
    /// Every column gets max, sum or avg according to Col.IsMax and Col.IsSum. SQL aggregates
    /// ignore NULLs, and a group that is all NULL yields NULL.
    /// </summary>
    private static string AggList() => string.Join(", ", Col.Names.Select((n, i) =>
        Col.IsMax(i) ? $"max({n})" : Col.IsSum(i) ? $"sum({n})" : $"avg({n})"));

    /// <summary>Fill a coarser tier from the one below up to the last fully-closed bucket.</summary>
    public void Rollup(int tier, int bucketSec, long now)
    {
        long from;
        lock (_gate)
        {
            using var c = Cmd("SELECT max(ts) FROM samples WHERE tier = @t", ("@t", tier));
            // Resumes one bucket after the newest row already in this tier. An empty tier gives
            // NULL, not a long, and so starts from 0.
            from = c.ExecuteScalar() is long s ? s + bucketSec : 0;
        }
        // Only buckets that end by the start of the current, still-open bucket are built. For
        // example, with bucketSec 60, now 1000 and the last minute at 840, from is 900 and to is
        // 960, so source rows 900..959 become bucket 900.
        long to = now / bucketSec * bucketSec;
        if (to <= from) return;
        Exec($@"INSERT OR REPLACE INTO samples (tier, ts, {string.Join(", ", Col.Names)})
SELECT @t, ts / @b * @b AS bucket, {AggList()} FROM samples
WHERE tier = @src AND ts >= @from AND ts < @to GROUP BY bucket",
             ("@t", tier), ("@b", bucketSec), ("@src", tier - 1), ("@from", from), ("@to", to));
    }

    public SeriesData GetSeries(int tier, long from, long to, int bucketSec = 0)
    {
        // When bucketSec is greater than 0, rows are regrouped on the fly with the same aggregates
        // Rollup uses; otherwise stored rows are returned as they are. Both ends of the range are
        // inclusive.
        var sql = bucketSec > 0
            ? $"SELECT ts / @b * @b AS bucket, {AggList()} FROM samples WHERE tier = @t AND ts >= @from AND ts <= @to GROUP BY bucket ORDER BY bucket"
            : $"SELECT ts, {string.Join(", ", Col.Names)} FROM samples WHERE tier = @t AND ts >= @from AND ts <= @to ORDER BY ts";
        var ts = new List<long>();
        var cols = Col.Names.Select(_ => new List<double>()).ToArray();
        lock (_gate)
        {
            // The bucket width is bound as at least 1 even when no bucketing is asked for.
            using var c = Cmd(sql, ("@t", tier), ("@from", from), ("@to", to), ("@b", Math.Max(1, bucketSec)));
            using var r = c.ExecuteReader();
            while (r.Read())
            {
                ts.Add(r.GetInt64(0));
                // NULL becomes NaN. Cols is column-major: Cols[i][j] is column i at the row of
                // Ts[j].
                for (int i = 0; i < cols.Length; i++) cols[i].Add(r.IsDBNull(i + 1) ? double.NaN : r.GetDouble(i + 1));
            }
        }
        return new SeriesData { Ts = ts.ToArray(), Cols = cols.Select(c => c.ToArray()).ToArray() };
    }

    /// <summary>Average of one metric column over a period, and how many points fed it.</summary>
    public (double Avg, int Count) Avg(int tier, int col, long from)
    {
        lock (_gate)
        {
            // col indexes Col.Names and is put into the SQL text. count only counts non-NULL
            // values.
            using var c = Cmd($"SELECT avg({Col.Names[col]}), count({Col.Names[col]}) FROM samples WHERE tier = @t AND ts >= @from",
                              ("@t", tier), ("@from", from));
            using var r = c.ExecuteReader();
            // With no non-NULL values avg is NULL, and the result is (NaN, 0).
            if (!r.Read() || r.IsDBNull(0)) return (double.NaN, 0);
            return (r.GetDouble(0), r.GetInt32(1));
        }
    }

    /// <summary>Downloaded and uploaded per day (today first) over the last <paramref name="days"/> days.</summary>
    public List<(DateTime Day, double Down, double Up)> UsageDaily(int days)
    {
        // The current local UTC offset shifts each timestamp before it is divided by 86400, so
        // rows group by local calendar day. For example, at +3600 a ts of 82800 (23:00 UTC) falls
        // on day 1.
        var off = (long)TimeZoneInfo.Local.GetUtcOffset(DateTime.Now).TotalSeconds;
        var list = new List<(DateTime, double, double)>();
        lock (_gate)
        {
            using var c = Cmd(@"SELECT (ts + @off) / 86400 AS d, sum(down_bytes), sum(up_bytes) FROM samples
WHERE tier = 1 AND ts >= @from GROUP BY d ORDER BY d DESC", ("@off", off), ("@from", Fmt.Unix(DateTime.Today.AddDays(1 - days))));
            using var r = c.ExecuteReader();
            // The day number is days since the Unix epoch, and a NULL sum counts as 0.
            while (r.Read()) list.Add((DateTime.UnixEpoch.AddDays(r.GetInt64(0)),
                                       r.IsDBNull(1) ? 0 : r.GetDouble(1), r.IsDBNull(2) ? 0 : r.GetDouble(2)));
        }
        return list;
    }

    /// <summary>Total bytes since <paramref name="from"/>, combining closed minutes with raw seconds not yet rolled up.</summary>
    public (double Down, double Up) UsageSince(long from)
    {
        lock (_gate)
        {
            // after is the end of the newest closed minute (its ts + 60), or from when there are
            // no minutes.
            using var c = Cmd(@"SELECT coalesce(sum(down_bytes), 0), coalesce(sum(up_bytes), 0), coalesce(max(ts) + 60, @from) FROM samples WHERE tier = 1 AND ts >= @from", ("@from", from));
            using var r = c.ExecuteReader();
            r.Read();
            double down = r.GetDouble(0), up = r.GetDouble(1);
            var after = r.GetInt64(2);
            r.Close();
            // Only raw seconds at or after that point are added, so seconds already folded into a
            // minute are not counted twice. For example, with the last minute at 900, raw rows
            // from 960 on are summed.
            using var c2 = Cmd(@"SELECT coalesce(sum(down_bytes), 0), coalesce(sum(up_bytes), 0) FROM samples WHERE tier = 0 AND ts >= @from", ("@from", after));
            using var r2 = c2.ExecuteReader();
            r2.Read();
            return (down + r2.GetDouble(0), up + r2.GetDouble(1));
        }
    }

    /// <summary>Number of minutes since <paramref name="from"/> with a quick-check reading.</summary>
    public long QuickCount(long from)
    {
        lock (_gate)
        {
            // count skips NULLs, so only minutes with a quick_down value are counted.
            using var c = Cmd("SELECT count(quick_down) FROM samples WHERE tier = 1 AND ts >= @from", ("@from", from));
            return c.ExecuteScalar() is long n ? n : 0;
        }
    }

    public (List<double> Down, List<double> Up) UsePeaks(long from)
    {
        var down = new List<double>();
        var up = new List<double>();
        lock (_gate)
        {
            // Only rows with a download peak are read.
            using var c = Cmd("SELECT use_down_peak, use_up_peak FROM samples WHERE tier = 1 AND ts >= @from AND use_down_peak IS NOT NULL", ("@from", from));
            using var r = c.ExecuteReader();
            while (r.Read())
            {
                down.Add(r.GetDouble(0));
                // A NULL upload peak is skipped, so the two lists can differ in length and do not
                // pair up by index.
                if (!r.IsDBNull(1)) up.Add(r.GetDouble(1));
            }
        }
        return (down, up);
    }

    // -- speedtests, in full --

    public void AddTest(long ts, string kind, TestResult t, bool busy) =>
        Exec(@"INSERT INTO tests (ts, kind, ok, down, up, ping, jitter, server, asn, ip, bytes, busy, error)
VALUES (@ts, @kind, @ok, @down, @up, @ping, @jitter, @server, @asn, @ip, @bytes, @busy, @error)",
             ("@ts", ts), ("@kind", kind), ("@ok", t.Ok ? 1 : 0), ("@down", t.Down), ("@up", t.Up), ("@ping", t.Ping), ("@jitter", t.Jitter),
             ("@server", t.Server), ("@asn", t.Asn), ("@ip", t.Ip), ("@bytes", t.Bytes), ("@busy", busy ? 1 : 0), ("@error", t.Error));

    private List<TestRow> ReadTests(string sql, params (string name, object? value)[] args)
    {
        // A NULL number reads as 0 and NULL text as "", unlike samples, where NULL becomes NaN.
        static double D(SqliteDataReader r, int i) => r.IsDBNull(i) ? 0 : r.GetDouble(i);
        static string S(SqliteDataReader r, int i) => r.IsDBNull(i) ? "" : r.GetString(i);
        var list = new List<TestRow>();
        lock (_gate)
        {
            using var c = Cmd(sql, args);
            using var r = c.ExecuteReader();
            while (r.Read()) list.Add(new TestRow
            {
                Id = r.GetInt64(0), Ts = r.GetInt64(1), Kind = r.GetString(2), Ok = r.GetInt64(3) != 0,
                Down = D(r, 4), Up = D(r, 5), Ping = D(r, 6), Jitter = D(r, 7),
                Server = S(r, 8), Asn = S(r, 9), Ip = S(r, 10), Bytes = r.GetInt64(11), Busy = r.GetInt64(12) != 0, Error = S(r, 13)
            });
        }
        return list;
    }

    public List<TestRow> Tests(long from, long to) => ReadTests($"SELECT {TestCols} FROM tests WHERE ts >= @from AND ts <= @to ORDER BY ts", ("@from", from), ("@to", to));

    public TestRow? LastTest(bool okOnly = false, string? kind = null) =>
        ReadTests($"SELECT {TestCols} FROM tests WHERE (@ok = 0 OR ok = 1) AND (@kind IS NULL OR kind = @kind) ORDER BY ts DESC LIMIT 1",
                  ("@ok", okOnly ? 1 : 0), ("@kind", kind)).FirstOrDefault();

    /// <summary>
    /// Returns only successful tests, newest first.
    /// </summary>
    public List<TestRow> LastTests(int count) => ReadTests($"SELECT {TestCols} FROM tests WHERE ok = 1 ORDER BY ts DESC LIMIT @n", ("@n", count));

    public long TestBytes(long from)
    {
        lock (_gate)
        {
            // Failed tests count too. With no rows the sum is 0.
            using var c = Cmd("SELECT coalesce(sum(bytes), 0) FROM tests WHERE ts >= @from", ("@from", from));
            return c.ExecuteScalar() is long n ? n : 0;
        }
    }

    // -- bad periods of time --

    public long OpenOutage(long start, string cause)
    {
        lock (_gate)
        {
            // The insert and last_insert_rowid run in one command under the lock, so the id is the
            // new row's. end_ts stays NULL while the outage is open.
            using var c = Cmd("INSERT INTO outages (start_ts, cause) VALUES (@s, @c); SELECT last_insert_rowid();", ("@s", start), ("@c", cause));
            return c.ExecuteScalar() is long n ? n : 0;
        }
    }

    /// <summary>
    /// A null end leaves the outage open.
    /// </summary>
    public void UpdateOutage(long id, long? end, string cause) =>
        Exec("UPDATE outages SET end_ts = @e, cause = @c WHERE id = @id", ("@e", end), ("@c", cause), ("@id", id));

    public void CloseStaleOutages(long end) =>
        Exec("UPDATE outages SET end_ts = max(start_ts, @e) WHERE end_ts IS NULL", ("@e", end));

    public List<OutageRow> Outages(long from, int limit = 200)
    {
        var list = new List<OutageRow>();
        lock (_gate)
        {
            // An open outage counts as ending now, so it always overlaps the window. Rows are
            // newest start first, capped at limit.
            using var c = Cmd("SELECT id, start_ts, end_ts, cause FROM outages WHERE coalesce(end_ts, @now) >= @from ORDER BY start_ts DESC LIMIT @n",
                              ("@from", from), ("@now", Fmt.Now), ("@n", limit));
            using var r = c.ExecuteReader();
            while (r.Read()) list.Add(new OutageRow { Id = r.GetInt64(0), Start = r.GetInt64(1), End = r.IsDBNull(2) ? null : r.GetInt64(2), Cause = r.GetString(3) });
        }
        return list;
    }

    // -- alerts --

    /// <summary>Raise an alert, unless one with the same key went out less than <paramref name="cooldown"/> seconds ago. True when raised.</summary>
    public bool AddAlert(string key, int severity, string title, string message, int cooldown = 0)
    {
        long now = Fmt.Now;
        lock (_gate)
        {
            // The check and the insert share one lock hold, so two calls through this instance
            // cannot both pass the check. With cooldown 0, only an existing alert timestamped
            // after now blocks.
            using (var c = Cmd("SELECT count(*) FROM alerts WHERE key = @k AND ts > @since", ("@k", key), ("@since", now - cooldown)))
                if (c.ExecuteScalar() is long n && n > 0) return false;
            using var c2 = Cmd("INSERT INTO alerts (ts, key, severity, title, message) VALUES (@ts, @k, @s, @t, @m)",
                               ("@ts", now), ("@k", key), ("@s", severity), ("@t", title), ("@m", message));
            c2.ExecuteNonQuery();
            return true;
        }
    }

    /// <summary>New alerts not shown in a notification yet, oldest first. Marks them shown.</summary>
    public List<AlertRow> TakeUnshownAlerts()
    {
        var list = new List<AlertRow>();
        lock (_gate)
        {
            using (var c = Cmd("SELECT id, ts, key, severity, title, message FROM alerts WHERE shown = 0 ORDER BY id"))
            using (var r = c.ExecuteReader())
                while (r.Read()) list.Add(new AlertRow { Id = r.GetInt64(0), Ts = r.GetInt64(1), Key = r.GetString(2), Severity = r.GetInt32(3), Title = r.GetString(4), Message = r.GetString(5) });
            if (list.Count > 0)
                using (var c2 = Cmd("UPDATE alerts SET shown = 1 WHERE id <= @id", ("@id", list[^1].Id))) c2.ExecuteNonQuery();
        }
        return list;
    }

    public void Purge(int retentionDays)
    {
        long now = Fmt.Now;
        // Raw samples are kept for one day. Minutes are kept for retentionDays, but never less
        // than 30 days; hours for two years, and alerts for 90 days.
        Exec("DELETE FROM samples WHERE tier = 0 AND ts < @a", ("@a", now - 86400));
        Exec("DELETE FROM samples WHERE tier = 1 AND ts < @a", ("@a", now - Math.Max(30, retentionDays) * 86400L));
        Exec("DELETE FROM samples WHERE tier = 2 AND ts < @a", ("@a", now - 2 * 365 * 86400L));
        Exec("DELETE FROM alerts WHERE ts < @a", ("@a", now - 90 * 86400));
    }

    /// <summary>
    /// Counts the main file plus the WAL file, and a missing file adds 0.
    /// </summary>
    public static long FileSize()
    {
        long n = 0;
        foreach (var p in new[] { Paths.DbFile, Paths.DbFile + "-wal" })
        {
            var fi = new FileInfo(p);
            if (fi.Exists) n += fi.Length;
        }
        return n;
    }
}
