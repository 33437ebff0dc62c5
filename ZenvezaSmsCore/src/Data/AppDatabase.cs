using Microsoft.Data.Sqlite;

namespace Zenveza.Sms.Core.Data;

/// <summary>Түүх, хуваарь модулиудын нийтлэг SQLite файл.</summary>
public sealed class AppDatabase
{
    private readonly string _connectionString;

    public AppDatabase(string path)
    {
        Path = path;
        // The folder has to exist before ReadWriteCreate can create the file on first run.
        // CreateDirectory does nothing if the folder is already there.
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path)!);
        // ForeignKeys must be on for SQLite to enforce the ON DELETE CASCADE from messages to
        // campaigns; without it, deleting a campaign leaves its messages behind.
        _connectionString = new SqliteConnectionStringBuilder { DataSource = path, Mode = SqliteOpenMode.ReadWriteCreate, Cache = SqliteCacheMode.Shared, ForeignKeys = true }.ToString();
        Migrate();
    }

    public string Path { get; }

    public SqliteConnection Open()
    {
        var c = new SqliteConnection(_connectionString);
        c.Open();
        using var pragma = c.CreateCommand();
        pragma.CommandText = "PRAGMA journal_mode=WAL; PRAGMA busy_timeout=5000;";
        pragma.ExecuteNonQuery();
        return c;
    }

    // -- Migration ---------------------------------------------------------
    private static readonly string[] Migrations =
    [
        """
        CREATE TABLE campaigns (
            id            INTEGER PRIMARY KEY AUTOINCREMENT,
            started_at    TEXT    NOT NULL,
            finished_at   TEXT,
            gateway       TEXT    NOT NULL,
            template      TEXT    NOT NULL,
            source        TEXT,
            recipients    INTEGER NOT NULL DEFAULT 0,
            sms_count     INTEGER NOT NULL DEFAULT 0,
            sent          INTEGER NOT NULL DEFAULT 0,
            failed        INTEGER NOT NULL DEFAULT 0,
            outcome       TEXT,
            note          TEXT,
            schedule_id   INTEGER
        );
        CREATE TABLE messages (
            id            INTEGER PRIMARY KEY AUTOINCREMENT,
            campaign_id   INTEGER NOT NULL REFERENCES campaigns(id) ON DELETE CASCADE,
            phone         TEXT    NOT NULL,
            text          TEXT    NOT NULL,
            part          INTEGER NOT NULL DEFAULT 1,
            part_count    INTEGER NOT NULL DEFAULT 1,
            is_monitor    INTEGER NOT NULL DEFAULT 0,
            success       INTEGER NOT NULL,
            error         TEXT,
            info          TEXT,
            sent_at       TEXT    NOT NULL
        );
        CREATE INDEX ix_messages_campaign ON messages(campaign_id);
        CREATE INDEX ix_messages_phone ON messages(phone);
        CREATE INDEX ix_campaigns_started ON campaigns(started_at);

        CREATE TABLE schedules (
            id            INTEGER PRIMARY KEY AUTOINCREMENT,
            name          TEXT    NOT NULL,
            run_at        TEXT    NOT NULL,
            created_at    TEXT    NOT NULL,
            template      TEXT    NOT NULL,
            source        TEXT,
            recipients    INTEGER NOT NULL,
            payload       TEXT    NOT NULL,
            status        TEXT    NOT NULL,
            status_note   TEXT,
            campaign_id   INTEGER
        );
        CREATE INDEX ix_schedules_status ON schedules(status, run_at);
        """,
    ];

    /// <summary>
    /// user_version counts the scripts already applied, and each array index equals the version it
    /// produces. A new file at 0 runs Migrations[0] and ends at 1; a file already at 1 runs
    /// nothing. Each script and its version bump commit in one transaction, so a failing script
    /// leaves the version unchanged. Because scripts are matched by index, schema changes must be
    /// appended as new entries.
    /// </summary>
    private void Migrate()
    {
        using var c = Open();
        using (var get = c.CreateCommand())
        {
            get.CommandText = "PRAGMA user_version";
            var current = Convert.ToInt32(get.ExecuteScalar());
            for (var v = current; v < Migrations.Length; v++)
            {
                using var tx = c.BeginTransaction();
                using var set = c.CreateCommand();
                set.Transaction = tx;
                set.CommandText = Migrations[v] + $"\nPRAGMA user_version = {v + 1};";
                set.ExecuteNonQuery();
                tx.Commit();
            }
        }
    }

    /// <summary>
    /// Every value is stored as UTC text in the "O" format with a +00:00 offset. That gives the
    /// same layout for every row, so text ordering, including the started_at index, follows time
    /// order.
    /// </summary>
    internal static string ToDb(DateTimeOffset value) => value.ToUniversalTime().ToString("O");
    /// <summary>
    /// RoundtripKind keeps the stored offset while parsing, and the result is then shifted to the
    /// machine's local offset.
    /// </summary>
    internal static DateTimeOffset FromDb(string value) => DateTimeOffset.Parse(value, null,
        System.Globalization.DateTimeStyles.RoundtripKind).ToLocalTime();
    /// <summary>
    /// Any value that is not a string, such as DBNull.Value or null, yields null.
    /// </summary>
    internal static DateTimeOffset? FromDbNullable(object? value) => value is string s ? FromDb(s) : null;
}
