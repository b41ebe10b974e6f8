using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Globalization;
using System.IO;

namespace Quatezo.Emulator
{
    /// <summary>
    /// The emulated system log, kept in log.sqlite beside setup.sqlite and started from the
    /// built-in template. Every member that touches the connection takes _lock, so calls run one
    /// at a time.
    /// </summary>
    public class LogDatabase : IDisposable
    {
        private readonly SQLiteConnection _db;
        private readonly object _lock = new object();
        private static readonly char[] _letters = { 'a', 'b', 'c', 'd', 'e', 'f', 'g', 'h' };

        public LogDatabase()
        {
            string appdata = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            string path = Path.Combine(appdata, "SELDAVIK", "XR Emulator", Flavor.PrettyName, "log.sqlite");

            if (!File.Exists(path))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllBytes(path, Properties.Resources.log);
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

        /// <summary>
        /// Writes one row. Times are "yyyy-MM-dd HH:mm:ss" in UTC, so comparing them as text
        /// selects by date and time.
        /// </summary>
        public void Log(string component, string level, string format, params object[] args)
        {
            SqlExec("INSERT INTO log (time, component, level, message) VALUES (@a, @b, @c, @d)",
                DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture), component, level, string.Format(format, args));
        }

        public Logger CreateLogger(string component)
        {
            return new Logger(this, component);
        }

        public JArray SqlExec(string sql, params string[] args)
        {
            var resp = new JArray();
            foreach (var row in SqlExec_Stream(sql, args))
            {
                resp.Add(row);
            }
            return resp;
        }

        /// <summary>
        /// Yields the rows one at a time, every value as text; values bind in order to @a, @b, and
        /// so on. The lock is held until the rows have been read.
        /// </summary>
        public IEnumerable<JObject> SqlExec_Stream(string sql, params string[] args)
        {
            lock (_lock)
            {
                using (SQLiteCommand cmd = new SQLiteCommand(sql, _db))
                {
                    for (int x = 0; x < args.Length; x++)
                    {
                        cmd.Parameters.Add(new SQLiteParameter("@" + _letters[x].ToString(), args[x]));
                    }

                    using (SQLiteDataReader reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            JObject jo = new JObject();
                            for (int x = 0; x < reader.FieldCount; x++)
                            {
                                jo[reader.GetName(x)] = new JValue(Convert.ToString(reader[x], CultureInfo.InvariantCulture));
                            }

                            yield return jo;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Writes rows under one component.
        /// </summary>
        public class Logger
        {
            private readonly LogDatabase _database;
            private readonly string _component;

            public Logger(LogDatabase database, string component)
            {
                _database = database;
                _component = component;
            }

            public void Log(string level, string format, params object[] args)
            {
                _database.Log(_component, level, format, args);
            }
        }
    }
}
