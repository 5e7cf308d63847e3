/*
 * Exposes user preferences as booleans, each an app-wide default overridden by a stored string
 * parameter, and keeps a parameter table cached in memory behind one instance per mode. Setters
 * that can change whether content downloads automatically compare the combined result before and
 * after saving, and trigger a background re-evaluation only when it changes. DualParameters loads
 * every row once on construction, answers reads from that cache and writes through to the
 * database.
 */
#nullable enable
using System;
using System.Collections.Generic;

namespace GalreBex;

public struct Setting
{
    /// <summary>
    /// Keys under which the user's choices are stored in the parameter table.
    /// </summary>
    public static string AutoDownloadContent => "AUTODOWNLOADCONTENT";
    public static string AllowDownloadOnCellular => "ONLYDOWNLOADONWIFI";
    public static string AllowTracking => "ALLOWTRACKING";
    public static string AllowHistory => "ALLOWHISTORY";
}

public static class UserSettings
{
    /// <summary>
    /// Example: with auto-download on and cellular disallowed, this is true only while the device
    /// reports an unmetered connection.
    /// </summary>
    public static bool AllowAutoContentDownloads => AutoDownloadContent && (AllowDownloadOnCellular || Device.HasUnmeteredConnection);
    public static bool AllowDownloadOnCellular
    {
        get
        {
            // The stored string wins when present; Convert.ToBoolean reads the "True" or "False"
            // written by bool.ToString.
            var val = AppSettings.AllowDownloadOnCellular;

            var userParam = Parameters.GetParameter(Setting.AllowDownloadOnCellular);
            if (userParam != null)
                val = Convert.ToBoolean(userParam);

            return val;
        }
        set
        {
            // The combined value is read before saving so the comparison below shows whether the
            // effective download rule actually changed; no re-evaluation runs during app
            // initialization.
            var orig = AllowAutoContentDownloads;
            Parameters.SaveParameter(Setting.AllowDownloadOnCellular, value.ToString());
            if (!App.Initializing && orig != AllowAutoContentDownloads)
                _ = Task.Run(App.model.ReEvaluateDownloads);
        }
    }
    public static bool AutoDownloadContent
    {
        get
        {
            var val = AppSettings.AutoDownloadContent;

            var userParam = Parameters.GetParameter(Setting.AutoDownloadContent);
            if (userParam != null)
                val = Convert.ToBoolean(userParam);

            return val;
        }
        set
        {
            var orig = AllowAutoContentDownloads;
            Parameters.SaveParameter(Setting.AutoDownloadContent, value.ToString());
            if (!App.Initializing && orig != AllowAutoContentDownloads)
                _ = Task.Run(App.model.ReEvaluateDownloads);
        }
    }
    public static bool AllowTracking
    {
        get
        {
            var val = AppSettings.AllowTracking;

            var userParam = Parameters.GetParameter(Setting.AllowTracking);
            if (userParam != null)
                val = Convert.ToBoolean(userParam);

            return val;
        }
        set => Parameters.SaveParameter(Setting.AllowTracking, value.ToString());
    }
    public static bool AllowHistory
    {
        get
        {
            var val = AppSettings.AllowHistory;

            var userParam = Parameters.GetParameter(Setting.AllowHistory);
            if (userParam != null)
                val = Convert.ToBoolean(userParam);

            return val;
        }
        set
        {
            Parameters.SaveParameter(Setting.AllowHistory, value.ToString());
            // Turning history off also clears recorded tile access times; turning it on clears
            // nothing.
            if (!value)
                App.model.Tiles.ClearAccessTimes();
        }
    }

    public static async Task NotifyForCellularUseage()
    {
        // Asks only when online, on a metered connection and with no stored choice; the answer is
        // stored negated because the question asks about waiting for Wi-Fi.
        if (HttpRequest.Client.IsInternetConnected() && !Device.HasUnmeteredConnection && string.IsNullOrEmpty(Parameters.GetParameter(Setting.AllowDownloadOnCellular)))
            AllowDownloadOnCellular = !await NavHelper.DisplayBlockingAlert("Warning", $"{AppSettings.AppName} requires some large files to be downloaded before viewing certain content.\n\nWould you like to wait for a Wi-Fi connection to be available?", "Yes", "No");
    }
}

[DBTableSchema("parameter", true)]
public class DualParameters : DBTable<DualParameters>
{
    private Dictionary<string, string> cache;

    [DBColumnSchema(primaryKey: true)]
    public string name { get; set; }

    [DBColumnSchema]
    public string parameterValue { get; set; }

    private static DualParameters thisRef;
    private static DualParameters thisPreflightRef;
    private static Object InitLock = new object();

    /// <summary>
    /// Preflight and normal runs get separate instances, each created lazily under the lock and
    /// loaded once.
    /// </summary>
    public static DualParameters GetService()
    {
        lock (InitLock)
        {
            if (App.InPreflight)
            {
                if (thisPreflightRef == null)
                    thisPreflightRef = new DualParameters();
                return thisPreflightRef;
            }
            else
            {
                if (thisRef == null)
                    thisRef = new DualParameters();
                return thisRef;
            }
        }
    }

    // for services
    private DualParameters()
    {
        LoadAllParameters();
    }

    public static void ClearPreFlight()
    {
        // Dropping the preflight instance makes the next preflight GetService reload parameters
        // from the database.
        thisPreflightRef = null;
    }

    public string GetParameter(string name)
    {
        // Reads only the in-memory cache; an unknown name returns null.
        cache.TryGetValue(name, out string val);
        return val;
    }

    public void SaveParameter(string name, string parameterValue)
    {
        try
        {
            // INSERT OR REPLACE upserts on the primary key name; a null value is written as an
            // empty string, while the cache keeps the value as given.
            var query = $"INSERT OR REPLACE INTO {TableName} (name, parameterValue) VALUES (@name, @parameterValue)";
            var parameters = new[]
            {
                    new Microsoft.Data.Sqlite.SqliteParameter("@name", name),
                    new Microsoft.Data.Sqlite.SqliteParameter("@parameterValue", parameterValue ?? "")
                };
            Database.ExecuteNonQuery(query, parameters);

            // The cache changes only after the write succeeds; failures are logged rather than
            // thrown, so callers cannot tell.
            cache[name] = parameterValue;

            Logger.Information("Parameter: " + name + " successfully saved to DB with value: " + parameterValue);
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "SQL ERROR (" + TableName + "->SaveDefaults(param = " + name + ", value = " + parameterValue + "))");
        }
    }

    private void LoadAllParameters()
    {
        cache = new();
        try
        {
            var reader = Database.ExecuteQuery($"SELECT * FROM {TableName}");
            foreach (var row in reader)
            {
                // Names are the primary key, so Add meets no duplicate; if the query fails, the
                // cache keeps whatever rows were read before the failure.
                cache.Add(row["name"].ToString(), row["parameterValue"].ToString());
            }
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "SQL ERROR (" + TableName + "->GetAllParameters())");
        }
    }
}
