namespace GalreBex
{
    /// <summary>
    /// The app's log, written through Serilog's static logger, which MauiProgram configures.
    /// </summary>
    public static class Logger
    {
        /// <summary>
        /// How long error reports are batched before they are sent.
        /// </summary>
        public static readonly TimeSpan Period = TimeSpan.FromMinutes(1);

        public static void Fatal(string message) => Serilog.Log.Fatal(message);
        public static void Error(string message) => Serilog.Log.Error(message);
        public static void Error(Exception ex) => Serilog.Log.Error(ex, ex.Message);
        public static void Error(Exception ex, string message) => Serilog.Log.Error(ex, message);
        public static void Debug(string message) => Serilog.Log.Debug(message);
        public static void Debug(Exception ex) => Serilog.Log.Debug(ex, ex.Message);
        public static void Debug(Exception ex, string message) => Serilog.Log.Debug(ex, message);
        public static void Information(string message) => Serilog.Log.Information(message);
        public static void Information(Exception ex) => Serilog.Log.Information(ex, ex.Message);
        public static void Information(Exception ex, string message) => Serilog.Log.Information(ex, message);
    }
}
