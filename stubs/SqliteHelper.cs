// Stand-in for the missing device library: ZALRELIN.Common.Data.SqliteHelper, queries over
// System.Data.SQLite that map each row onto the public fields of a class.
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Globalization;
using System.Reflection;
using System.Text;

namespace ZALRELIN.Common.Data
{
    /// <summary>
    /// One SQLite database file. The connection opens on the first query, never in the
    /// constructor, so a helper may be made for a file that is missing.
    /// </summary>
    public class SqliteHelper : IDisposable
    {
        SQLiteConnectionStringBuilder settings;
        SQLiteConnection connection;

        public SqliteHelper(string path)
        {
            this.settings = new SQLiteConnectionStringBuilder();
            this.settings.DataSource = path;
            this.settings.FailIfMissing = true;
        }

        public SqliteHelper(string path, SQLiteDateFormats dateFormat, DateTimeKind kind, SQLiteJournalModeEnum journalMode, SQLiteConnectionFlags flags)
            : this(path)
        {
            this.settings.DateTimeFormat = dateFormat;
            this.settings.DateTimeKind = kind;
            this.settings.JournalMode = journalMode;
            this.settings.Flags = flags;
        }

        public void Dispose()
        {
            if (this.connection != null)
            {
                this.connection.Dispose();
                this.connection = null;
            }
        }

        #region Queries

        public bool TableExists(string table)
        {
            return this.ExecuteIntScalar("SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name=@name", new SQLiteParameter("@name", table)) > 0;
        }

        public int ExecuteNonQuery(string sql, params SQLiteParameter[] parameters)
        {
            using (SQLiteCommand command = this.CreateCommand(sql, parameters))
            {
                return command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// The first column of the first row; null for no row and for NULL.
        /// </summary>
        public object ExecuteScalar(string sql, params SQLiteParameter[] parameters)
        {
            using (SQLiteCommand command = this.CreateCommand(sql, parameters))
            {
                object value = command.ExecuteScalar();
                return value is DBNull ? null : value;
            }
        }

        public int ExecuteIntScalar(string sql, params SQLiteParameter[] parameters)
        {
            return Convert.ToInt32(this.ExecuteScalar(sql, parameters));
        }

        public string ExecuteStringScalar(string sql, params SQLiteParameter[] parameters)
        {
            object value = this.ExecuteScalar(sql, parameters);
            return value == null ? null : Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        public List<int> ExecuteIntList(string sql, params SQLiteParameter[] parameters)
        {
            List<int> list = new List<int>();
            using (SQLiteCommand command = this.CreateCommand(sql, parameters))
            using (SQLiteDataReader reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    list.Add(Convert.ToInt32(reader.GetValue(0)));
                }
            }
            return list;
        }

        /// <summary>
        /// Each row as a T whose public fields are filled from the columns of the same name.
        /// </summary>
        public List<T> ExecuteDataReader<T>(string sql, params SQLiteParameter[] parameters) where T : new()
        {
            List<T> list = new List<T>();
            using (SQLiteCommand command = this.CreateCommand(sql, parameters))
            using (SQLiteDataReader reader = command.ExecuteReader())
            {
                FieldInfo[] fields = new FieldInfo[reader.FieldCount];
                for (int i = 0; i < fields.Length; i++)
                {
                    fields[i] = typeof(T).GetField(reader.GetName(i), BindingFlags.Public | BindingFlags.Instance);
                }
                while (reader.Read())
                {
                    T item = new T();
                    for (int i = 0; i < fields.Length; i++)
                    {
                        if (fields[i] != null)
                        {
                            object value = ReadValue(reader, i, fields[i].FieldType);
                            if (value != null)
                            {
                                fields[i].SetValue(item, value);
                            }
                        }
                    }
                    list.Add(item);
                }
            }
            return list;
        }

        public List<T> ExecuteDataList<T>(string sql, params SQLiteParameter[] parameters) where T : new()
        {
            return this.ExecuteDataReader<T>(sql, parameters);
        }

        /// <summary>
        /// The first row, or null when there is none.
        /// </summary>
        public T ExecuteDataItem<T>(string sql, params SQLiteParameter[] parameters) where T : class, new()
        {
            List<T> list = this.ExecuteDataReader<T>(sql, parameters);
            return list.Count > 0 ? list[0] : null;
        }

        #endregion

        #region Helpers

        SQLiteCommand CreateCommand(string sql, SQLiteParameter[] parameters)
        {
            if (this.connection == null)
            {
                this.connection = new SQLiteConnection(this.settings.ConnectionString);
                this.connection.Open();
            }
            SQLiteCommand command = new SQLiteCommand(sql, this.connection);
            if (parameters != null)
            {
                foreach (SQLiteParameter parameter in parameters)
                {
                    if (!parameter.ParameterName.StartsWith("@"))
                    {
                        parameter.ParameterName = "@" + parameter.ParameterName;
                    }
                    command.Parameters.Add(parameter);
                }
            }
            return command;
        }

        /// <summary>
        /// Converts column i by the type SQLite stored it as; null for NULL.
        /// </summary>
        static object ReadValue(SQLiteDataReader reader, int i, Type type)
        {
            switch (reader.GetFieldAffinity(i))
            {
                case TypeAffinity.Null:
                    return null;
                case TypeAffinity.Blob:
                    byte[] bytes = new byte[reader.GetBytes(i, 0, null, 0, 0)];
                    reader.GetBytes(i, 0, bytes, 0, bytes.Length);
                    return type == typeof(string) ? Encoding.UTF8.GetString(bytes) : (object)bytes;
                case TypeAffinity.Int64:
                    long number = reader.GetInt64(i);
                    return type.IsEnum ? Enum.ToObject(type, number) : Convert.ChangeType(number, type, CultureInfo.InvariantCulture);
                case TypeAffinity.Double:
                    return Convert.ChangeType(reader.GetDouble(i), type, CultureInfo.InvariantCulture);
                default:
                    string text = Convert.ToString(reader.GetValue(i), CultureInfo.InvariantCulture);
                    if (type == typeof(DateTime))
                    {
                        return DateTime.ParseExact(text, "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
                    }
                    return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
            }
        }

        #endregion
    }
}
