/*
 * Runs JavaScript through a platform IJSHandler and lets C# callers await each script's
 * completion. Every run gets a fresh GUID, registers a TaskCompletionSource under it in the shared
 * ActiveInstructions dictionary, and sends a wrapped script that calls Mimetra.notify with that
 * GUID, plus the error when one is caught. RunScript's task finishes only when InstructionComplete
 * is called with the same GUID.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace GalreBex
{
    public static class JavascriptService
    {
        private static Dictionary<string, TaskCompletionSource<bool>> ActiveInstructions;
        private static readonly Task Initializer;
        private const string AsyncFunctionPattern = @"^\s*\(?\s*async\s";
        private static readonly Regex AsyncFunctionRegex;
        private const string RunPattern = @"}\s*\)\s*\(\s*\)\s*;*\s*$";
        private static readonly Regex RunRegex;

        private static IJSHandler Service { get; set; }

        static JavascriptService()
        {
            // The handler is resolved on the main thread; RunScript awaits Initializer before
            // touching Service.
            Initializer = Device.RunOnMainThread(() =>
            {
                Service = DependencyService.Get<IJSHandler>();
            });

            ActiveInstructions = new();
            AsyncFunctionRegex = new Regex(AsyncFunctionPattern);
            RunRegex = new Regex(RunPattern);
        }

        public static async Task RunScript(string javascript)
        {
            await Initializer;

            var uuid = Guid.NewGuid().ToString();

            var taskSource = new TaskCompletionSource<bool>();

            var body = BuildCallbackFunction(javascript, uuid);
            // Registered before the script is sent so that a completion arriving quickly still
            // finds its entry.
            ActiveInstructions.Add(uuid, taskSource);
            Service.RunScript(body);

            await taskSource.Task;
        }

        public static void InstructionComplete(string uuid, string error)
        {
            // Unknown GUIDs are ignored and the entry is removed after the first call, so repeated
            // completions have no effect; a non-empty error faults the awaiting task with a
            // JSException whose Message is that text.
            if (ActiveInstructions.TryGetValue(uuid, out var source))
            {
                if (!string.IsNullOrEmpty(error))
                {
                    Logger.Debug(error);
                    source.TrySetException(new JSException(error));
                }
                else
                {
                    source.TrySetResult(true);
                }
                ActiveInstructions.Remove(uuid);
            }
        }

        private static string BuildCallbackFunction(string body, string uuid)
        {
            // Detection is textual: after whitespace and one optional '(' the body must start with
            // async. RunRegex checks for a trailing immediate call like "})();", so "async () =>
            // {...}" becomes "await (body)();" while an invoked function is awaited as written.
            var isAsyncFunction = AsyncFunctionRegex.Match(body).Success;
            // Use a string builder here to limit the amount of intermediate strings being allocated.
            var sb = new StringBuilder("", 10000);

            if (isAsyncFunction)
            {
                sb.Append("(async function() {");
                sb.Append("try { ");
                sb.Append("await ");
                if (!RunRegex.Match(body).Success)
                {
                    sb.Append("(");
                    sb.Append(body);
                    sb.Append(")();");
                }
                else
                {
                    sb.Append(body);
                }
                sb.AppendFormat(";Mimetra.notify('{0}');", uuid);
                sb.Append("} catch(err) { console.error(err); ");
                sb.AppendFormat("Mimetra.notify('{0}', err); }}", uuid);
                sb.Append("})();");
            }
            else
            {
                // A non-async body containing the text await is wrapped as "(async function()
                // {body})();" and passed through again; that wrapper matches both patterns, so the
                // second pass awaits it directly.
                if (body.Contains("await"))
                {
                    sb.Append("(async function() {");
                    sb.Append(body);
                    sb.Append("})();");
                    return BuildCallbackFunction(sb.ToString(), uuid);
                }
                else
                {
                    sb.Append("try { ");
                    sb.Append(body);
                    // The leading semicolon ends a body lacking one before notify; "}}" in the
                    // format string emits a single brace.
                    sb.AppendFormat(";Mimetra.notify('{0}');", uuid);
                    sb.Append("} catch(err) { console.error(err); ");
                    sb.AppendFormat("Mimetra.notify('{0}', err); }}", uuid);
                }
            }

            return sb.ToString();
        }

        public static string BuildFunction(string body, string functionName)
        {
            // Use a string builder here to limit the amount of intermediate strings being allocated.
            var sb = new StringBuilder("", 10000);

            // Errors are only logged to the console and no notify call is added, so functions
            // built here have no completion tracking.
            sb.AppendFormat("async function {0}(event) {{", functionName);
            sb.Append("   try {");
            sb.Append(body);
            sb.Append("   }"); // try
            sb.Append("   catch(err) {");
            sb.Append("       console.error(err);");
            sb.Append("   }"); // catch
            sb.Append("}"); // function

            return sb.ToString();
        }
    }
}
