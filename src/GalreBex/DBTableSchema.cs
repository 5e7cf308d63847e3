/*
 * Holds a table's column declarations and brings the SQLite table into line with them when a class
 * is bound. BindToType collects the properties marked with DBColumnSchema, requires exactly one
 * primary key, then runs CreateAndUpdateTable. That step builds the table when no version is on
 * record and, for non-fixed tables whose recorded version differs from SCHEMA_VERSION, compares
 * the live columns with a freshly built temp table and copies the data across. The version record
 * lives in Database.VersionControl, and a failure during this step clears AllTablesUpToDate.
 */
using Microsoft.Data.Sqlite;
using System.Reflection;

namespace GalreBex
{

    /// <summary>
    /// Table declaration placed on a class; the instance also carries the bound columns, the
    /// primary key name and the cached CREATE TABLE text.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class DBTableSchema : Attribute
    {
        /// <summary>
        /// Starts true; its setter is private and only CreateAndUpdateTable writes it, setting it
        /// false when a table's create or update step throws.
        /// </summary>
        public static bool AllTablesUpToDate { get; private set; } = true;
        public string TableName;
        /// <summary>
        /// When true, an existing table is left unaltered by CreateAndUpdateTable whatever version
        /// is on record.
        /// </summary>
        public readonly bool FixedSchema;
        private HashSet<DBColumnSchema> Columns;

        /// <summary>
        /// One version string shared by every table: changing it sends each non-fixed table with a
        /// recorded version through the migration path on its next bind.
        /// </summary>
        private const string SCHEMA_VERSION = "2.0.3";    // Increment when a table needs it's structure to be rebuilt.

        /// <summary>
        /// Built anew on each read, so callers may change the returned set without touching the
        /// schema.
        /// </summary>
        public HashSet<string> FieldNames { get => Columns.Select(col => col.Name).ToHashSet(); }

        public string PrimaryKey { get; private set; } = null;

        public Type ContentType { get; private set; } = null;

        public bool SchemaUpToDate { get => CurrentTableVersion == SCHEMA_VERSION; }

        /// <summary>
        /// Null when no version control is set; otherwise the stored version, "unknown" for a table
        /// that exists without a record, or null or empty when there is neither a record nor a
        /// table.
        /// </summary>
        private string CurrentTableVersion { get => Database.VersionControl?.GetVersion(this); }

        private string TempTableName { get => TableName + "_temp"; }
        private string _TempTableCreationString;
        /// <summary>
        /// Cached on first read. Columns only change inside BindToType, which runs its body once
        /// per instance, and this text differs from TableCreationString only in the table name.
        /// </summary>
        private string TempTableCreationString { 
            get
            {
                if (_TempTableCreationString == null)
                {
                    string columnDefs = string.Join(",\n\t", GetColumnDefinitions());
                    _TempTableCreationString = $"CREATE TABLE IF NOT EXISTS \"{TempTableName}\" \n(\n\t{columnDefs}\n);";
                }

                return _TempTableCreationString;
            } 
        }
        private string _TableCreationString;
        private string TableCreationString { 
            get
            {
                if (_TableCreationString == null)
                {
                    string columnDefs = string.Join(",\n\t", GetColumnDefinitions());
                    _TableCreationString = $"CREATE TABLE IF NOT EXISTS \"{TableName}\" \n(\n\t{columnDefs}\n);";
                }

                return _TableCreationString;
            } 
        }

        public DBTableSchema(string tableName)
        {
            Columns = new HashSet<DBColumnSchema>();
            TableName = tableName;
        }

        public DBTableSchema(string tableName, bool fixedSchema)
        {
            Columns = new HashSet<DBColumnSchema>();
            FixedSchema = fixedSchema;
            TableName = tableName;
        }

        /// <summary>
        /// A second call returns at once. Properties without DBColumnSchema are skipped, and two
        /// primary keys or none throw before any table is created.
        /// </summary>
        public void BindToType(Type type)
        {
            if (ContentType != null)
            return;

            bool fieldFound = false;

            ContentType = type;

            foreach (PropertyInfo property in type.GetProperties())
            {
                // GetProperties returns public properties, static ones included, which is how
                // DBVersionControl declares its columns.
                DBColumnSchema column = property.GetCustomAttribute(typeof(DBColumnSchema)) as DBColumnSchema;

                if (column == null)
                    continue;

                column.BindToProperty(property);

                if (column.IsPrimaryKey)
                {
                    if (!fieldFound)
                    {
                        PrimaryKey = column.Name;
                        fieldFound = true;
                    }
                    else
                        throw new Exception("Table for type: " + ContentType.Name + ", has multiple primary keys.");
                }

                Columns.Add(column);
            }

            if (!fieldFound)
                throw new Exception("Table for type: " + ContentType.Name + ", has no specified primary key.");
            else
                CreateAndUpdateTable();
        }

        #region "CRUD"
        /// <summary>
        /// Keys of the per-column dictionaries built by GetSchema; their insertion order matters
        /// because CreateAndUpdateTable compares two columns by joining their entries.
        /// </summary>
        public enum SchemaInfo
        {
            Type,
            DefaultValue,
            PrimaryKey,
            Nullable,
        }
        #endregion

        private IEnumerable<string> GetColumnDefinitions()
        {
            return this.Columns.Select(column => column.GetDefinition());
        }

        private void BuildTable()
        {
            Database.ExecuteNonQuery(TableCreationString);
        }

        private void BuildTempTable()
        {
            Database.ExecuteNonQuery(TempTableCreationString);
        }

        private void DropTable()
        {
            Database.ExecuteNonQuery($"DROP TABLE IF EXISTS \"{TableName}\"");
        }

        private void DropTempTable()
        {
            Database.ExecuteNonQuery($"DROP TABLE IF EXISTS \"{TempTableName}\"");
        }

        public void EmptyTable()
        {
            Database.ExecuteNonQuery($"DELETE FROM \"{TableName}\"");
        }

        /// <summary>
        /// Chooses by the recorded version: none at all builds the table, a differing version on a
        /// non-fixed table migrates it, and otherwise the table is left as is. The version is then
        /// recorded, and any exception is logged with AllTablesUpToDate cleared instead of
        /// propagating.
        /// </summary>
        private void CreateAndUpdateTable()
        {
            try
            {
                if (string.IsNullOrEmpty(CurrentTableVersion))
                {
                    BuildTable();
                }
                else if (!FixedSchema && !SchemaUpToDate)
                {
                    try
                    {
                        // A null result from GetSchema makes Any throw, which lands in the outer
                        // catch.
                        Dictionary<string, Dictionary<SchemaInfo, string>> oldTable = GetSchema();

                        if (oldTable.Any())
                        {
                            List<string> columnsToDrop = new List<string>();
                            List<string> columnsToRename = new List<string>();
                            List<string> columnsToAdd = new List<string>();
                            List<string> columnsToNotMigrate = new List<string>();
                            Dictionary<string, string> defaultedColumns = new Dictionary<string, string>();

                            BuildTempTable();

                            Dictionary<string, Dictionary<SchemaInfo, string>> newTable = GetSchema(true);

                            List<string> newFields = new List<string>(newTable.Keys);

                            List<string> oldFields = new List<string>(oldTable.Keys);

                            // Both lists are sorted so that one merge pass pairs them: with new
                            // [a, b, d] and old [a, c, d], a is compared, b is added, c is
                            // dropped, and d is compared.
                            newFields.Sort();
                            oldFields.Sort();

                            int i = 0, j = 0;

                            while (i < newFields.Count && j < oldFields.Count)
                            {
                                int result = String.Compare(newFields[i], oldFields[j]);

                                if (result == 0)    // Column to potentially migrate.
                                {
                                    // Joins each column's key-value pairs in insertion order, so
                                    // any difference in the type, default, pk or notnull text
                                    // counts as a change.
                                    if (String.Compare(String.Join("", newTable[newFields[i]]), String.Join("", oldTable[oldFields[j]])) == 0)       // We can migrate this column.
                                        columnsToNotMigrate.Add(newFields[i]);
                                    else if (!string.IsNullOrEmpty(newTable[newFields[i]][SchemaInfo.DefaultValue]))   // has to be defaulted to ensure migration to work
                                        defaultedColumns.Add(newFields[i], newTable[newFields[i]][SchemaInfo.DefaultValue]);
                                    else if (Convert.ToBoolean(newTable[newFields[i]][SchemaInfo.Nullable]))
                                    {
                                        // When the Nullable entry reads true, the column is
                                        // defaulted to an empty string literal for TEXT types and
                                        // to 0 otherwise.
                                        if (newTable[newFields[i]][SchemaInfo.Type].StartsWith("TEXT", StringComparison.CurrentCulture))
                                            defaultedColumns.Add(newFields[i], "\"\"");
                                        else
                                            defaultedColumns.Add(newFields[i], "0");
                                    }
                                    else
                                        columnsToRename.Add(newFields[i]);      // Remigrate the column with a temp defualt value.

                                    ++i;
                                    ++j;
                                }
                                else if (result > 0)   // Old column to delete
                                {
                                    columnsToDrop.Add(oldFields[j]);
                                    ++j;
                                }
                                else                    // new column to add
                                {
                                    // The same defaulting applies to a column absent from the old
                                    // table, and the column is added in either case.
                                    if (Convert.ToBoolean(newTable[newFields[i]][SchemaInfo.Nullable]))
                                    {
                                        if (newTable[newFields[i]][SchemaInfo.Type].StartsWith("TEXT", StringComparison.CurrentCulture))
                                            defaultedColumns.Add(newFields[i], "\"\"");
                                        else
                                            defaultedColumns.Add(newFields[i], "0");
                                    }

                                    columnsToAdd.Add(newFields[i]);
                                    ++i;
                                }
                            }

                            // Either new fields left over...
                            while (i < newFields.Count)       // new columns to add...
                            {
                                // Same rule as in the loop, for new names left after the old list
                                // runs out.
                                if (Convert.ToBoolean(newTable[newFields[i]][SchemaInfo.Nullable]))
                                    defaultedColumns.Add(newFields[i], newTable[newFields[i]][SchemaInfo.Type].StartsWith("TEXT", StringComparison.CurrentCulture) ? "\"\"" : "0");
                                columnsToAdd.Add(newFields[i]);
                                ++i;
                            }

                            // or old fields left over...
                            for (; j < oldFields.Count; ++j)  // old cloumns to drop
                                columnsToDrop.Add(oldFields[j]);

                            // If anything has changed...
                            if (columnsToDrop.Count > 0 || columnsToRename.Count > 0 || columnsToAdd.Count > 0 || defaultedColumns.Count > 0)
                            {
                                // Renamed columns are copied by name along with the unchanged
                                // ones; columnsToMigrate refers to the same list object, not a
                                // copy.
                                columnsToNotMigrate.AddRange(columnsToRename);
                                List<string> columnsToMigrate = columnsToNotMigrate;

                                // When the primary key is new or changed, the table is dropped and
                                // rebuilt empty and its rows are not copied.
                                if (columnsToAdd.Contains(PrimaryKey) || columnsToRename.Contains(PrimaryKey))
                                {
                                    DropTable();
                                    BuildTable();
                                }
                                else
                                    MigrateTableData(columnsToMigrate, columnsToAdd, defaultedColumns);
                            }
                            else
                                DropTempTable();
                        }
                        else
                            BuildTable();
                    }
                    finally
                    {
                        // Runs after a successful migration too; by then the temp table has been
                        // renamed, and IF EXISTS makes the drop a no-op.
                        DropTempTable();
                    }
                }

                // Reached even when GetSchema found no columns, where the table has just been
                // built, so the new version is recorded in that case too.
                Database.VersionControl?.UpdateTableVersion(this, SCHEMA_VERSION);
            }
            catch (Exception ex)
            {
                AllTablesUpToDate = false;
                Logger.Error(ex, "SQL ERROR (" + this.TableName + "->MigrateTableData())");
            }
        }

        /// <summary>
        /// Copies rows from the old table into the temp table and then swaps the temp table in, all
        /// in one transaction. The INSERT column list and the SELECT list grow in step: migrated
        /// columns by name, new defaulted columns as their literal default, changed defaulted
        /// columns wrapped in COALESCE. New columns without a default are left out and take what
        /// the new definition gives, and only rows whose primary key is greater than 0 are copied.
        /// </summary>
        private void MigrateTableData(List<string> columnsToMigrate, List<string> columnsToAdd, Dictionary<string, string> defaultedColumns = null)
        {
            string columnsToMigrateString = string.Join(", ", columnsToMigrate);
            string newColumnsString = columnsToMigrateString;

            if (columnsToAdd != null && columnsToAdd.Any())
            {
                //Default the columns we are going to migrate later;
                foreach (string columnName in columnsToAdd)
                    if (defaultedColumns.TryGetValue(columnName, out string columnDefault))
                    {
                        // First new column?
                        if (string.IsNullOrEmpty(newColumnsString))
                        {
                            newColumnsString = columnName;
                            columnsToMigrateString = columnDefault;
                        }
                        else
                        {
                            newColumnsString += ", " + columnName;
                            columnsToMigrateString += ", " + columnDefault;
                        }

                        // Removing it keeps the COALESCE step below to columns that already
                        // existed.
                        defaultedColumns.Remove(columnName);
                    }
            }

            if (defaultedColumns != null && defaultedColumns.Any())
            {
                // Don't destroy data that is fine.
                //Default the columns we are going to migrate later;
                newColumnsString += ", " + string.Join(", ", defaultedColumns.Select(s => s.Key));
                // The default goes into the SQL text as is, as it does for new columns above.
                columnsToMigrateString += ", " + string.Join(", ", defaultedColumns.Select(s => "COALESCE(" + s.Key + ", " + s.Value + ")"));
            }


            // Migrating Id and Name and adding Score with default 0 gives INSERT INTO the temp
            // table (Id, Name, Score) SELECT Id, Name, 0 FROM the table WHERE Id > 0.
            string query = "BEGIN TRANSACTION; INSERT INTO " + TempTableName + "(" + newColumnsString + ") SELECT " + columnsToMigrateString + " FROM " + TableName + " WHERE " + PrimaryKey + " > 0; DROP TABLE " + TableName + "; ALTER TABLE " + TempTableName + " RENAME TO " + TableName + "; COMMIT;";
            Database.ExecuteNonQuery(query);
        }

        private Dictionary<string, Dictionary<SchemaInfo, string>> GetSchema(bool useTempTable = false)
        {
            Dictionary<string, Dictionary<SchemaInfo, string>> tableInfo = new Dictionary<string, Dictionary<SchemaInfo, string>>();

            try
            {
                string CommandText = "";

                if (useTempTable)
                    CommandText = "PRAGMA table_info(" + TempTableName + ")";
                else
                    CommandText = "PRAGMA table_info(" + TableName + ")";

                IEnumerable<SqliteDataReader> reader = Database.ExecuteQuery(CommandText);

                foreach (SqliteDataReader row in reader)
                {
                    Dictionary<SchemaInfo, string> columnInfo = new Dictionary<SchemaInfo, string>();
                    string name = row["name"].ToString();

                    columnInfo.Add(SchemaInfo.Type, row["type"].ToString());
                    columnInfo.Add(SchemaInfo.DefaultValue, row["dflt_value"].ToString());
                    columnInfo.Add(SchemaInfo.PrimaryKey, row.GetBoolean(row.GetOrdinal("pk")).ToString());
                    columnInfo.Add(SchemaInfo.Nullable, row.GetBoolean(row.GetOrdinal("notnull")).ToString());

                    tableInfo.Add(name, columnInfo);
                }

                return tableInfo;
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "SQL ERROR (" + this.TableName + "->GetSchema())");
                return null;
            }
        }
    }
}
