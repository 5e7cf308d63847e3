/*
 * Builds the text sent back to the web view for a call's outcome: a JSON string, an error message
 * or a serialized object. For an object, the JSON is prefixed with JavaScript function stubs that
 * call Mimetra.processRequest, and the object is kept. A later HandleRequest can then invoke the
 * named public method on it by reflection and wrap that outcome in a new JSResult. Objects
 * implementing INotifyPropertyChanged are re-serialized and pushed through the bound MimetraAPI on
 * every change, but only after BindToAPI. Dispose detaches that handler, disposes the object and
 * drops the API.
 */
using System.Collections.Specialized;
using System.ComponentModel;
using System.Reflection;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace GalreBex.WebJSAPI {

    /**
     * <summary>
     * Container class for sending results or exceptions back to the Web View
     * </summary>
     */
    public class JSResult:IDisposable,IJSInvokeable {
        public bool IsError { get; private set; } = false;
        private readonly string JSStringResult;
        public bool IsSyncable { get; private set; } = false;
        /// <summary>
        /// Filled while GenerateMembers runs during construction and keyed by method name, so for
        /// overloaded methods only the first one found by reflection is kept.
        /// </summary>
        private Dictionary<string,MethodInfo> MethodHandlers = new Dictionary<string, MethodInfo>();

        public bool IsMethodMapped => MethodHandlers.Any();
        /// <summary>
        /// This is the object's own hash code, and it is embedded as Id in every generated object
        /// literal.
        /// </summary>
        public int Id => GetHashCode();

        private object SyncedObject { get; set; }
        private MimetraAPI Parent { get; set; }

        public JSResult(string result, bool isJson = false) {
            // With isJson the text is used raw, and a null or empty value becomes "null".
            // Otherwise the value is serialized, so abc is sent as "abc" with quotes.
            JSStringResult = (isJson) ? (string.IsNullOrEmpty(result) ? "null" : result) :JsonConvert.SerializeObject(result);
        }

        public JSResult(Exception error) {
            //If error passed was an aggregate or reflection invocation exception, return its inner exception as a JSResult
            if (error is AggregateException || error is TargetInvocationException) {
                error = error.InnerException;
            }
            IsError = true;
            JSStringResult = JsonConvert.SerializeObject(error.Message);
        }

        public JSResult(object obj) {
            // The subscription makes the wrapped object hold a reference to this JSResult until
            // Dispose removes the handler.
            if (obj is INotifyPropertyChanged sync) {
                IsSyncable = true;
                sync.PropertyChanged += SyncObjectToJS;
            }
            JSStringResult = GenerateJavascript(obj, true);
            SyncedObject = obj;
        }

        string GenerateJavascript(object obj, bool includeMethods) {
            string Json = JsonConvert.SerializeObject(obj);
            // Members are inserted only into an object literal; arrays, strings and null come back
            // as plain JSON. For example, {"a":1} with a method Foo(x) becomes {"Foo": function
            // (x) {...}, Id: followed by the hash, then "a":1}. The output is therefore JavaScript
            // rather than strict JSON.
            if (Json.StartsWith('{')) {
                var members = string.Join(", ", GenerateMembers(obj, includeMethods)) + ", ";
                Json = Json.Insert(1, members);
            }
            return Json;
        }

        IEnumerable<string> GenerateMembers(object syncObj, bool includeMethods) {
            if (syncObj != null) {

                // includeMethods is false for change pushes, so those carry only data plus Id and
                // reuse the handlers mapped at construction.
                if (includeMethods) {
                    var objType = syncObj.GetType();
                    var methodList = objType.GetMethods(BindingFlags.Instance | BindingFlags.Public)
                      .Where(m => IsFilteredMethod(m));

                    foreach (var method in methodList) {
                        MethodHandlers.TryAdd(method.Name, method);

                        var argsEnum = method.GetParameters().Select(p => p.Name);
                        var args = string.Join(", ", argsEnum);

                        yield return $"\"{method.Name}\": function ({args}) {{" +
                            $"return Mimetra.processRequest(this, '{method.Name}', [...arguments]);" +
                        "}";
                    }
                }
                // Emitted even when methods are skipped, so every generated literal, including
                // change pushes, carries this instance's Id.
                yield return $"Id: {Id}";
            }
        }

        /// <summary>
        /// Returns true for the methods to expose. Property accessors and other special-name
        /// methods are left out, as are the listed Object and IDisposable members.
        /// </summary>
        static bool IsFilteredMethod(MethodInfo method) 
            => !method.IsSpecialName && method.Name != "ToString" && method.Name != "GetHashCode"
                && method.Name != "GetType" && method.Name != "Equals" && method.Name != "Dispose";

        public override string ToString() {
            return JSStringResult;
        }

        void SyncObjectToJS(object sender, PropertyChangedEventArgs args) {
            // Does nothing until BindToAPI has set Parent, and the pushed literal has no function
            // stubs.
            Parent?.RunScript.Invoke($"Mimetra.triggerObjectSync({GenerateJavascript(sender, false)})");
        }

        public void BindToAPI(MimetraAPI api) {
            Parent = api;
        }

        public async Task<JSResult> HandleRequest(Queue<string> invocationList, NameValueCollection args, MimetraAPI caller = null) {
            // Dequeue, not TryDequeue, so an empty queue throws InvalidOperationException here
            // before the empty-name check is reached.
            var methodName = invocationList.Dequeue();

            if (string.IsNullOrEmpty(methodName))
                throw new JSException(ErrorType.UnspecifiedMappedMethod);

            if (MethodHandlers.TryGetValue(methodName, out var method)) {
                try {
                    var i = 0;
                    List<object> argList = new List<object>();

                    foreach (var param in method.GetParameters()) {
                        // Arguments are positional, read from the keys "0", "1" and so on in
                        // parameter order.
                        var arg = args.Get(i.ToString());
                        object argValue = null;
                        try {
                            // Simple values convert directly, so "5" for an int parameter gives 5.
                            // If conversion fails and the text starts with "{" or "[", it is
                            // deserialized as JSON into the parameter type. Otherwise the
                            // conversion exception is rethrown and becomes an error result below.
                            argValue = Convert.ChangeType(arg, param.ParameterType);
                        } catch (Exception ex) {
                            var trimParam = arg.TrimStart();
                            if (!trimParam.StartsWith('{') && !trimParam.StartsWith('[')) {
                                throw ex;
                            }
                            argValue = JsonConvert.DeserializeObject(arg, param.ParameterType);
                        }
                        argList.Add(argValue);
                        i++;
                    }

                    // Runs on the object this result was built from. The string and exception
                    // constructors leave MethodHandlers empty, so their instances never reach this
                    // point.
                    var response = method.Invoke(SyncedObject, argList.ToArray());

                    //If void function, return null (no data to send back)

                    if (method.ReturnType == typeof(void))
                        return null;

                    //Prepare a JSResult based on response from callback
                    if (response is Task task) {
                        // Awaited so that async methods finish, and their failures are caught,
                        // before the reply is built. A public Result property, as on Task<T>,
                        // supplies the value to wrap.
                        await task;

                        //If this was a task with a result, unpack it into a JSResult
                        var resultProperty = task.GetType().GetProperty("Result", BindingFlags.Instance | BindingFlags.Public);
                        if (resultProperty != null) {
                            var taskRes = resultProperty.GetValue(task);
                            return new JSResult(taskRes);
                        }
                    }

                    return new JSResult(response);

                } catch (Exception ex) {
                    // Any failure during conversion or invocation becomes an error result rather
                    // than an exception; an unmapped name instead throws JSException after the
                    // try.
                    return new JSResult(ex);
                }
            }
            throw new JSException(ErrorType.NotImplemented);
        }
        public void Dispose() {
            // The change handler is detached first so that no push runs against the object after
            // it is disposed.
            if (SyncedObject != null) {
                if (SyncedObject is INotifyPropertyChanged sync) {
                    sync.PropertyChanged -= SyncObjectToJS;
                }
                if (SyncedObject is IDisposable disposable) {
                    disposable.Dispose();
                }
            }
            Parent = null;
        }
    }
}
