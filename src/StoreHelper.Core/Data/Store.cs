using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Mono.Data.Sqlite;
using Newtonsoft.Json;

namespace StoreHelper.Core.Data;

/// <summary>
/// Yerel SQLite önbelleği: kernel'den çekilen ürünler, etiket şablonları, teraziler, ayarlar ve
/// basım günlüğü. Kayıtlar anahtarlarının yanında JSON olarak tutulur. Tek bağlantı, kilitle korunur
/// (UI iş parçacığı ve eşitlemenin devamı aynı anda çağırabilir).
/// </summary>
public sealed class Store : IDisposable
{
    private const string SyncedAtKey = "products.syncedAt";
    private readonly SqliteConnection _db;
    private readonly object _lock = new();

    public Store(string path)
    {
        // The folder is created before opening because the connection does not create missing
        // folders.
        var dir = Path.GetDirectoryName(Path.GetFullPath(path));
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        _db = new SqliteConnection("Data Source=" + path);
        _db.Open();
        // IF NOT EXISTS makes reopening an existing database leave its tables and data untouched.
        Execute(@"CREATE TABLE IF NOT EXISTS products (code TEXT PRIMARY KEY, json TEXT NOT NULL);
                  CREATE TABLE IF NOT EXISTS settings (key TEXT PRIMARY KEY, value TEXT NOT NULL);
                  CREATE TABLE IF NOT EXISTS templates (id INTEGER PRIMARY KEY AUTOINCREMENT, name TEXT NOT NULL, json TEXT NOT NULL);
                  CREATE TABLE IF NOT EXISTS scales (id INTEGER PRIMARY KEY AUTOINCREMENT, json TEXT NOT NULL);
                  CREATE TABLE IF NOT EXISTS print_log (id INTEGER PRIMARY KEY AUTOINCREMENT, code TEXT NOT NULL,
                      price TEXT NOT NULL, copies INTEGER NOT NULL, printed_at TEXT NOT NULL);");
    }

    public void Dispose()
    {
        // Taken under the lock so the connection is not closed while a command is running.
        lock (_lock) _db.Dispose();
    }

    // ---------------------------------------------------------------- ürünler
    public List<Product> GetProducts() =>
        Query("SELECT json FROM products ORDER BY code", r => JsonConvert.DeserializeObject<Product>(r.GetString(0))!);

    /// <summary>
    /// COUNT(*) comes back as a 64-bit integer, hence the conversion.
    /// </summary>
    public int CountProducts() => Convert.ToInt32(Scalar("SELECT COUNT(*) FROM products"));

    public DateTime? ProductsSyncedAt()
    {
        var raw = GetSetting(SyncedAtKey, "");
        // The value is written with the "o" format, so RoundtripKind restores its local kind. An
        // empty value means the products were never synced.
        return raw.Length == 0 ? null : DateTime.Parse(raw, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
    }

    /// <summary>Ürün kodu veya barkodlarından biri <paramref name="text"/> olan ürün; yoksa null.</summary>
    public Product? FindByCode(string text)
    {
        // Kod veya JSON'unda bu metni taşıyan satırlar aday; kesin eşleşme aşağıda.
        var products = Query("SELECT json FROM products WHERE code = @a OR json LIKE @b",
            r => JsonConvert.DeserializeObject<Product>(r.GetString(0))!, text, "%" + JsonConvert.ToString(text) + "%");
        // A code match wins over a barcode match. LIKE only narrows the candidates, and the
        // JSON-quoted pattern matches whole string values, so "12" does not hit inside "123".
        return products.FirstOrDefault(p => p.Code == text) ?? products.FirstOrDefault(p => p.Barcodes.Contains(text));
    }

    /// <summary>Önbelleği tümüyle yeni listeyle değiştirir ve eşitleme zamanını yazar.</summary>
    public void ReplaceProducts(IEnumerable<Product> products)
    {
        // Monitor locks are re-entrant, so Execute and SetSetting can take the same lock again
        // inside this block.
        lock (_lock)
        {
            using var tx = _db.BeginTransaction();
            // The delete and inserts share one transaction. A failure before Commit keeps the
            // previous cache and sync time.
            Execute("DELETE FROM products");
            // INSERT OR REPLACE lets a duplicate code keep the last product in the list instead of
            // failing the transaction.
            foreach (var p in products)
                Execute("INSERT OR REPLACE INTO products (code, json) VALUES (@a, @b)", p.Code, JsonConvert.SerializeObject(p));
            SetSetting(SyncedAtKey, DateTime.Now.ToString("o", CultureInfo.InvariantCulture));
            tx.Commit();
        }
    }

    // ---------------------------------------------------------------- ayarlar
    public string GetSetting(string key, string defaultValue) =>
        Scalar("SELECT value FROM settings WHERE key = @a", key) as string ?? defaultValue;

    public void SetSetting(string key, string value) =>
        Execute("INSERT OR REPLACE INTO settings (key, value) VALUES (@a, @b)", key, value);

    // ---------------------------------------------------------------- şablonlar
    public List<LabelTemplate> GetTemplates() =>
        Query("SELECT id, json FROM templates ORDER BY name", r => WithId(JsonConvert.DeserializeObject<LabelTemplate>(r.GetString(1))!, r.GetInt64(0)));

    public void SaveTemplate(LabelTemplate t)
    {
        lock (_lock)
        {
            t.UpdatedAt = DateTime.Now;
            // Id 0 means not yet stored. The row is inserted first to get its id, so the JSON
            // written next carries that same id.
            if (t.Id == 0)
            {
                Execute("INSERT INTO templates (name, json) VALUES (@a, '')", t.Name);
                // last_insert_rowid is per connection, and the held lock keeps any other insert
                // from coming between.
                t.Id = (long)Scalar("SELECT last_insert_rowid()")!;
            }
            Execute("UPDATE templates SET name = @a, json = @b WHERE id = @c", t.Name, JsonConvert.SerializeObject(t), t.Id);
        }
    }

    public void DeleteTemplate(long id) => Execute("DELETE FROM templates WHERE id = @a", id);

    private static LabelTemplate WithId(LabelTemplate t, long id) { t.Id = id; return t; }

    // ---------------------------------------------------------------- teraziler
    public List<ScaleDevice> GetScales() =>
        Query("SELECT id, json FROM scales ORDER BY id", r =>
        {
            var s = JsonConvert.DeserializeObject<ScaleDevice>(r.GetString(1))!;
            s.Id = r.GetInt64(0);
            return s;
        });

    public long SaveScale(ScaleDevice s)
    {
        lock (_lock)
        {
            if (s.Id == 0)
            {
                // Same pattern as templates: the placeholder row supplies the id before the JSON
                // is serialized.
                Execute("INSERT INTO scales (json) VALUES ('')");
                s.Id = (long)Scalar("SELECT last_insert_rowid()")!;
            }
            Execute("UPDATE scales SET json = @a WHERE id = @b", JsonConvert.SerializeObject(s), s.Id);
            return s.Id;
        }
    }

    public void DeleteScale(long id) => Execute("DELETE FROM scales WHERE id = @a", id);

    public void RecordScaleExport(long id, string message)
    {
        lock (_lock)
        {
            // The read and the save happen under one lock, so no other save lands in between.
            // GetScales and SaveScale re-enter the lock, and an unknown id is ignored.
            var scale = GetScales().FirstOrDefault(s => s.Id == id);
            if (scale == null) return;
            scale.LastExportAt = DateTime.Now;
            scale.LastExportResult = message;
            SaveScale(scale);
        }
    }

    // ---------------------------------------------------------------- basım günlüğü
    public void LogPrint(string code, decimal price, int copies) =>
        Execute("INSERT INTO print_log (code, price, copies, printed_at) VALUES (@a, @b, @c, @d)",
            code, price.ToString(CultureInfo.InvariantCulture), copies, DateTime.Now.ToString("o", CultureInfo.InvariantCulture));

    /// <summary>Her ürün kodunun en son basıldığı fiyat.</summary>
    public Dictionary<string, decimal> LastPrintedPrices()
    {
        var last = new Dictionary<string, decimal>();
        // Rows arrive in insertion order, so a later print overwrites an earlier one. Prints of a
        // code at 10.50 and then 12.00 give 12.00.
        foreach (var (code, price) in Query("SELECT code, price FROM print_log ORDER BY id",
                     r => (r.GetString(0), decimal.Parse(r.GetString(1), CultureInfo.InvariantCulture))))
            last[code] = price;
        return last;
    }

    // ---------------------------------------------------------------- SQL
    private SqliteCommand Command(string sql, object[] args)
    {
        var cmd = _db.CreateCommand();
        cmd.CommandText = sql;
        // The i-th argument binds to @a, @b, @c … in order, so SQL must name its parameters by
        // position this way.
        for (int i = 0; i < args.Length; i++) cmd.Parameters.AddWithValue("@" + (char)('a' + i), args[i]);
        return cmd;
    }

    private void Execute(string sql, params object[] args)
    {
        lock (_lock)
        {
            using var cmd = Command(sql, args);
            cmd.ExecuteNonQuery();
        }
    }

    private object? Scalar(string sql, params object[] args)
    {
        lock (_lock)
        {
            using var cmd = Command(sql, args);
            return cmd.ExecuteScalar();
        }
    }

    private List<T> Query<T>(string sql, Func<SqliteDataReader, T> read, params object[] args)
    {
        lock (_lock)
        {
            using var cmd = Command(sql, args);
            using var r = cmd.ExecuteReader();
            var list = new List<T>();
            while (r.Read()) list.Add(read(r));
            return list;
        }
    }
}
