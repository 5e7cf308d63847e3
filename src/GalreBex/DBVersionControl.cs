/*
 * Keeps the schema version of each table in a fixed-schema SQLite table and serves lookups from an
 * in-memory dictionary. The constructor fills that cache from every stored row; GetVersion answers
 * from it, falling back to a check of sqlite_master, and UpdateTableVersion writes a new version
 * to the table and then to the cache.
 */
using Microsoft.Data.Sqlite;

namespace GalreBex
{
    /// <summary>
    /// Fixed schema, so CreateAndUpdateTable never migrates this table itself.
    /// </summary>
    [DBTableSchema("tableVersion_DBMS", true)]
    public class DBVersionControl : DBTable<DBVersionControl>
    {
        const string UNKNOWN_VERSION = "unknown";
        const string FIXED_VERSION = "fixed";

        // Key = tablename, value = version
        static Dictionary<string, string> cache;

        static DBVersionControl Current;

        // Columns.
        [DBColumnSchema(true)]
        public static string DBTableName { get; set; }
        /// <summary>
        /// These static properties declare the two columns through DBColumnSchema; the stored rows
        /// are read into the cache by column name.
        /// </summary>
        [DBColumnSchema]
        public static string Version { get; set; } // Refers to the schema version of the table.

        public DBVersionControl() : base()
        {
            InitializeCache();
        }

        /// <summary>
        /// Rebuilds the dictionary from scratch; a failure is logged and leaves the cache holding
        /// whatever rows were read before it.
        /// </summary>
        private void InitializeCache()
        {
            try
            {
                //Build cache.
                cache = new Dictionary<string, string>();
                IEnumerable<SqliteDataReader> reader = Database.ExecuteQuery("SELECT * FROM " + TableName);
                foreach (SqliteDataReader row in reader)
                {
                    cache.Add(row["DBTableName"].ToString(), row["Version"].ToString());
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "SQL ERROR (" + TableName + "->GetAllParameters())");
            }
        }

        /// <summary>
        /// Stores 0.0 for every table, which differs from SCHEMA_VERSION, so each non-fixed table
        /// goes through migration on its next bind.
        /// </summary>
        private void ResetAllTables()
        {
            Database.ExecuteNonQuery("UPDATE " + TableName + " SET `Version` = '0.0'");
            InitializeCache();
        }

        /// <summary>
        /// A table with no record gives "unknown" when it exists in sqlite_master and null
        /// otherwise, which CreateAndUpdateTable reads as a table to build.
        /// </summary>
        public string GetVersion(DBTableSchema schema)
        {
            cache.TryGetValue(schema.TableName, out string value);

            if (string.IsNullOrEmpty(value) && CheckTableExists(schema))
                value = UNKNOWN_VERSION;

            return value;
        }

        public bool CheckTableExists(DBTableSchema schema)
        {
            SqliteParameter[] parameters = new SqliteParameter[1]
            {
                new SqliteParameter("@name", schema.TableName ?? "")
            };
            return Database.ExecuteQuery("SELECT name FROM sqlite_master WHERE type = 'table' AND name = @name;", parameters).Any();
        }
        /// <summary>
        /// Returns without writing when the recorded version already equals SCHEMA_VERSION,
        /// whatever version is passed; the cache is updated only after the write succeeds.
        /// </summary>
        public void UpdateTableVersion(DBTableSchema schema, string version)
        {
            if (schema.SchemaUpToDate)
                return;

            try
            {
                string query = "INSERT OR REPLACE INTO " + TableName + " (DBTableName, Version) VALUES (@name, @parameterValue)";
                SqliteParameter[] parameters = new SqliteParameter[2]
                {
                    new SqliteParameter("@name", schema.TableName),
                    new SqliteParameter("@parameterValue", version ?? "")
                };

                Database.ExecuteNonQuery(query, parameters);
                cache[schema.TableName] = version;
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "SQL ERROR (" + TableName + "->UpdateTableVersion(param = " + schema.TableName + ", value = " + version + "))");
            }
        }
    }
}
