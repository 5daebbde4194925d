/*
 * Wraps the native SQLite library through P/Invoke: one connection handle serves every call.
 * Exec(string) runs whole SQL scripts, and Rows prepares one statement, binds each argument as
 * text and returns every result row as a string array. Strings cross as null-terminated UTF-8, and
 * SQLite errors are thrown as exceptions carrying its message.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;

sealed class DB : IDisposable
{
    IntPtr db;

    [DllImport("winsqlite3", CallingConvention=CallingConvention.Cdecl)]
    static extern int sqlite3_open(byte[] f, out IntPtr d);
    [DllImport("winsqlite3", CallingConvention=CallingConvention.Cdecl)]
    static extern int sqlite3_close(IntPtr d);
    [DllImport("winsqlite3", CallingConvention=CallingConvention.Cdecl)]
    static extern int sqlite3_exec(IntPtr d, byte[] s, IntPtr cb, IntPtr arg, out IntPtr err);
    [DllImport("winsqlite3", CallingConvention=CallingConvention.Cdecl)]
    static extern int sqlite3_prepare_v2(IntPtr d, byte[] s, int n, out IntPtr st, IntPtr tail);
    [DllImport("winsqlite3", CallingConvention=CallingConvention.Cdecl)]
    static extern int sqlite3_bind_text(IntPtr s, int i, byte[] v, int n, IntPtr destructor);
    [DllImport("winsqlite3", CallingConvention=CallingConvention.Cdecl)]
    static extern int sqlite3_step(IntPtr s);
    [DllImport("winsqlite3", CallingConvention=CallingConvention.Cdecl)]
    static extern int sqlite3_finalize(IntPtr s);
    [DllImport("winsqlite3", CallingConvention=CallingConvention.Cdecl)]
    static extern IntPtr sqlite3_column_text(IntPtr s, int i);
    [DllImport("winsqlite3", CallingConvention=CallingConvention.Cdecl)]
    static extern int sqlite3_column_count(IntPtr s);
    [DllImport("winsqlite3", CallingConvention=CallingConvention.Cdecl)]
    static extern IntPtr sqlite3_errmsg(IntPtr d);
    [DllImport("winsqlite3", CallingConvention=CallingConvention.Cdecl)]
    static extern void sqlite3_free(IntPtr p);

    /// <summary>
    /// Appends the terminator the C API expects, so the array length is the UTF-8 byte count plus
    /// one.
    /// </summary>
    static byte[] Utf8(string s) { return Encoding.UTF8.GetBytes(s + "\0"); }
    /// <summary>
    /// Scans for the zero byte, then decodes that many bytes; a null pointer, which SQLite returns
    /// for NULL column values, reads as an empty string.
    /// </summary>
    static string ReadUtf8(IntPtr p)
    {
        if (p == IntPtr.Zero) return "";
        int n = 0;
        while (Marshal.ReadByte(p, n) != 0) n++;
        byte[] b = new byte[n];
        Marshal.Copy(p, b, 0, n);
        return Encoding.UTF8.GetString(b);
    }
    /// <summary>
    /// Builds a SQL literal by doubling quotes, e.g. O'Brien becomes 'O''Brien'; null gives ''.
    /// </summary>
    public static string Quote(string s) { return "'" + (s ?? "").Replace("'", "''") + "'"; }

    public DB(string path)
    {
        if (sqlite3_open(Utf8(path), out db) != 0) throw new Exception("Nelze otevřít databázi.");
        // Foreign keys are off per connection by default, so this is what lets ON DELETE CASCADE
        // act; the timeout retries locked operations for up to 5000 ms.
        Exec("PRAGMA foreign_keys=ON; PRAGMA busy_timeout=5000;");
    }
    public void Exec(string s)
    {
        IntPtr err;
        int r = sqlite3_exec(db, Utf8(s), IntPtr.Zero, IntPtr.Zero, out err);
        // The message buffer belongs to SQLite and is freed only after it has been copied.
        if (r != 0) { string m = ReadUtf8(err); sqlite3_free(err); throw new Exception(m); }
    }
    /// <summary>
    /// Goes through Rows, so only one statement runs and any rows are dropped.
    /// </summary>
    public void Exec(string sql, params string[] args) { Rows(sql, args); }
    public List<string[]> Rows(string sql) { return Rows(sql, new string[0]); }
    public List<string[]> Rows(string sql, params string[] args)
    {
        IntPtr st;
        // With a null tail pointer only the first statement is compiled; multi-statement scripts
        // belong in Exec(string).
        if (sqlite3_prepare_v2(db, Utf8(sql), -1, out st, IntPtr.Zero) != 0) throw new Exception(ReadUtf8(sqlite3_errmsg(db)));
        var rows = new List<string[]>();
        try
        {
            for (int i = 0; i < args.Length; i++)
            {
                // Null arguments bind as empty text, not SQL NULL.
                byte[] b = Utf8(args[i] ?? "");
                // Parameters are 1-based; the length leaves out the terminator, and the -1
                // destructor makes SQLite copy the buffer.
                if (sqlite3_bind_text(st, i + 1, b, b.Length - 1, new IntPtr(-1)) != 0) throw new Exception(ReadUtf8(sqlite3_errmsg(db)));
            }
            int r;
            while ((r = sqlite3_step(st)) == 100 /*ROW*/)
            {
                var a = new string[sqlite3_column_count(st)];
                for (int i = 0; i < a.Length; i++) a[i] = ReadUtf8(sqlite3_column_text(st, i));
                rows.Add(a);
            }
            if (r != 101 /*DONE*/) throw new Exception(ReadUtf8(sqlite3_errmsg(db)));
        }
        finally { sqlite3_finalize(st); }
        return rows;
    }
    public void Dispose()
    {
        // Zeroing the handle makes a second Dispose do nothing.
        if (db != IntPtr.Zero) { sqlite3_close(db); db = IntPtr.Zero; }
    }
}
