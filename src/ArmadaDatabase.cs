using Newtonsoft.Json.Linq;
using System;
using System.Data.SQLite;
using System.IO;

namespace Quatezo.Emulator
{
    /// <summary>
    /// Per-user store of emulator setup settings, seeded from the built-in template in
    /// Flavor.SetupDatabase. Every member that touches the connection takes _lock, so calls run one
    /// at a time.
    /// </summary>
    public class ArmadaDatabase : IDisposable
    {
        private SQLiteConnection _db;
        private readonly object _lock = new object();
        private static readonly char[] _letters = { 'a', 'b', 'c', 'd', 'e', 'f', 'g', 'h' };

        public ArmadaDatabase()
        {
            string appdata = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            // Each flavor keeps its own file under the roaming AppData folder.
            string path = Path.Combine(appdata, "SELDAVIK", "XR Emulator", Flavor.PrettyName, "setup.sqlite");

            if (!File.Exists(path))
            {
                // Copy the database if it does not already exist
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                using (FileStream fs = new FileStream(path, FileMode.Create, FileAccess.Write))
                using (MemoryStream ms = new MemoryStream(Flavor.SetupDatabase))
                {
                    ms.CopyTo(fs);
                }
            }

            _db = new SQLiteConnection("Data Source=" + path + ";Version=3;");
            _db.Open();
        }

        public void Dispose()
        {
            lock (_lock)
            {
                _db.Dispose();
            }
        }

        public void Transaction(Func<bool> action)
        {
            lock (_lock)
            {
                // The lock is held for the whole action. Monitor locks are reentrant, so SqlExec
                // can be called from inside it on the same thread while other threads wait. The
                // changes are kept only when the action returns true; otherwise, or when it
                // throws, they are rolled back.
                using (SQLiteTransaction transaction = _db.BeginTransaction())
                {
                    if (action())
                        transaction.Commit();
                }
            }
        }

        public void Reset()
        {
            lock (_lock)
            {
                // The connection is closed first because the file is overwritten next and must not
                // be held open.
                _db.Dispose();

                string appdata = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                string path = Path.Combine(appdata, "SELDAVIK", "XR Emulator", Flavor.PrettyName, "setup.sqlite");

                // Copy the database
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                // FileMode.Create truncates any existing file, so a reset throws away all saved
                // settings.
                using (FileStream fs = new FileStream(path, FileMode.Create, FileAccess.Write))
                using (MemoryStream ms = new MemoryStream(Flavor.SetupDatabase))
                {
                    ms.CopyTo(fs);
                }

                _db = new SQLiteConnection("Data Source=" + path + ";Version=3;");
                _db.Open();
            }
        }

        public JArray SqlExec(string tableName, string sql, params string[] args)
        {
            lock (_lock)
            {
                // This is a total hack, but it will let me use a table name with an unlimited number of arguments
                sql = sql.Replace("%s", tableName);

                using (SQLiteCommand cmd = new SQLiteCommand(sql, _db))
                {
                    // Add arguments
                    for (int x = 0; x < args.Length; x++)
                    {
                        // Positional values bind in order to @a, @b, and so on, so the SQL must
                        // name them that way. Only eight letters exist, which caps a call at eight
                        // values.
                        cmd.Parameters.Add(new SQLiteParameter("@" + _letters[x].ToString(), args[x]));
                    }

                    // Execute and convert to a JSON response; the reader is disposed on return, so
                    // no statement stays open on the file
                    using SQLiteDataReader reader = cmd.ExecuteReader();
                    JArray resp = new JArray();

                    // Get Columns
                    int cols = reader.FieldCount;
                    string[] colNames = new string[cols];
                    for (int x = 0; x < cols; x++)
                    {
                        colNames[x] = reader.GetName(x);
                    }

                    // Process rows
                    while (reader.Read())
                    {
                        JObject jo = new JObject();
                        for (int x = 0; x < cols; x++)
                        {
                            // If two columns share a name, the later one replaces the earlier one
                            // in the object.
                            jo[colNames[x]] = new JValue((string)reader[x]);
                        }

                        resp.Add(jo);
                    }
                    return resp;
                }
            }
        }
    }
}
