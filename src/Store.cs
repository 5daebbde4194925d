/*
 * Keeps items in an SQLite file and photo files in a folder under one root, creating both and the
 * tables when constructed. Save writes one item and its photo changes in one write transaction; on
 * any failure it rolls back, deletes the files copied in that call and rethrows.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

sealed class Store : IDisposable
{
    public string Root;
    public DB Db;
    /// <summary>
    /// Column order for items; the values passed to Save must follow it by position.
    /// </summary>
    public static string[] Fields = { "name","category","maker","scale","catalog","purchase",
                                      "value","acquired","condition","location","note" };

    public Store(string root)
    {
        Root = root;
        Directory.CreateDirectory(root);
        Directory.CreateDirectory(Path.Combine(root, "photos"));
        Db = new DB(Path.Combine(root, "collection.sqlite"));
        Db.Exec(
            "CREATE TABLE IF NOT EXISTS items(" +
            "id TEXT PRIMARY KEY,name TEXT NOT NULL,category TEXT,maker TEXT,scale TEXT,catalog TEXT," +
            "purchase TEXT,value TEXT,acquired TEXT,condition TEXT,location TEXT,note TEXT);" +
            "CREATE TABLE IF NOT EXISTS categories(name TEXT PRIMARY KEY);" +
            "CREATE TABLE IF NOT EXISTS photos(id TEXT PRIMARY KEY,item TEXT REFERENCES items(id) ON DELETE CASCADE,file TEXT);" +
            "PRAGMA user_version=2;");
    }

    // v = name,category,maker,scale,catalog,purchase,value,acquired,condition,location,note
    public void Save(string id, string[] v, IEnumerable<string> incoming, IEnumerable<string> removed)
    {
        var added = new List<string>();
        try
        {
            // IMMEDIATE takes the write lock at once, so contention appears here under the busy
            // timeout.
            Db.Exec("BEGIN IMMEDIATE;");
            Db.Exec("INSERT OR REPLACE INTO categories VALUES(?);", v[1]);
            // With 11 fields the insert has 12 placeholders bound to id then the values; the
            // update binds the values then id for WHERE.
            if (Db.Rows("SELECT id FROM items WHERE id=?", id).Count == 0)
                Db.Exec("INSERT INTO items(id," + string.Join(",", Fields) + ") VALUES(?" +
                        string.Concat(Enumerable.Repeat(",?", v.Length)) + ");",
                        new[] { id }.Concat(v).ToArray());
            else
                Db.Exec("UPDATE items SET " + string.Join(",", Fields.Select(f => f + "=?")) + " WHERE id=?",
                        Fields.Select((f, i) => v[i]).Concat(new[] { id }).ToArray());

            foreach (string src in incoming) // kopie na disk až po uložení záznamu
            {
                string pid = Guid.NewGuid().ToString("N");
                // A 32-hex-digit name plus the lowercased extension, e.g. photo.JPG becomes
                // <pid>.jpg.
                string name = pid + Path.GetExtension(src).ToLowerInvariant();
                string dest = Path.Combine(Root, "photos", name);
                File.Copy(src, dest);
                added.Add(dest);
                Db.Exec("INSERT INTO photos VALUES(?,?,?)", pid, id, name);
            }
            foreach (string pid in removed)
                Db.Exec("DELETE FROM photos WHERE id=? AND item=?", pid, id);
            Db.Exec("COMMIT;");
        }
        catch
        {
            // A failing ROLLBACK is swallowed so the original exception propagates.
            try { Db.Exec("ROLLBACK;"); } catch { }
            foreach (string f in added) File.Delete(f);
            throw;
        }
    }

    public void Dispose() { Db.Dispose(); }
}
