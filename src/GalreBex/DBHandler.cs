/*
 * Maps C# classes onto SQLite tables by reflection and keeps one-row settings objects in step with
 * their table. DBColumnSchema marks a property as a column and turns its type and flags into a
 * column definition. DBTable looks up the schema registered for its type, learns the table's
 * current columns, and can add TEXT columns or indexes. DBSingleRecordTable builds on DBTable:
 * LoadFromDB fills properties from the stored row, MergeUpdate copies values from a deserialized
 * XML instance and adds columns for XML elements the class has no property for, and Save writes
 * every known column back into the row keyed by rowID.
 */
using Microsoft.Data.Sqlite;
using System.Collections;
using System.Data;
using System.Reflection;
using System.Xml;
using System.Xml.Serialization;

namespace GalreBex
{
    /// <summary>
    /// Column declaration placed on a property. It stays unbound until BindToProperty supplies the
    /// property, and Name, StrongType and Nullable all derive from that property.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field, AllowMultiple = false)]
    public class DBColumnSchema : Attribute
    {
        public PropertyInfo Property = null;
        public readonly bool IsPrimaryKey = false;
        private readonly string _Name = null;
        private readonly bool _IsUnique = false;

        /// <summary>
        /// An explicit name given to the constructor wins over the property name; with neither, the
        /// result is the empty string.
        /// </summary>
        public string Name { get => _Name ?? Property?.Name ?? ""; }
        /// <summary>
        /// A primary key counts as unique, though GetDefinition emits only PRIMARY KEY for it.
        /// </summary>
        public bool IsUnique { get => _IsUnique || IsPrimaryKey; }
        public Type StrongType { get => Property?.PropertyType; }
        /// <summary>
        /// With no bound property this reports true, so an unbound column gets no NOT NULL clause.
        /// </summary>
        public bool Nullable { get => StrongType?.IsNullable() ?? true; }

        public DBColumnSchema() { }
        /// <summary>
        /// [DBColumnSchema(true)], as used on rowID, resolves here and marks the primary key.
        /// </summary>
        public DBColumnSchema(bool primaryKey = false, bool isUnique = false)
        {
            IsPrimaryKey = primaryKey;
            _IsUnique = isUnique;
        }

        public DBColumnSchema(string name, bool PrimaryKey = false, bool Unique = false)
        {
            _Name = name;
            IsPrimaryKey = PrimaryKey;
            _IsUnique = Unique;
        }

        public void BindToProperty(PropertyInfo property)
        {
            Property = property;
        }

        /// <summary>
        /// Builds the column clause for CREATE TABLE in a fixed order: quoted name, type affinity,
        /// NOT NULL when the type is not nullable, then PRIMARY KEY or else UNIQUE. For a primary
        /// key named Id of type int the text is "Id" INTEGER, then " NOT NULL" unless the type
        /// reports itself nullable, then " PRIMARY KEY".
        /// </summary>
        public string GetDefinition()
        {
            string Unique = "";
            string PrimaryKey = "";
            string Nullable = this.Nullable ? "" : " NOT NULL";
            if (IsPrimaryKey)
                PrimaryKey = " PRIMARY KEY";
            else if (IsUnique)
                Unique = " UNIQUE";
            return string.Format(@"""{0}"" {1}{2}{3}{4}", Name, GetColumnTypeAffinity(StrongType), Nullable, PrimaryKey, Unique);
        }

        /// <summary>
        /// bool is tested first and gets its own declared type; SQLite gives any declared type
        /// containing INT integer affinity. Enums are stored as INTEGER, which matches LoadFromDB
        /// reading them with GetInt32. Everything not listed, string included, falls to TEXT.
        /// </summary>
        private string GetColumnTypeAffinity(Type type)
        {
            if (type == typeof(bool)) return "INTEGER(1,0)";

            if (type == typeof(int) || type.IsEnum || type == typeof(long) || type == typeof(short))
                return "INTEGER";

            if (type == typeof(double) || type == typeof(decimal) || type == typeof(float))
                return "REAL";

            // Other types: DateTime, Guid, ...
            return "TEXT";
        }
    }

    /// <summary>
    /// Base for a class whose whole state is one row. T is the derived class itself, so the
    /// inherited DBTable finds the schema registered for it, and rowID, the primary key with a
    /// default of 1, makes each Save replace that same row.
    /// </summary>
    public abstract class DBSingleRecordTable<T> : DBTable<T> where T : DBSingleRecordTable<T>
    {
        [XmlIgnore]
        protected bool Loaded { get; private set; }

        /// <summary>
        /// Holds XML elements the deserializer could not map to a property; Save reads values for
        /// columns that have no property from here, by element name.
        /// </summary>
        [XmlAnyElement]
        public XmlElement[] UnknownElements { get; set; }
        // Used to tie database recoeds to the class.
        [DBColumnSchema(true)]
        [XmlIgnore]
        public int rowID { get; set; } = 1;

        /// <summary>
        /// Column names already reported as having no matching property, so each is logged only
        /// once per instance.
        /// </summary>
        private HashSet<string> UnknownDatabaseColumns { get; set; }

        protected DBSingleRecordTable() : base()
        {
            ObjectType = typeof(T);
            UnknownDatabaseColumns = new HashSet<string>();
        }

        private Type ObjectType { get; set; }
        /// <summary>
        /// Reads every row and, column by column, finds the property with the same name and
        /// converts the value according to the property's type. A column without a property makes
        /// GetProperty return null, and the exception from reading its type goes to the last catch.
        /// Loaded is set even when the table has no rows.
        /// </summary>
        public virtual void LoadFromDB()
        {
            IEnumerable<SqliteDataReader> reader = Database.ExecuteQuery(string.Format("SELECT * FROM {0}", TableName));
            foreach (SqliteDataReader row in reader)
            {
                for (int i = 0; i < row.FieldCount; i++)                   //Retrieve data from row with only one line
                {
                    string fieldName = row.GetName(i);
                    PropertyInfo propertyInfo = ObjectType.GetProperty(fieldName);
                    try
                    {
                        if (propertyInfo.PropertyType == typeof(string))
                            propertyInfo.SetValue(this, row[fieldName].ToString());

                        else if (propertyInfo.PropertyType == typeof(int))
                            propertyInfo.SetValue(this, row.GetInt32(row.GetOrdinal(fieldName)));

                        else if (propertyInfo.PropertyType == typeof(long))
                            propertyInfo.SetValue(this, row.GetInt64(row.GetOrdinal(fieldName)));

                        else if (propertyInfo.PropertyType == typeof(bool))
                            propertyInfo.SetValue(this, row.GetBoolean(row.GetOrdinal(fieldName)));

                        else if (propertyInfo.PropertyType == typeof(double))
                            propertyInfo.SetValue(this, row.GetDouble(row.GetOrdinal(fieldName)));

                        else if (propertyInfo.PropertyType.IsEnum)
                        {
                            // A value that is not among the enum's defined members leaves the
                            // property at its current value.
                            int value = row.GetInt32(row.GetOrdinal(fieldName));

                            if (Enum.IsDefined(propertyInfo.PropertyType, value))
                                propertyInfo.SetValue(this, value);
                        }
                        // Other value types, nullable or not (int?, DateTime, Guid, decimal, float,
                        // short...), are read back with the reader's conversion for that type.
                        else if (propertyInfo.PropertyType.IsValueType)
                            propertyInfo.SetValue(this, row.IsDBNull(row.GetOrdinal(fieldName)) ? null : row.GetFieldValue(row.GetOrdinal(fieldName), propertyInfo.PropertyType));
                        else
                        {
                            Logger.Error("Reflection Error: (" + TableName + "->CreateObject()): typeof(" + fieldName + ") == " + propertyInfo.PropertyType + " not accounted for...");
                        }
                    }
                    catch (InvalidCastException ex)
                    {
                        Logger.Error(ex, "Cast Error: (" + TableName + "->CreateObject()): Invalid cast of (" + propertyInfo.PropertyType?.ToString() + ")" + fieldName + ", value = " + (row[fieldName] == DBNull.Value ? "[NULL]" : row[fieldName]));
                    }
                    catch (Exception ex)
                    {
                        // Since exceptions are so slow, we cache the column names to speed up the skipping process.
                        if (!UnknownDatabaseColumns.Contains(fieldName))
                        {
                            Logger.Debug(ex, TableName + "->CreateObject(): The data in column: " + fieldName + " is not in " + ObjectType.Name + "!");
                            UnknownDatabaseColumns.Add(fieldName);
                        }
                    }
                }
            }

            Loaded = true;
        }

        /// <summary>
        /// Copies every public readable and writable property of newDefaults onto this object,
        /// rowID included, then adds a TEXT column for each unknown XML element not yet in
        /// FieldNames and saves. A null argument is ignored.
        /// </summary>
        public void MergeUpdate(T newDefaults)
        {
            if (newDefaults == null) return;

            try
            {
                // Update our properties with the new ones.
                foreach (PropertyInfo property in ObjectType.GetProperties().Where(p => p.CanWrite && p.CanRead))
                    property.SetValue(this, property.GetValue(newDefaults));

                // if the XML file contains unknown elements.
                if (newDefaults.UnknownElements != null)
                {
                    // Ensure table column structure
                    AddColumns(newDefaults.UnknownElements);
                    UnknownElements = newDefaults.UnknownElements;
                }

                // Save catches and logs its own errors, so exceptions reaching the catch below
                // come from the copy loop or from AddColumns, whose MergeException wraps the
                // SqliteException that GetBaseException finds. When a duplicate-column error is
                // swallowed there, this Save does not run for the call.
                Save();
            }
            catch (Exception e)
            {
                // Dupicate column exception is okay, don't log.
                if (!(e.GetBaseException() is SqliteException && e.GetBaseException().Message.Contains("duplicate", StringComparison.CurrentCultureIgnoreCase)))
                    throw new MergeException("DBSingleRecordTable.MergeUpdate(): Failed to merge " + GetType().Name, e);
            }
        }

        public void Save()
        {
            try
            {
                int i = 0;
                string columnNamesStr = string.Empty;
                string queryParameters = string.Empty;
                SqliteParameter[] parameters = new SqliteParameter[this.FieldNames.Count];

                columnNamesStr = string.Join(", ", this.FieldNames);
                // With FieldNames {rowID, Theme} the statement reads INSERT OR REPLACE INTO the
                // table (rowID, Theme) VALUES( @rowID, @Theme).
                queryParameters = "@" + string.Join(", @", this.FieldNames);

                foreach (string fieldName in this.FieldNames)
                {
                    object value;
                    try
                    {
                        // A column with no property makes GetProperty return null, so GetValue
                        // throws and the catch takes the value from the XML element of that name,
                        // or the empty string if there is none.
                        value = GetType().GetProperty(fieldName).GetValue(this);
                    }
                    catch (Exception)
                    {
                        // May be in UnknownElements instead.
                        value = UnknownElements?.FirstOrDefault(e => e.Name == fieldName)?.InnerText ?? "";
                    }
                    // A null property value is stored as SQL NULL.
                    parameters[i] = new SqliteParameter("@" + fieldName, value ?? DBNull.Value);
                    i++;
                }

                Database.ExecuteNonQuery("INSERT OR REPLACE INTO " + TableName + " (" + columnNamesStr + ") VALUES( " + queryParameters + ")", parameters);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "SQL ERROR (" + TableName + "->SaveDefaults())");
            }
        }

    }

    /// <summary>
    /// Table bound to the schema registered for T; the constructor throws when none is registered
    /// or when it has not been bound to a type.
    /// </summary>
    public abstract class DBTable<T>
    {
        readonly private DBTableSchema Schema;

        [XmlIgnore]
        public readonly string TableName;
        [XmlIgnore]
        public string PrimaryKey { get; private set; }
        [XmlIgnore]
        protected HashSet<string> FieldNames { get; private set; }

        protected DBTable()
        {
            Schema = Database.GetTableSchema(typeof(T));

            if (Schema == null || Schema.ContentType == null)
                throw new Exception("DBTable Constructor could not find a registered table.");

            PrimaryKey = Schema.PrimaryKey;
            TableName = Schema.TableName;
            // The schema's columns plus those that AddColumns added to the table in an earlier run.
            FieldNames = Schema.FieldNames;
            FieldNames.UnionWith(Database.ExecuteQuery($"PRAGMA table_info({TableName})").Select(row => row["name"].ToString()).ToList());
        }

        /// <summary>
        /// Does nothing for the primary key or for names this table does not know, and logs errors
        /// rather than throwing. For table Settings and column Theme the index is iSettings_Theme,
        /// and IF NOT EXISTS makes repeated calls no-ops.
        /// </summary>
        public void CreateIndex(string columnName, bool unique)
        {
            if (columnName == PrimaryKey || !FieldNames.Contains(columnName))
                return;

            try
            {
                // The index name is "i" plus the table and column names, since index names are
                // shared by every table of the database.
                Database.ExecuteNonQuery($@"CREATE {(unique ? "UNIQUE" : "")} INDEX IF NOT EXISTS i{TableName}_{columnName} ON {TableName}(""{columnName}"");");
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "SQL ERROR (" + TableName + "->CreateIndex(" + columnName + ", " + unique + ")): " + ex.Message);
            }
        }

        /// <summary>
        /// The sequence is lazy: it filters against FieldNames each time it is enumerated, not once
        /// when created.
        /// </summary>
        protected IEnumerable<string> GetNewUnknownColumnNames(XmlElement[] unknownXmlElements)
        {
            return unknownXmlElements.Select(col => col.Name).Where(name => !FieldNames.Contains(name));
        }

        protected void AddColumns(XmlElement[] unknownXmlElements)
        {
            AddColumns(GetNewUnknownColumnNames(unknownXmlElements));
        }

        /// <summary>
        /// Sends one script of ALTER TABLE ADD COLUMN statements, all typed TEXT, inside a single
        /// transaction, and records the names in FieldNames only after it succeeds. For Volume and
        /// Mode the script is BEGIN TRANSACTION, two ADD COLUMN statements, COMMIT. Any failure is
        /// rethrown as MergeException.
        /// </summary>
        protected void AddColumns(IEnumerable<string> colnames)
        {
            // If we already know about all of the columns, skip doing anything.
            if (!colnames.Any()) return;

            string query = "BEGIN TRANSACTION; ";
            foreach (string colname in colnames)
            {
                query += $@"ALTER TABLE {TableName} ADD COLUMN {colname} TEXT; ";
            }
            query += "COMMIT;";

            try
            {
                Database.ExecuteNonQuery(query);
                FieldNames.UnionWith(colnames);
            }
            catch (Exception ex)
            {
                throw new MergeException("SQL ERROR (" + TableName + "->AddUnknownColumns(" + string.Join(", ", colnames) + ")): " + ex.Message, ex);
            }
        }
    }
}
