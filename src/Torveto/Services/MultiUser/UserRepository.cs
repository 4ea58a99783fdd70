/*
 * Stores local user accounts in an SQLite users table and opens a fresh connection through Db.Open
 * for each call. Initialize must run before any other call: it creates the table, adds the email
 * column to older tables, and creates unique indexes on username and on non-null email. Emails are
 * lowercased before every write and lookup, so email matching ignores case while usernames are
 * compared as given. HashPassword and VerifyPassword handle PBKDF2-SHA256 credentials.
 */
using Microsoft.Data.Sqlite;
using Torveto.Data;

namespace Torveto.Services.MultiUser;

public sealed class UserRepository
{
    public void Initialize()
    {
        using var con = Db.Open();
        using var cmd = con.CreateCommand();
        cmd.CommandText = @"
CREATE TABLE IF NOT EXISTS users (
    id TEXT PRIMARY KEY,
    username TEXT NOT NULL,
    email TEXT,
    password_hash TEXT NOT NULL,
    salt TEXT NOT NULL,
    created_at TEXT NOT NULL
)";
        cmd.ExecuteNonQuery();
        // Brings a users table created without email up to date; on a new table the column already
        // exists and nothing happens.
        TryAddColumn(con, "email", "ALTER TABLE users ADD COLUMN email TEXT");
        using var uniq = con.CreateCommand();
        uniq.CommandText = "CREATE UNIQUE INDEX IF NOT EXISTS idx_users_username ON users(username)";
        uniq.ExecuteNonQuery();

        using var uniqEmail = con.CreateCommand();
        // Rows with a null email are left out of this index, so any number of users may lack an
        // email while non-null emails stay unique.
        uniqEmail.CommandText = "CREATE UNIQUE INDEX IF NOT EXISTS idx_users_email ON users(email) WHERE email IS NOT NULL";
        uniqEmail.ExecuteNonQuery();
    }

    private static void TryAddColumn(SqliteConnection con, string column, string ddl)
    {
        using var q = con.CreateCommand();
        q.CommandText = "SELECT COUNT(*) FROM pragma_table_info('users') WHERE name=$c";
        q.Parameters.AddWithValue("$c", column);
        if (Convert.ToInt64(q.ExecuteScalar()) > 0) return;
        using var add = con.CreateCommand();
        add.CommandText = ddl;
        add.ExecuteNonQuery();
    }

    /// <summary>
    /// Returns UsernameTaken or EmailTaken from the pre-checks, in that order. The unique indexes
    /// remain the final guard: a duplicate that reaches the insert makes ExecuteNonQuery throw
    /// instead of returning a result.
    /// </summary>
    public CreateResult Create(User user)
    {
        using var con = Db.Open();
        using (var c = con.CreateCommand())
        {
            c.CommandText = "SELECT 1 FROM users WHERE username=$u LIMIT 1";
            c.Parameters.AddWithValue("$u", user.Username);
            if (c.ExecuteScalar() != null) return CreateResult.UsernameTaken;
        }
        if (!string.IsNullOrWhiteSpace(user.Email))
        {
            using var c = con.CreateCommand();
            c.CommandText = "SELECT 1 FROM users WHERE email=$e LIMIT 1";
            // Lowercasing matches the stored form, so an email that differs only in case finds the
            // existing row.
            c.Parameters.AddWithValue("$e", user.Email.ToLowerInvariant());
            if (c.ExecuteScalar() != null) return CreateResult.EmailTaken;
        }
        using var cmd = con.CreateCommand();
        cmd.CommandText = @"INSERT INTO users(id, username, email, password_hash, salt, created_at)
VALUES($id, $u, $e, $h, $s, $c)";
        cmd.Parameters.AddWithValue("$id", user.Id);
        cmd.Parameters.AddWithValue("$u", user.Username);
        // A blank email is stored as NULL, which keeps it outside the partial unique index.
        cmd.Parameters.AddWithValue("$e", string.IsNullOrWhiteSpace(user.Email) ? DBNull.Value : user.Email.ToLowerInvariant());
        cmd.Parameters.AddWithValue("$h", user.PasswordHash);
        cmd.Parameters.AddWithValue("$s", user.Salt);
        cmd.Parameters.AddWithValue("$c", user.CreatedAt.ToString("O"));
        cmd.ExecuteNonQuery();
        return CreateResult.Ok;
    }

    public User? GetByUsername(string username)
    {
        using var con = Db.Open();
        using var cmd = con.CreateCommand();
        cmd.CommandText = "SELECT id, username, email, password_hash, salt, created_at FROM users WHERE username=$u LIMIT 1";
        cmd.Parameters.AddWithValue("$u", username);
        using var r = cmd.ExecuteReader();
        return r.Read() ? Read(r) : null;
    }

    public User? GetByEmail(string email)
    {
        using var con = Db.Open();
        using var cmd = con.CreateCommand();
        cmd.CommandText = "SELECT id, username, email, password_hash, salt, created_at FROM users WHERE email=$e LIMIT 1";
        cmd.Parameters.AddWithValue("$e", (email ?? string.Empty).ToLowerInvariant());
        using var r = cmd.ExecuteReader();
        return r.Read() ? Read(r) : null;
    }

    public User? GetById(string id)
    {
        using var con = Db.Open();
        using var cmd = con.CreateCommand();
        cmd.CommandText = "SELECT id, username, email, password_hash, salt, created_at FROM users WHERE id=$i LIMIT 1";
        cmd.Parameters.AddWithValue("$i", id);
        using var r = cmd.ExecuteReader();
        return r.Read() ? Read(r) : null;
    }

    /// <summary>
    /// Writes both fields as given with no checks first. A name or email already used by another
    /// row makes the unique index throw, a null email stores NULL, and an unknown id updates no
    /// row.
    /// </summary>
    public void UpdateProfile(string id, string username, string? email)
    {
        using var con = Db.Open();
        using var cmd = con.CreateCommand();
        cmd.CommandText = "UPDATE users SET username=$u, email=$e WHERE id=$id";
        cmd.Parameters.AddWithValue("$u", username);
        cmd.Parameters.AddWithValue("$e", email?.ToLowerInvariant() ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("$id", id);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Record the account of a just-authenticated cloud user so the row exists
    /// locally. The stored password hash and salt are random, locally-meaningless
    /// values. Best-effort: a failure is only logged, so it never breaks login.
    /// If the email conflicts with an existing row, the row is written without it.
    /// </summary>
    public void UpsertCloudUser(User user)
    {
        // A unique-email clash makes the first attempt return false, so the second attempt writes
        // the row with a NULL email. Any other SQLite error fails both attempts alike.
        if (TryUpsertCloudUser(user, user.Email)) return;
        if (TryUpsertCloudUser(user, null))
        {
            App.LogInfo("云端账号影子行已写入（邮箱与本地已有行冲突，未记录邮箱）");
            return;
        }
        App.LogInfo("记录云端账号影子行失败，重启后需要重新登录");
    }

    private bool TryUpsertCloudUser(User user, string? email)
    {
        try
        {
            using var con = Db.Open();
            using var cmd = con.CreateCommand();
            // ON CONFLICT(id) updates only username and email, so an existing row keeps its hash,
            // salt and created_at; the random values below are used only for a new row.
            cmd.CommandText = @"
INSERT INTO users(id, username, email, password_hash, salt, created_at)
VALUES($id, $u, $e, $h, $s, $c)
ON CONFLICT(id) DO UPDATE SET username=excluded.username, email=excluded.email";
            cmd.Parameters.AddWithValue("$id", user.Id);
            cmd.Parameters.AddWithValue("$u", user.Username);
            cmd.Parameters.AddWithValue("$e", email?.ToLowerInvariant() ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("$h",
                Convert.ToBase64String(System.Security.Cryptography.RandomNumberGenerator.GetBytes(24)));
            cmd.Parameters.AddWithValue("$s",
                Convert.ToBase64String(System.Security.Cryptography.RandomNumberGenerator.GetBytes(16)));
            cmd.Parameters.AddWithValue("$c", user.CreatedAt.ToString("O"));
            cmd.ExecuteNonQuery();
            return true;
        }
        catch (SqliteException)
        {
            return false;
        }
    }

    public int Count()
    {
        using var con = Db.Open();
        using var cmd = con.CreateCommand();
        cmd.CommandText = "SELECT COUNT(*) FROM users";
        return Convert.ToInt32(cmd.ExecuteScalar());
    }

    /// <summary>
    /// Columns are found by name, so any SELECT that lists these six columns works; a NULL email
    /// becomes null.
    /// </summary>
    private static User Read(SqliteDataReader r) => new()
    {
        Id = r.GetString(r.GetOrdinal("id")),
        Username = r.GetString(r.GetOrdinal("username")),
        Email = r.IsDBNull(r.GetOrdinal("email")) ? null : r.GetString(r.GetOrdinal("email")),
        PasswordHash = r.GetString(r.GetOrdinal("password_hash")),
        Salt = r.GetString(r.GetOrdinal("salt")),
        CreatedAt = DateTime.Parse(r.GetString(r.GetOrdinal("created_at")), null, System.Globalization.DateTimeStyles.RoundtripKind),
    };

    /// <summary>
    /// Derives a 32-byte key with PBKDF2-SHA256 at 100000 iterations over a fresh 16-byte random
    /// salt and returns both as Base64. The same password yields a different pair on each call.
    /// </summary>
    public static (string HashB64, string SaltB64) HashPassword(string password)
    {
        var salt = System.Security.Cryptography.RandomNumberGenerator.GetBytes(16);
        var hash = System.Security.Cryptography.Rfc2898DeriveBytes.Pbkdf2(
            password, salt, 100_000, System.Security.Cryptography.HashAlgorithmName.SHA256, 32);
        return (Convert.ToBase64String(hash), Convert.ToBase64String(salt));
    }

    /// <summary>
    /// Re-derives the key with the stored salt and the stored hash's length, then compares in
    /// constant time. Empty or malformed Base64 returns false instead of throwing. The iterations
    /// and algorithm must match HashPassword, or no password verifies.
    /// </summary>
    public static bool VerifyPassword(string password, string hashB64, string saltB64)
    {
        if (string.IsNullOrEmpty(hashB64) || string.IsNullOrEmpty(saltB64)) return false;
        byte[] storedHash, salt;
        try
        {
            storedHash = Convert.FromBase64String(hashB64);
            salt = Convert.FromBase64String(saltB64);
        }
        catch (FormatException) { return false; }
        var computed = System.Security.Cryptography.Rfc2898DeriveBytes.Pbkdf2(
            password, salt, 100_000, System.Security.Cryptography.HashAlgorithmName.SHA256, storedHash.Length);
        return System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(storedHash, computed);
    }
}
