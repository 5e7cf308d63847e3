/* The page side of the app bridge (injected by MimetraAPI.InitializeMimetraAPI). Requests go out through
   jsBridge.invokeRequest(requestID, instruction); the app answers with Mimetra.resolveRequest(requestID, result, isError).
   No line comments: the script may run as a javascript: URL, which loses its line breaks. */
(function () {
    if (window.Mimetra) {
        return;
    }
    var pending = {};
    var objects = {};
    var nextRequestID = 0;

    function encode(value) {
        return encodeURIComponent(value !== null && typeof value === 'object' ? JSON.stringify(value) : String(value));
    }

    function invokeRequest(instruction) {
        return new Promise(function (resolve, reject) {
            var requestID = 'r' + (++nextRequestID);
            pending[requestID] = { resolve: resolve, reject: reject };
            jsBridge.invokeRequest(requestID, instruction);
        });
    }

    function request(method, args) {
        var query = Object.keys(args || {}).filter(function (key) {
            return args[key] !== undefined;
        }).map(function (key) {
            return key + '=' + encode(args[key]);
        }).join('&');
        return invokeRequest(query ? method + '?' + query : method);
    }

    window.Mimetra = {
        invokeRequest: invokeRequest,
        request: request,
        resolveRequest: function (requestID, result, isError) {
            var entry = pending[requestID];
            if (!entry) {
                return;
            }
            delete pending[requestID];
            if (result !== null && typeof result === 'object' && result.Id !== undefined) {
                objects[result.Id] = result;
            }
            if (isError) {
                entry.reject(result);
            } else {
                entry.resolve(result);
            }
        },
        processRequest: function (obj, methodName, args) {
            return request(obj.Id + '.' + methodName, Object.assign({}, args));
        },
        notify: function (uuid, err) {
            return request('instructionComplete', err ? { uuid: uuid, error: String(err) } : { uuid: uuid });
        },
        triggerObjectSync: function (obj) {
            if (objects[obj.Id]) {
                Object.assign(objects[obj.Id], obj);
            }
        },
        navigation: {
            navTo: function (tileID) {
                return request('navigation.navTo', { tileID: tileID });
            }
        },
        interface: {
            navBar: {
                Toggle: function () {
                    return request('interface.navBar.toggle');
                },
                Show: function () {
                    return request('interface.navBar.show');
                },
                Hide: function () {
                    return request('interface.navBar.hide');
                }
            }
        }
    };

    window.invokeAppInstruction = function (event, url) {
        if (event) {
            event.preventDefault();
        }
        return invokeRequest(url);
    };
})();
