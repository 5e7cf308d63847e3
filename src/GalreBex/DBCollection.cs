using Microsoft.Data.Sqlite;
using Newtonsoft.Json;
using System.Data;
using System.Reflection;
using System.Xml.Serialization;
using GalreBex;
using static System.Collections.Specialized.BitVector32;

namespace GalreBex
{
	public abstract class DBCollection<T> : DBTable<T> where T : DBObject, new()
	{
		#region Fields

		/// <summary>
		/// These are the column names already reported as missing from T, kept so that each is
		/// logged only once.
		/// </summary>
		HashSet<string> UnknownDatabaseColumns;

		[XmlIgnore]
		public bool HasDefaultRecord;

		#endregion Fields

		#region Track/Intercept Changes

		[XmlIgnore]
		public abstract List<T> ObjectsToLoad { get; set; }

		[XmlIgnore]
		public abstract List<long> ObjectIDsToDelete { get; set; }

		#endregion Track/Intercept Changes

		#region Constructors

		protected DBCollection()
		{
			ObjectsToLoad = new List<T>();
			ObjectIDsToDelete = new List<long>();
			UnknownDatabaseColumns = new HashSet<string>();

			Cache = new ZCache<T>(this);
		}

		#endregion Constructors

		#region Caching

		protected ZCache<T> Cache { get; set; }

		[XmlIgnore]
		protected virtual bool AllObjectsCached { get; set; }

		protected virtual void CacheObject(T obj)
		{
			Cache.CacheObject(obj);
		}

		protected void RemoveCachedObject(T obj)
		{
			RemoveCachedObject(obj.ID);
		}

		protected virtual void RemoveCachedObject(long objId)
		{
			Cache.RemoveCachedObject(objId);
		}

		protected virtual Dictionary<object, HashSet<T>> GetObjectCache(string propertyName)
		{
			return Cache.GetObjectCache(propertyName);
		}

		protected virtual Dictionary<long, HashSet<T>> GetIntegralCache(string propertyName)
		{
			return Cache.GetIntegralCache(propertyName);
		}

		#endregion Caching

		#region Creation

		/// <summary>
		/// Creates a DBObject from the current row the DataReader is on and caches it
		/// </summary>
		/// <param name="reader"></param>
		protected virtual T CreateObject(SqliteDataReader reader)
		{
			T _returnedObject = new T();

			Type type = typeof(T);
			for (int i = 0; i < reader.FieldCount; i++)
			{
				string columnName = reader.GetName(i);

				var property = type.GetProperty(columnName);
				try
				{
					var ordinal = reader.GetOrdinal(columnName);
					if (property.PropertyType.IsNullable() && reader.IsDBNull(ordinal))
					{
						property.SetValue(_returnedObject, null);
					}
					else if (property.PropertyType == typeof(string))
					{
						property.SetValue(_returnedObject, reader.GetString(ordinal));
					}
					else if (property.PropertyType == typeof(int))
					{
						property.SetValue(_returnedObject, reader.GetInt32(ordinal));
					}
					else if (property.PropertyType == typeof(long))
					{
						property.SetValue(_returnedObject, reader.GetInt64(ordinal));
					}
					else if (property.PropertyType == typeof(bool))
					{
						property.SetValue(_returnedObject, reader.GetBoolean(ordinal));
					}
					else if (property.PropertyType == typeof(double))
					{
						property.SetValue(_returnedObject, reader.GetDouble(ordinal));
					}
					else if (property.PropertyType == typeof(DateTime) || property.PropertyType == typeof(DateTime?))
					{
						property.SetValue(_returnedObject, reader.GetDateTime(ordinal));
					}
					else if (property.PropertyType == typeof(DateTimeOffset) || property.PropertyType == typeof(DateTimeOffset?))
					{
						property.SetValue(_returnedObject, DateTimeOffset.Parse(reader.GetString(ordinal)));
					}
					else if (property.PropertyType == typeof(TimeSpan) || property.PropertyType == typeof(TimeSpan?))
					{
						property.SetValue(_returnedObject, TimeSpan.Parse(reader.GetString(ordinal)));
					}
					else if (property.PropertyType.IsEnum)
					{
						int enumIntVal = reader.GetInt32(ordinal);
						// An integer with no matching enum member is skipped, which leaves the
						// property at its default value.
						if (Enum.IsDefined(property.PropertyType, enumIntVal))
							property.SetValue(_returnedObject, enumIntVal);
					}
					// Other value types (int?, Guid, decimal, float, short...) are read back with the
					// reader's conversion for that type.
					else if (property.PropertyType.IsValueType)
					{
						property.SetValue(_returnedObject, reader.GetFieldValue(ordinal, property.PropertyType));
					}
					else
					{
						Logger.Error("Reflection Error: (" + TableName + "->CreateObject()): typeof(" + columnName + ") == " + property.PropertyType + " not accounted for...");
					}
				}
				catch (InvalidCastException e)
				{
					Logger.Error(e, "Cast Error: (" + TableName + "->CreateObject()): Invalid cast of (" + property.PropertyType + ")" + columnName + ", value = " + ((reader[columnName] == System.DBNull.Value) ? "[NULL]" : reader[columnName]));
				}
				catch (Exception e)
				{
					if (!UnknownDatabaseColumns.Contains(columnName))
					{
						Logger.Debug(e, TableName + "->CreateObject(): The data in column: " + columnName + " is not in " + type.Name + "!");
						UnknownDatabaseColumns.Add(columnName);
					}
				}
			}

			// Every object created from a row is cached, including rows loaded by lookups that did
			// not ask for caching.
			CacheObject(_returnedObject);

			return _returnedObject;
		}

		#endregion Creation

		#region Query Functionality

		/// <summary>
		/// Loads all objects of the table into the cache, unless that has already been done.
		/// </summary>
		public virtual void CacheAll()
		{
			// After the first call, later calls never query again, even if rows are added to the
			// table by other means.
			if (!AllObjectsCached)
			{
				RunQuery($"SELECT * FROM {TableName}");
				AllObjectsCached = true;
			}
		}

		protected void SetDefaultRecord(T defaultRecord)
		{
			if (defaultRecord != null)
			{
				try
				{
					SaveRecord(defaultRecord);
					// HasDefaultRecord is set only when the save succeeds. GetObjectByID uses it
					// to fall back to record 0.
					HasDefaultRecord = true;
				}
				catch (Exception e)
				{
					Logger.Error(e, "SQL ERROR (" + TableName + "->InsertDefaultRecord())");
				}
			}
		}

		/// <summary>
		/// Gets an object using its unique ID; if it isn't in the database the safe option is to return null so we don't think it exists
		/// </summary>
		/// <param name="objectID"></param>
		/// <returns></returns>
		public virtual T GetObjectByID(object objectID, bool ignoreMissingObject = false)
		{
			T objectToReturn = null;
			// The cache reports which column the ID belongs to, and the database lookup below
			// queries that column.
			if (objectID != null && !Cache.TryGetValue(objectID, out objectToReturn, out string columnName))
			{
				try
				{
					// If several rows match, the last row read is the one returned.
					foreach (SqliteDataReader reader in Database.ExecuteQuery("SELECT * FROM " + TableName + " WHERE " + columnName + " = @objectID", new[] { new SqliteParameter("@objectID", objectID.ToString()) }))
					{
						objectToReturn = CreateObject(reader);
					}

					if (objectToReturn == null)
					{
						// if db schema doesn't have an Id == 0 default record for non-null foreign key fields, grab the next best default record
						if (objectID is long LObjectId && LObjectId != 0 && HasDefaultRecord)
						{
							return GetObjectList(new object[] { 0L }).FirstOrDefault();
						}
						else if (objectID is int IObjectId && IObjectId != 0 && HasDefaultRecord)
						{
							return GetObjectList(new object[] { 0L }).FirstOrDefault();
						}

						if (!ignoreMissingObject)
							Logger.Error("SQL ERROR (" + TableName + "->GetObjectByID()): No object with " + PrimaryKey + " == " + objectID?.ToString());
					}
				}
				catch (Exception e)
				{
					Logger.Error(e, "SQL ERROR (" + TableName + "->GetObjectByID(objectID = " + objectID?.ToString() + "))");
				}
			}

			return objectToReturn;
		}

		public virtual List<T> GetObjectListByIDs(IEnumerable<object> objectIDsToLoad)
		{
			return GetObjectList(objectIDsToLoad.ToArray());
		}

		public virtual List<T> GetObjectListByIDs(IEnumerable<long> objectIDsToLoad)
		{
			return GetObjectList(objectIDsToLoad.Select(o => (object)o).ToArray());
		}

		public virtual List<T> GetObjectList(object[] objectIDsToLoad)
		{
			List<T> objectList = new List<T>();
			Dictionary<string, List<object>> unloadedIDsMap = new();
			if (objectIDsToLoad.Any())
				for (int i = objectIDsToLoad.Length - 1; i >= 0; i--)
				{
					T objectToRetrieve;
					if (Cache.TryGetValue(objectIDsToLoad[i], out objectToRetrieve, out string columnName) && objectToRetrieve != null)
					{
						objectList.Add(objectToRetrieve);
					}
					else
					{
						if (!unloadedIDsMap.TryGetValue(columnName, out var unloadedIDs))
						{
							unloadedIDs = new List<object>();
							unloadedIDsMap.Add(columnName, unloadedIDs);
						}
						unloadedIDs.Add(objectIDsToLoad[i]);
					}
				}

			if (unloadedIDsMap.Any())
			{
				var queryParameters = new List<SqliteParameter>();
				// Each value is bound as text, and null is bound as an empty string.
				string query = $"SELECT * FROM {TableName} WHERE {string.Join(" OR ", unloadedIDsMap.Select(kvp => $"{kvp.Key} IN ({string.Join(", ", kvp.Value.Select(v => { var name = "@p" + queryParameters.Count; queryParameters.Add(new SqliteParameter(name, v?.ToString() ?? string.Empty)); return name; }))})"))}";
				try
				{
					foreach (SqliteDataReader reader in Database.ExecuteQuery(query, queryParameters.ToArray()))
					{
						objectList.Add(CreateObject(reader));
					}
				}
				catch (Exception e)
				{
					Logger.Error(e, "SQL ERROR (" + TableName + "->GetObjectListByIDs(" + query + "))");
				}
			}

			return objectList;
		}

		public virtual IEnumerable<T> GetAllObjects()
		{
			if (!AllObjectsCached)
			{
				// The row with primary key 0 is left out, and RunQuery also skips it, so the
				// default record never appears in the list.
				var objectList = RunQuery($"SELECT * FROM {TableName} WHERE {PrimaryKey} != 0");
				AllObjectsCached = true;
				return objectList;
			}
			else
				return Cache.GetCachedObjects();
		}

		public virtual void EmptyTable()
		{
			// The cache is cleared as well, so lookups cannot return deleted rows.
			RunQuery($"DELETE FROM {TableName}");
			Cache.Clear();
		}

		protected virtual void HandleDataReset()
		{
			EmptyTable();
		}

		public List<long> GetAllObjectIDs()
		{
			List<long> objectList = new List<long>();

			try
			{
				foreach (SqliteDataReader reader in Database.ExecuteQuery("SELECT " + PrimaryKey + " FROM " + TableName + " WHERE " + PrimaryKey + " != 0"))
				{
					objectList.Add(reader.GetInt64(reader.GetOrdinal(PrimaryKey)));
				}
			}
			catch (Exception e)
			{
				Logger.Error(e, "SQL ERROR (" + TableName + "->GetAllObjects())");
			}

			return objectList;
		}

		/// <summary>
		/// Updates records in DB given an updated model, the merge update adds any new records and saves the updated ones.
		/// This can let us use setters on properties killing the need for the multiple functions that checked various cases (that being:
		/// object null, ticks different, property not in DB, property in DB)
		/// </summary>
		/// <exception cref="Exception"></exception>
		public virtual void MergeUpdate(DBCollection<T> UpdatedModel = null)
		{
			var mergeExceptions = new List<Exception>();
			List<T> objectsToMerge;

			if (UpdatedModel != null)
			{
				objectsToMerge = UpdatedModel.ObjectsToLoad;
				// When an updated model is given, its delete IDs are appended to this collection's
				// list, while the objects to merge are taken from the model itself.
				ObjectIDsToDelete.AddRange(UpdatedModel.ObjectIDsToDelete);
			}
			else
				objectsToMerge = ObjectsToLoad;

			if (objectsToMerge.Count > 0)
			{
				var objectIDsToLoad = objectsToMerge.Select(o => o.ID);
				GetObjectListByIDs(objectIDsToLoad);

				Database.BeginTransaction();

				try
				{
					// The loop runs backwards so that RemoveAt(i) does not shift the indices still
					// to be visited. An object whose save throws stays in the list and its
					// exception is collected.
					for (int i = objectsToMerge.Count - 1; i >= 0; i--)
					{
						try
						{
							var loadedObject = objectsToMerge[i];
							// Objects preloaded by GetObjectListByIDs above are found in the cache
							// here. Rows are rewritten only when the object is new or its
							// dateTimeModified differs.
							if (!Cache.TryGetValue(loadedObject.ID, out T currentObject) || loadedObject.dateTimeModified != currentObject.dateTimeModified)
							{
								//check for any unknown properties and attempt to add the appropriate column prior to inserting any records
								if (loadedObject.UnknownElements != null)
								{
									var unknownColumns = GetNewUnknownColumnNames(loadedObject.UnknownElements);
									if (unknownColumns.Any())
									{
										//close the current transaction
										Database.CommitTransaction();

										try
										{
											AddColumns(unknownColumns);
										}
										catch (Exception e)
										{
											mergeExceptions.Add(e);
										}

										//open up another transaction
										Database.BeginTransaction();
									}
								}

								if (currentObject != null)
								{
									//remove the current cached object and update it with the new data
									RemoveCachedObject(currentObject);
									currentObject.MergeUpdate(loadedObject);
									CacheObject(currentObject);

									//SQL doesn't officially support UPDATE/INSERT ON CONFLICT UPDATE using foreign keys.
									//Instead, we MUST use Replace (which inserts the entire row, not just changed data), unfortunately REPLACE triggers a DELETE and INSERT, which throws errors.
									//https://www.sqlite.org/foreignkeys.html

									//safest option over speed?
									SaveRecord(currentObject);
									objectsToMerge.RemoveAt(i);
								}
								else
								{
									SaveRecord(loadedObject);
									CacheObject(loadedObject);
									objectsToMerge.RemoveAt(i);
								}
							}
							else
							{
								//the local object is the same as the one we got from the server, so we don't need to update the local db
								objectsToMerge.RemoveAt(i);
							}
						}
						catch (Exception e)
						{
							mergeExceptions.Add(e);
						}
					}
				}
				catch (Exception e)
				{
					mergeExceptions.Add(new MergeException("SQL ERROR (" + TableName + "->MergeUpdate()) - A record failed during insertion transaction commit!", e));
				}
				finally
				{
					Database.CommitTransaction();
				}
			}

			if (ObjectIDsToDelete.Count > 0)
			{
				try
				{
					// A transaction is only opened for two or more deletions. A single delete runs
					// on its own, and the CommitTransaction in the finally then only closes the
					// connection.
					if (ObjectIDsToDelete.Count > 1)
						Database.BeginTransaction();

					for (int i = ObjectIDsToDelete.Count - 1; i >= 0; i--)
					{
						try
						{
							DeleteFromTable(ObjectIDsToDelete[i]);
							ObjectIDsToDelete.RemoveAt(i);
						}
						catch (Exception e)
						{
							mergeExceptions.Add(e);
						}
					}
				}
				catch (Exception e)
				{
					Logger.Debug(e, "DEBUG");
					mergeExceptions.Add(new MergeException("SQL ERROR (" + TableName + "->MergeUpdate()) - A record failed during deletion transaction commit!", e));
				}
				finally
				{
					Database.CommitTransaction();
				}
			}

			if (mergeExceptions.Any())
			{
				foreach (var e in mergeExceptions)
					Logger.Debug(e, "DEBUG");

				// All collected failures are thrown together after both the inserts and the
				// deletes have been attempted, so one bad record does not stop the rest.
				throw new MergeException(mergeExceptions);
			}
		}

		/// <summary>
		/// Fairly generic function to delete a row from a table by its primary key.
		/// </summary>
		/// <param name="rowID">ID of the row to delete</param>
		public virtual void DeleteFromTable(long rowID)
		{
			try
			{
				// The ID is written straight into the SQL text. Because it is a long, only digits
				// and a minus sign can appear there.
				Database.ExecuteNonQuery("DELETE FROM " + TableName + " WHERE " + PrimaryKey + " = " + rowID, null);
				RemoveCachedObject(rowID);
			}
			catch (Exception e)
			{
				throw new MergeException("SQL ERROR (" + TableName + "->DeleteFromTable(rowID = " + rowID + "))", e);
			}
		}

		public void SaveRecord(T objectToSave)
		{
			try
			{
				var index = 0;
				var columnNamesStr = string.Join(", ", FieldNames);
				// Example: FieldNames [ID, Name] produces the column list "ID, Name" and the
				// parameter list "@ID, @Name".
				var parameterNamesStr = "@" + string.Join(", @", FieldNames);
				var sqlParameters = new SqliteParameter[FieldNames.Count];
				foreach (var fieldName in FieldNames)
				{
					object value;
					try
					{
						value = objectToSave.GetType().GetProperty(fieldName).GetValue(objectToSave, null);
					}
					catch (Exception)
					{
						// A field without a matching property takes its value from the unknown XML
						// elements with the same name, or NULL when no element has that name.
						value = objectToSave.UnknownElements?.FirstOrDefault((e) => e.Name == fieldName)?.InnerText;
					}
					// Null values are bound as DBNull, so they are stored as SQL NULL.
					sqlParameters[index] = new SqliteParameter("@" + fieldName, value != null ? value : System.DBNull.Value);
					index++;
				}
				// INSERT OR REPLACE writes the full row. If a row with that key exists, it is
				// deleted and then inserted again.
				Database.ExecuteNonQuery($"INSERT OR REPLACE INTO {TableName}({columnNamesStr}) values ({parameterNamesStr})", sqlParameters);
			}
			catch (Exception e)
			{
				throw new MergeException("SQL ERROR (" + TableName + "->SaveRecord(" + objectToSave.GetType() + " with ID: " + objectToSave.ID + "))", e);
			}
		}

		public List<T> RunQuery(string queryText)
		{
			var objects = new List<T>();
			T returnObject = null;

			try
			{
				if (queryText.StartsWith("SELECT", StringComparison.OrdinalIgnoreCase))
				{
					foreach (SqliteDataReader reader in Database.ExecuteQuery(queryText))
					{
						// When an object is already cached, that instance is returned instead of
						// building a new one, so callers share one object per ID. Rows whose ID is
						// 0 are skipped.
						var returnedObjectId = reader.GetInt64(reader.GetOrdinal(PrimaryKey));
						if (returnedObjectId != 0)
						{
							if (!Cache.TryGetValue(returnedObjectId, out returnObject))
								returnObject = CreateObject(reader);
							objects.Add(returnObject);
						}
					}
				}
				else
					Database.ExecuteNonQuery(queryText, null);
			}
			catch (Exception e)
			{
				Logger.Error(e, "SQL ERROR (" + TableName + "->RunQuery(" + queryText + "))");
			}

			return objects;
		}

		#endregion Query Functionality
	}

	#region Extensions

	public static class Database
	{
		private static string ConnectionString;
		private static SqliteCommand Command;
		private static SqliteTransaction CurrentTransaction;
		private static string DatabasePath;
		private static System.Threading.ReaderWriterLockSlim ReaderWriterLock;
		private static SqliteConnection Connection;
		private const int LOCK_WAIT_TIME = 5; // secs

		static Dictionary<Type, DBTableSchema> Tables;

		private static bool HasActiveTransaction { get { return CurrentTransaction != null; } }

		public static DBVersionControl VersionControl { get; private set; }
		public static bool Ready { get; private set; }

		public static void InitializeNewDatabase(string path)
		{
			Ready = false;
			DatabasePath = path;
			// Ready stays false while the tables are being registered and becomes true only after
			// RegisterTables returns. Pooling is off, so closing the connection also ends a
			// transaction that SQL text began and a failing statement left open.
			ConnectionString = "Data Source=" + DatabasePath + "; Cache=Private; Pooling=False";
			Connection = new SqliteConnection(ConnectionString);

			ReaderWriterLock = new System.Threading.ReaderWriterLockSlim();

			Tables = new Dictionary<Type, DBTableSchema>();
			RegisterTables();
			Ready = true;
		}

		private static void SetupVersionControl()
		{
			var type = typeof(DBVersionControl);
			var attribute = (DBTableSchema)type.GetCustomAttribute(typeof(DBTableSchema));
			attribute.BindToType(type);
			Tables.Add(type, attribute);
			VersionControl = new DBVersionControl();
		}

		/// <summary>
		/// DBVersionControl is registered first and skipped in the loop, because a second
		/// Tables.Add for the same type would throw on the duplicate key. Any exception here is
		/// only logged, so the types after a failing one are not registered.
		/// </summary>
		private static void RegisterTables()
		{
			var types = Assembly.GetAssembly(typeof(Database)).GetTypes();
			try
			{
				SetupVersionControl();
				foreach (var type in types)
				{
					var attribute = (DBTableSchema)type.GetCustomAttribute(typeof(DBTableSchema), inherit: false);
					if (attribute != null && type != typeof(DBVersionControl))
					{
						attribute.BindToType(type);
						Tables.Add(type, attribute);
					}
				}
			}
			catch (Exception e)
			{
				Logger.Information(e, "INFORMATION");
			}
		}

		/// <summary>
		/// Empties all registered tables that don't have a fixed schema, within a single transaction.
		/// </summary>
		public static void EmptyNonFixedTables()
		{
			try
			{
				BeginTransaction();
				foreach (var table in Tables.Values)
				{
					if (!table.FixedSchema)
					{
						table.EmptyTable();
					}
				}

				CommitTransaction();
			}
			catch (Exception e)
			{
				RollbackTransaction();
				Logger.Information(e, "INFORMATION");
			}
		}

		/// <summary>
		/// Pass in a type like User or a custom defined table and have it grab the DBTableSchema which has all the fields in the table, version of the table, etc.
		/// </summary>
		/// <param name="forType"></param>
		/// <returns></returns>
		/// <exception cref="Exception"></exception>
		public static DBTableSchema GetTableSchema(Type forType)
		{
			Tables.TryGetValue(forType, out DBTableSchema tableSchema);
			if (tableSchema != null)
				return tableSchema;

			throw new Exception("This type has not been registered as a table using the DBTableSchema attribute.");
		}

		/// <summary>
		/// Only one transaction exists at a time. A second call returns the open one instead of
		/// nesting, so the first CommitTransaction ends it for every caller.
		/// </summary>
		public static SqliteTransaction BeginTransaction()
		{
			lock (ReadLock)
			{
			if (CurrentTransaction == null)
			{
				OpenConnection();
				CurrentTransaction = Connection.BeginTransaction();
			}

			return CurrentTransaction;
			}
		}

		/// <summary>
		/// The connection is closed even when no transaction was open.
		/// </summary>
		public static void CommitTransaction()
		{
			lock (ReadLock)
			{
			if (CurrentTransaction != null)
			{
				CurrentTransaction.Commit();
				CurrentTransaction = null;
			}

			CloseConnection();
			}
		}

		public static void RollbackTransaction()
		{
			lock (ReadLock)
			{
			if (CurrentTransaction != null)
			{
				CurrentTransaction.Rollback();
				CurrentTransaction = null;
			}
			CloseConnection();
			}
		}

		private static object ReadLock = new object();

		public static int ExecuteNonQuery(string Sql, SqliteParameter[] parameters = null)
		{
			try
			{
				ReaderWriterLock.EnterWriteLock();
				lock (ReadLock)
				{

					using (Command = Connection.CreateCommand())
					{
						// The connection is closed afterwards only if this call opened it. Inside
						// a transaction it was already open, so it stays open for the statements
						// that follow.
						bool wasClosed = OpenConnection();
						try
						{
							Command.CommandText = Sql;
							if (parameters != null)
							{
								Command.Parameters.AddRange(parameters);
							}
							return Command.ExecuteNonQuery();
						}
						finally
						{
							if (wasClosed)
								CloseConnection();
						}
					}
				}
			}
			finally
			{
				if (ReaderWriterLock.IsWriteLockHeld)
					ReaderWriterLock.ExitWriteLock();
			}
		}

		/// <summary>
		/// Allows to execute SELECT query, that returns multiple rows, the Enumerator will execute queries for each step and dispose readers afterwards
		/// </summary>
		public static IEnumerable<SqliteDataReader> ExecuteQuery(string Sql, SqliteParameter[] parameters = null)
		{
			ReaderWriterLock.EnterReadLock();
			lock (ReadLock)
			{
				// An open transaction is committed before reading and a new one is begun
				// afterwards. Work queued before the read is therefore already committed, and a
				// later rollback cannot undo it.
				bool hadTransaction = HasActiveTransaction;
				try
				{
					if (hadTransaction)
						CommitTransaction();
					using (Command = Connection.CreateCommand())
					{
						bool needToClose = OpenConnection();
						try
						{
							Command.CommandText = Sql;
							if (parameters != null)
								Command.Parameters.AddRange(parameters);

							SqliteDataReader reader = Command.ExecuteReader();

							// Every yielded value is the same reader, moved to the next row.
							// Callers must read its columns before advancing and must not keep the
							// reference.
							while (reader.Read())
							{
								yield return reader;
							}
						}
						finally
						{
							if (needToClose)
								CloseConnection();
						}
					}
				}
				finally
				{
					if (hadTransaction)
						BeginTransaction();
					if (ReaderWriterLock.IsReadLockHeld)
						ReaderWriterLock.ExitReadLock();
				}
			}
		}

		// OPEN CONNECTION
		private static bool OpenConnection()
		{
			if (Connection.State != ConnectionState.Open)
			{
				Connection.Open();
				return true;
			}

			return false;
		}

		// CLOSE CONNECTION
		private static void CloseConnection()
		{
			if (Connection.State != ConnectionState.Closed)
			{
				Connection.Close();
			}
		}
	}

	#endregion Extensions
}
