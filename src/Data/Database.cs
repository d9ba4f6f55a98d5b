/*
 * Stores recommendations and comments in a SQLite file under the server data path, at
 * jellydoot/jellydoot.db. The constructor creates the folder and the schema, so a new instance is
 * ready to use. Each public method opens its own short-lived connection through Open, runs its SQL
 * with bound parameters and disposes the connection before returning. Only ToggleRecommendation
 * groups several statements in one transaction. The two Read helpers map columns by position, so
 * every SELECT that feeds them must list its columns in the same order.
 */
using JellyDoot.Models;
using MediaBrowser.Common.Configuration;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;

namespace JellyDoot.Data;

public class Database
{
    /// <summary>
    /// Fixed at construction; every connection opened by Open points at this one file.
    /// </summary>
    private readonly string _dbPath;
    private readonly ILogger<Database> _logger;

    public Database(IApplicationPaths paths, ILogger<Database> logger)
    {
        _logger = logger;
        // The folder must exist before SQLite can create the database file in it; CreateDirectory
        // does nothing if the folder already exists.
        var dir = Path.Combine(paths.DataPath, "jellydoot");
        Directory.CreateDirectory(dir);
        _dbPath = Path.Combine(dir, "jellydoot.db");
        // Runs inside the constructor, so a schema or file error is thrown to whoever constructs
        // the Database.
        InitSchema();
    }

    private SqliteConnection Open()
    {
        var conn = new SqliteConnection($"Data Source={_dbPath}");
        conn.Open();
        using var p = conn.CreateCommand();
        p.CommandText = "PRAGMA journal_mode=WAL; PRAGMA foreign_keys=ON;";
        p.ExecuteNonQuery();
        return conn;
    }

    private void InitSchema()
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        // IF NOT EXISTS lets this run safely on every startup. UNIQUE(userId, itemId) allows at
        // most one recommendation per user per item, while comments have no such limit. Timestamps
        // default to Unix seconds.
        cmd.CommandText = @"
            CREATE TABLE IF NOT EXISTS recommendations (
                id        INTEGER PRIMARY KEY AUTOINCREMENT,
                userId    TEXT    NOT NULL,
                itemId    TEXT    NOT NULL,
                username  TEXT    NOT NULL DEFAULT '',
                timestamp INTEGER NOT NULL DEFAULT (strftime('%s','now')),
                UNIQUE(userId, itemId)
            );
            CREATE INDEX IF NOT EXISTS idx_rec_itemid    ON recommendations(itemId);
            CREATE INDEX IF NOT EXISTS idx_rec_userid    ON recommendations(userId);
            CREATE INDEX IF NOT EXISTS idx_rec_timestamp ON recommendations(timestamp);

            CREATE TABLE IF NOT EXISTS comments (
                id        INTEGER PRIMARY KEY AUTOINCREMENT,
                userId    TEXT    NOT NULL,
                itemId    TEXT    NOT NULL,
                username  TEXT    NOT NULL DEFAULT '',
                comment   TEXT    NOT NULL,
                timestamp INTEGER NOT NULL DEFAULT (strftime('%s','now'))
            );
            CREATE INDEX IF NOT EXISTS idx_cmt_itemid ON comments(itemId);
            CREATE INDEX IF NOT EXISTS idx_cmt_userid ON comments(userId);
        ";
        cmd.ExecuteNonQuery();
        _logger.LogInformation("[JellyDoot] Database ready at {Path}", _dbPath);
    }

    // ── Stats (for admin page) ────────────────────────────────────────────────

    public int CountRecommendations()
    {
        using var conn = Open(); using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT COUNT(*) FROM recommendations";
        // SQLite returns COUNT(*) as a 64-bit integer; Convert.ToInt32 narrows it and would throw
        // if the count were above int.MaxValue.
        return Convert.ToInt32(cmd.ExecuteScalar());
    }

    public int CountRecommendationsByUser(string userId)
    {
        using var conn = Open(); using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT COUNT(*) FROM recommendations WHERE userId = $u";
        cmd.Parameters.AddWithValue("$u", userId);
        return Convert.ToInt32(cmd.ExecuteScalar());
    }

    public int CountRecommendationsForItem(string itemId)
    {
        using var conn = Open(); using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT COUNT(*) FROM recommendations WHERE itemId = $i";
        cmd.Parameters.AddWithValue("$i", itemId);
        return Convert.ToInt32(cmd.ExecuteScalar());
    }

    public bool HasRecommended(string userId, string itemId)
    {
        using var conn = Open(); using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT 1 FROM recommendations WHERE userId=$u AND itemId=$i LIMIT 1";
        cmd.Parameters.AddWithValue("$u", userId);
        cmd.Parameters.AddWithValue("$i", itemId);
        // ExecuteScalar returns null when no row matches, so a non-null result means the pair
        // exists.
        return cmd.ExecuteScalar() != null;
    }

    /// <summary>Returns (action, totalCount) where action is "recommended" or "unrecommended".</summary>
    public (string Action, int Count) ToggleRecommendation(string userId, string itemId, string username)
    {
        // The existence check, the insert or delete, and the recount share one transaction, so the
        // returned count includes this change. Example: an item with 3 recommendations and a user
        // who has not recommended it gives ("recommended", 4); calling again gives
        // ("unrecommended", 3).
        using var conn = Open();
        using var tx = conn.BeginTransaction();

        bool exists;
        using (var ch = conn.CreateCommand())
        {
            // While a transaction is active, Microsoft.Data.Sqlite requires every command on that
            // connection to be bound to it, so each command here sets Transaction.
            ch.Transaction = tx;
            ch.CommandText = "SELECT 1 FROM recommendations WHERE userId=$u AND itemId=$i LIMIT 1";
            ch.Parameters.AddWithValue("$u", userId);
            ch.Parameters.AddWithValue("$i", itemId);
            exists = ch.ExecuteScalar() != null;
        }

        string action;
        if (exists)
        {
            using var d = conn.CreateCommand(); d.Transaction = tx;
            d.CommandText = "DELETE FROM recommendations WHERE userId=$u AND itemId=$i";
            d.Parameters.AddWithValue("$u", userId);
            d.Parameters.AddWithValue("$i", itemId);
            d.ExecuteNonQuery();
            action = "unrecommended";
        }
        else
        {
            using var ins = conn.CreateCommand(); ins.Transaction = tx;
            // Sets the timestamp explicitly to the current Unix time and stores the username as it
            // was passed in at that moment.
            ins.CommandText = @"INSERT OR REPLACE INTO recommendations (userId, itemId, username, timestamp)
                                VALUES ($u, $i, $n, strftime('%s','now'))";
            ins.Parameters.AddWithValue("$u", userId);
            ins.Parameters.AddWithValue("$i", itemId);
            ins.Parameters.AddWithValue("$n", username);
            ins.ExecuteNonQuery();
            action = "recommended";
        }

        using var cnt = conn.CreateCommand(); cnt.Transaction = tx;
        cnt.CommandText = "SELECT COUNT(*) FROM recommendations WHERE itemId=$i";
        cnt.Parameters.AddWithValue("$i", itemId);
        var count = Convert.ToInt32(cnt.ExecuteScalar());
        // If any step throws before Commit, disposing tx rolls the transaction back, and neither
        // the change nor the count is kept.
        tx.Commit();
        return (action, count);
    }

    public List<Recommendation> GetAllRecommendations()
    {
        using var conn = Open(); using var cmd = conn.CreateCommand();
        // Newest first, for the admin listing.
        cmd.CommandText = "SELECT id,userId,itemId,username,timestamp FROM recommendations ORDER BY timestamp DESC";
        return ReadRecommendations(cmd);
    }

    public List<Recommendation> GetRecommendationsForItem(string itemId)
    {
        using var conn = Open(); using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT id,userId,itemId,username,timestamp FROM recommendations WHERE itemId=$i ORDER BY timestamp DESC";
        cmd.Parameters.AddWithValue("$i", itemId);
        return ReadRecommendations(cmd);
    }

    /// <summary>
    /// Reads each row by column position: id, userId, itemId, username, timestamp.
    /// </summary>
    private static List<Recommendation> ReadRecommendations(SqliteCommand cmd)
    {
        var list = new List<Recommendation>();
        using var r = cmd.ExecuteReader();
        while (r.Read())
            list.Add(new Recommendation
            {
                Id       = r.GetInt32(0), UserId   = r.GetString(1),
                ItemId   = r.GetString(2), Username = r.GetString(3),
                Timestamp = r.GetInt64(4)
            });
        return list;
    }

    // ── Comments ──────────────────────────────────────────────────────────────

    public Comment AddComment(string userId, string itemId, string username, string text)
    {
        using var conn = Open(); using var cmd = conn.CreateCommand();
        // ExecuteScalar returns the first column of the first row. Only the SELECT returns rows,
        // and it runs on the same connection, so the value is the id of the row just inserted.
        cmd.CommandText = @"INSERT INTO comments (userId, itemId, username, comment, timestamp)
                            VALUES ($u, $i, $n, $c, strftime('%s','now'));
                            SELECT last_insert_rowid();";
        cmd.Parameters.AddWithValue("$u", userId);
        cmd.Parameters.AddWithValue("$i", itemId);
        cmd.Parameters.AddWithValue("$n", username);
        cmd.Parameters.AddWithValue("$c", text);
        var id = Convert.ToInt32(cmd.ExecuteScalar());
        // The returned Timestamp comes from the process clock and is not read back from the row.
        // It can differ from the stored value by a second.
        return new Comment { Id = id, UserId = userId, ItemId = itemId, Username = username, Text = text, Timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds() };
    }

    public List<Comment> GetCommentsForItem(string itemId)
    {
        using var conn = Open(); using var cmd = conn.CreateCommand();
        // Oldest first, so an item's comments read in the order they were posted, unlike the
        // newest-first admin listing.
        cmd.CommandText = "SELECT id,userId,itemId,username,comment,timestamp FROM comments WHERE itemId=$i ORDER BY timestamp ASC";
        cmd.Parameters.AddWithValue("$i", itemId);
        return ReadComments(cmd);
    }

    public List<Comment> GetAllComments()
    {
        using var conn = Open(); using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT id,userId,itemId,username,comment,timestamp FROM comments ORDER BY timestamp DESC";
        return ReadComments(cmd);
    }

    public Comment? GetComment(int id)
    {
        using var conn = Open(); using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT id,userId,itemId,username,comment,timestamp FROM comments WHERE id=$id LIMIT 1";
        cmd.Parameters.AddWithValue("$id", id);
        var list = ReadComments(cmd);
        // Null when no comment has this id.
        return list.Count > 0 ? list[0] : null;
    }

    public bool EditComment(int id, string newText)
    {
        using var conn = Open(); using var cmd = conn.CreateCommand();
        cmd.CommandText = "UPDATE comments SET comment=$c WHERE id=$id";
        cmd.Parameters.AddWithValue("$c", newText);
        cmd.Parameters.AddWithValue("$id", id);
        // True only when a row with this id existed and was updated.
        return cmd.ExecuteNonQuery() > 0;
    }

    public bool DeleteComment(int id)
    {
        using var conn = Open(); using var cmd = conn.CreateCommand();
        cmd.CommandText = "DELETE FROM comments WHERE id=$id";
        cmd.Parameters.AddWithValue("$id", id);
        // False when the id did not exist.
        return cmd.ExecuteNonQuery() > 0;
    }

    public int DeleteCommentsByUser(string userId)
    {
        using var conn = Open(); using var cmd = conn.CreateCommand();
        cmd.CommandText = "DELETE FROM comments WHERE userId=$u";
        cmd.Parameters.AddWithValue("$u", userId);
        // Returns how many comments were removed; 0 when the user has none.
        return cmd.ExecuteNonQuery();
    }

    private static List<Comment> ReadComments(SqliteCommand cmd)
    {
        // Column order must match the SELECTs above: id, userId, itemId, username, comment,
        // timestamp.
        var list = new List<Comment>();
        using var r = cmd.ExecuteReader();
        while (r.Read())
            list.Add(new Comment
            {
                Id       = r.GetInt32(0), UserId   = r.GetString(1),
                ItemId   = r.GetString(2), Username = r.GetString(3),
                Text     = r.GetString(4), Timestamp = r.GetInt64(5)
            });
        return list;
    }
}
