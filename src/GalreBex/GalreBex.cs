/*
 * Builds a JSON snapshot of device, user, tile, server and app metadata, and routes analytics
 * events to the engines enabled at startup. AnalyticsService fills its engine table once in its
 * static constructor. Each Track call first checks AllowTrack, may derive a navigation category
 * from the object's type, then forwards to one engine or to all of them. PurchaseEventInfo looks
 * up store product data on a background task and reports purchase start and completion with a
 * parsed price. InHouseAnalyticsService queues events, reloads and deletes a saved XML queue when
 * an Opened event arrives, and posts batches as JSON at a size threshold or on Closed or AppReset.
 */
using Microsoft.Maui.Controls;
using Newtonsoft.Json;
using Plugin.InAppBilling;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Xml.Serialization;

namespace GalreBex
{
    /// <summary>
    /// One StringBuilder, StringWriter and JsonTextWriter are shared by every call, so all writing
    /// and the reset of the buffer happen under WriterLock.
    /// </summary>
    public static class MimetraMetadata
    {
        private readonly static object WriterLock;
        private readonly static StringBuilder Builder;
        private readonly static StringWriter StrWriter;
        private readonly static JsonWriter Writer;
        
        /// <summary>
        /// The three objects are chained: the JSON writer writes into StrWriter, which appends to
        /// Builder, so Builder holds the text the writer has produced.
        /// </summary>
        static MimetraMetadata()
        {
            WriterLock = new object();
            Builder = new StringBuilder();
            StrWriter = new StringWriter(Builder);
            Writer = new JsonTextWriter(StrWriter);
        }

        /// <summary>
        /// Produces one object with five subobjects in fixed order: deviceData, userData, tileData,
        /// serverData and appData. Only tileData depends on the argument. Every other value is read
        /// from static device, account and settings state at the moment of the call.
        /// </summary>
        public static string ToJson(Tile tile)
        {
            lock (WriterLock)
            {
                try
                {
                    Writer.WriteStartObject(); // Open object
                    {
                        Writer.WritePropertyName("deviceData"); // Device metadata
                        Writer.WriteStartObject(); // Open deviceData subobject
                        {
                            Writer.WritePropertyName("deviceType");
                            Writer.WriteValue(Device.MetaData.FormFactor);

                            Writer.WritePropertyName("deviceModel");
                            Writer.WriteValue(Device.MetaData.Model);

                            Writer.WritePropertyName("osVersion");
                            Writer.WriteValue(Device.MetaData.OSVersion);

                            Writer.WritePropertyName("deviceUUID");
                            Writer.WriteValue(Device.MetaData.UUID);

                            Writer.WritePropertyName("platform");
                            Writer.WriteValue(Device.MetaData.Platform);

                            Writer.WritePropertyName("appVersion");
                            Writer.WriteValue(Device.MetaData.AppVersion);

                            Writer.WritePropertyName("appID");
                            Writer.WriteValue(Device.MetaData.AppID);

                            Writer.WritePropertyName("appsFlyerUID");
                            Writer.WriteValue(Device.MetaData.AppsFlyerUID);

                            Writer.WritePropertyName("oneSignalUID");
                            Writer.WriteValue(Device.MetaData.OneSignalUID);

                            Writer.WritePropertyName("lastUpdated");
                            Writer.WriteValue(Device.MetaData.DateTimeUpdated);
                        }
                        Writer.WriteEndObject(); // Close deviceData subobject
                        Writer.WritePropertyName("userData"); // User metadata
                        Writer.WriteStartObject(); // Open userData subobject
                        {
                            Writer.WritePropertyName("username");
                            Writer.WriteValue(Authentication.Subscriber.Username);

                            Writer.WritePropertyName("userId");
                            Writer.WriteValue(Authentication.Subscriber.Uuid);

                            Writer.WritePropertyName("authToken");
                            Writer.WriteValue(Authentication.Subscriber.AuthToken);

                            Writer.WritePropertyName("serviceAuthToken");
                            Writer.WriteValue(Authentication.Subscriber.ServiceAuthToken);

                            Writer.WritePropertyName("serviceAuthTokenExpiryDate");
                            Writer.WriteValue(Authentication.Subscriber.ServiceAuthTokenExpiryDate);
                        }
                        Writer.WriteEndObject(); // Close userData subobject
                        Writer.WritePropertyName("tileData"); // Tile metadata
                        Writer.WriteStartObject(); // Open tileData subobject
                        {
                            // A null tile still writes the tileData key, with an empty object as
                            // its value. A tile without LinkedContent or BlobResource writes null
                            // for contentUUID and resourceUUID through the null-conditional chain.
                            if (tile != null)
                            {
                                // Publication info
                                Writer.WritePropertyName("title");
                                Writer.WriteValue(tile.title);

                                Writer.WritePropertyName("name");
                                Writer.WriteValue(tile.name);

                                Writer.WritePropertyName("abstractText");
                                Writer.WriteValue(tile.abstractText);

                                Writer.WritePropertyName("tileUUID");
                                Writer.WriteValue(tile.uuid);

                                Writer.WritePropertyName("contentUUID");
                                Writer.WriteValue(tile.LinkedContent?.uuid);

                                Writer.WritePropertyName("resourceUUID");
                                Writer.WriteValue(tile.LinkedContent?.BlobResource?.resourceUUID);
                            }
                        }
                        Writer.WriteEndObject(); // Close tileData subobject
                        Writer.WritePropertyName("serverData");
                        Writer.WriteStartObject(); // Open serverData subobject
                        {
                            Writer.WritePropertyName("entitlementUrl");
                            Writer.WriteValue(AppSettings.ENTITLEMENT_BASE_URL);

                            Writer.WritePropertyName("contentUrl");
                            Writer.WriteValue(AppSettings.CONTENT_API_BASE_URL);
                        }
                        Writer.WriteEndObject(); // Close serverData subobject
                        Writer.WritePropertyName("appData");
                        Writer.WriteStartObject(); // Open appData subobject
                        {
                            Writer.WritePropertyName("displayName");
                            Writer.WriteValue(AppSettings.AppName);

                            Writer.WritePropertyName("bundleId");
                            Writer.WriteValue(AppSettings.AppID);

                            Writer.WritePropertyName("uriScheme");
                            Writer.WriteValue("mimetra-demo-app");

                            Writer.WritePropertyName("version");
                            Writer.WriteValue(AppSettings.AppVersion);

                            Writer.WritePropertyName("mimetraVersion");
                            Writer.WriteValue(AppSettings.MimetraVersion);
                        }
                        Writer.WriteEndObject(); // Close appData subobject
                    }
                    Writer.WriteEndObject(); // Close JSON object
                    // The string is taken before the finally block runs, so clearing the builder
                    // afterwards does not affect the returned value.
                    return Builder.ToString();
                }
                finally
                {
                    // Flush and Clear run on both success and exception, so the next caller starts
                    // from an empty builder instead of appending to this call's output.
                    Writer.Flush();
                    Builder.Clear();
                }
            }
        }
    }


    public static class AnalyticsService
    {
        /// <summary>
        /// Holds at most one engine per provider. It is filled only in the static constructor and
        /// only read afterwards, so the set of engines is fixed for the life of the process.
        /// </summary>
        private readonly static Dictionary<AnalyticsProvider, IAnalyticsEngine> Engines;

        /// <summary>
        /// No engine is registered unless AppSettings.AllowTracking is set, which makes every Track
        /// call a no-op. The in-house engine is the shared singleton from GetService. Firebase is
        /// registered only if DependencyService resolves a non-null implementation, and a failure
        /// while resolving it is logged instead of aborting the type initializer.
        /// </summary>
        static AnalyticsService()
        {
            Engines = new();

            if (AppSettings.AllowTracking)
            {
                if (AppSettings.EnableInHouse && !Engines.ContainsKey(AnalyticsProvider.Mimetra))
                    Engines.Add(AnalyticsProvider.Mimetra, InHouseAnalyticsService.GetService());

                if (AppSettings.EnableFirebase && !Engines.ContainsKey(AnalyticsProvider.Firebase))
                {
                    try
                    {
                        var obj = DependencyService.Get<IFirebaseAnalyticsService>();
                        if (obj != null)
                            Engines.Add(AnalyticsProvider.Firebase, obj);
                    }
                    catch (Exception ex) { Logger.Error(ex, "AnalyticsService->Constructor() - Error while initializing Firebase analytics"); }
                }
            }
        }

        /// <summary>
        /// Sends to a single provider. The gate uses the Custom category, which follows
        /// UserSettings.AllowTracking. A provider missing from Engines throws, and only
        /// InvalidEventParametersException from the engine is caught, so any other exception
        /// reaches the caller.
        /// </summary>
        public static async Task TrackCustomEvent(AnalyticsProvider service, string eventName, Dictionary<string, object> parameters = null)
        {
            if (EventCategory.Custom.AllowTrack())
            {
                if (Engines.TryGetValue(service, out IAnalyticsEngine engine))
                {
                    try { await engine.TrackCustomEvent(eventName, parameters); }
                    catch (InvalidEventParametersException ex) { Logger.Error(ex, $"AnalyticsService->TrackEvent(service = {service}, eventName = {eventName}, parameters = {(parameters == null ? "null" : "Dictionary<string, string>")})"); }
                }
                else throw new Exception($"AnalyticsService -> TrackCustomEvent(): Cannot log event to {service} analytics service as it is not currently enabled.");
            }
        }

        /// <summary>
        /// Engines are awaited one after another in dictionary order. Because only
        /// InvalidEventParametersException is caught, any other exception from one engine stops the
        /// loop and skips the remaining engines.
        /// </summary>
        public static async Task TrackCustomEvent(string eventName, Dictionary<string, object> parameters = null)
        {
            if (EventCategory.Custom.AllowTrack())
            {
                foreach (var engine in Engines.Select(kvp => kvp.Value))
                {
                    try { await engine.TrackCustomEvent(eventName, parameters); }
                    catch (InvalidEventParametersException ex) { Logger.Error(ex, $"AnalyticsService->TrackEvent(eventName = {eventName}, parameters = {(parameters == null ? "null" : "Dictionary<string, string>")})"); }
                }
            }
        }

        /// <summary>
        /// Unlike the custom-event overload, a provider that is not registered is ignored silently.
        /// Every engine exception is caught and logged here, so nothing is rethrown to the caller.
        /// </summary>
        public static async Task TrackEvent(AnalyticsProvider service, EventCategory type, object obj = null)
        {
            if (type.AllowTrack())
            {
                // AllowTrack has already been checked against UnknownNavigation, which follows the
                // user setting. For example, passing a SearchListPage with UnknownNavigation
                // records SearchNavigation, while an object of an unmatched type stays
                // UnknownNavigation.
                if (type == EventCategory.UnknownNavigation) // This means no event category was specified when called.
                    type = FindEventCategory(obj);

                if (Engines.TryGetValue(service, out IAnalyticsEngine engine))
                {
                    try { await engine.TrackEvent(type, obj); }
                    catch (InvalidEventParametersException ex) { Logger.Error(ex, $"AnalyticsService->TrackEvent(service = {service}, type = {type}, objType = {obj.GetType()})"); }
                    catch (Exception ex) { Logger.Error(ex, $"AnalyticsService -> TrackEvent({service}, {type}, obj): An unhandled error has occurred in {engine.GetType().Name}."); }
                }
            }
        }


        /// <summary>
        /// Every exception is caught per engine, so one failing engine still lets the remaining
        /// engines receive the event.
        /// </summary>
        public static async Task TrackEvent(EventCategory type, object obj = null)
        {
            if (type.AllowTrack())
            {
                if (type == EventCategory.UnknownNavigation) // This means no event category was specified when called.
                    type = FindEventCategory(obj);

                foreach (var engine in Engines.Select(kvp => kvp.Value))
                {
                    try { await engine.TrackEvent(type, obj); }
                    catch (InvalidEventParametersException ex) { Logger.Error(ex, $"AnalyticsService->TrackEvent(type = {type}, objType = {obj.GetType()})"); }
                    catch (Exception ex) { Logger.Error(ex, $"AnalyticsService -> TrackEvent({type}, obj): An unhandled error has occurred in {engine.GetType().Name}."); }
                }
            }
        }

        /// <summary>
        /// The checks run in order and the first matching type wins. A null object matches none of
        /// them and yields UnknownNavigation.
        /// </summary>
        static EventCategory FindEventCategory(object obj)
        {
            if (obj is FavoriteListPage)
                return EventCategory.FavouritesNavigation;

            if (obj is NewestListPage)
                return EventCategory.NewestNavigation;

            if (obj is RecentListPage)
                return EventCategory.RecentNavigation;

            if (obj is SearchListPage)
                return EventCategory.SearchNavigation;

            if (obj is NotesListPage)
                return EventCategory.NotesPageNavigation;

            if (obj is DownloadListPage)
                return EventCategory.DownloadPageNavigation;

            if (obj is WebLoginPage)
                return EventCategory.LoginNavigation;

            if (obj is Tile)
                return EventCategory.TileNavigation;

            return EventCategory.UnknownNavigation;
        }
    }

    static class EventCategoryExtensions
    {
        /// <summary>
        /// Registered, Login and Logout are always allowed. Every other category follows the user's
        /// setting. This gate only applies once an engine exists, because AppSettings.AllowTracking
        /// decides that separately.
        /// </summary>
        public static bool AllowTrack(this EventCategory category)
        {
            switch (category)
            {
                case EventCategory.Registered:
                case EventCategory.Login:
                case EventCategory.Logout:
                    return true;
                default:
                    return UserSettings.AllowTracking;
            }
        }
    }

    /// <summary>
    /// Payload passed as the object of StartedPurchase and CompletedPurchase events. It can only be
    /// created through SendInitiated and SendCompleted, and Sku, CurrencyCode and ProductName read
    /// straight through to the store product.
    /// </summary>
    public class PurchaseEventInfo
    {
        private InAppBillingProduct Product;

        /// <summary>
        /// Started events are built with an empty transaction ID, so this is false for them and
        /// true only for completed purchases that carry an ID.
        /// </summary>
        public bool PurchaseComplete => !string.IsNullOrEmpty(TransactionID);

        public string Type { get; private set; }

        public string TransactionID { get; private set; }

        public string Sku => Product.ProductId;

        public string CurrencyCode => Product.CurrencyCode;

        public string ProductName => Product.Name;

        public double Price { get; private set; }

        /// <summary>
        /// Reports nothing if the account already holds the sku. The lookup and the tracking run on
        /// a discarded Task.Run, so the caller never waits for the store. An exception from the
        /// lookup ends that task without reaching the caller.
        /// </summary>
        public static void SendInitiated(string sku)
        {
            if (!Authentication.CurrentAccount.Entitlements.IsEntitled(sku))
            {
                _ = Task.Run(async () =>
                {
                    var productInfo = await GetProductInfo(sku);
                    var productInfoEvent = new PurchaseEventInfo(productInfo, "", "");
                    _ = AnalyticsService.TrackEvent(EventCategory.StartedPurchase, productInfoEvent);
                });
            }
        }

        /// <summary>
        /// Reports only when the account has an entitlement for the sku. The kind is chosen in
        /// order: a non-empty expiryDate gives subscription, otherwise consumableUnits above zero
        /// gives consumable, otherwise product. For example, an empty expiryDate with 3 units gives
        /// "consumable".
        /// </summary>
        public static void SendCompleted(string sku)
        {
            var premium = Authentication.CurrentAccount.Entitlements.GetEntitlementFromSku(sku);
            if (premium != null)
            {
                _ = Task.Run(async () =>
                {
                    var type = "product";
                    if (!string.IsNullOrEmpty(premium.expiryDate))
                        type = "subscription";
                    else if (premium.consumableUnits > 0)
                        type = "consumable";

                    var id = premium.transactionID;
                    var productInfo = await GetProductInfo(sku);
                    var productInfoEvent = new PurchaseEventInfo(productInfo, id, type);
                    _ = AnalyticsService.TrackEvent(EventCategory.CompletedPurchase, productInfoEvent);
                });
            }
        }

        /// <summary>
        /// Asks the store for just this sku. An ArgumentException is thrown when the returned table
        /// has no entry for it.
        /// </summary>
        private static async Task<InAppBillingProduct> GetProductInfo(string sku)
        {
            var productList = new string[] { sku };
            var productInfoTable = await AppStoreService.GetProductInfoAsync(productList);
            if (productInfoTable.TryGetValue(sku, out var productInfo))
                return productInfo;

            throw new ArgumentException($"PurchaseEventInfo -> GetProductInfo({sku}): No product information available for sku...");
        }

        /// <summary>
        /// Price is parsed once, here, from the store's localized price string, and it is not
        /// updated afterwards.
        /// </summary>
        private PurchaseEventInfo(InAppBillingProduct productInfo, string transactionID, string type)
        {
            Product = productInfo;
            Type = type;
            TransactionID = transactionID;
            Price = ParsePrice(Product.LocalizedPrice);
        }

        /// <summary>
        /// Strips the text down to a plain number before parsing. For EUR, "1.234,56 €" keeps
        /// digits and the comma to give "1234,56", then the comma becomes a point: 1234.56. For
        /// other currencies, "$1,234.56" keeps digits and the point to give 1234.56. Text that
        /// still fails to parse yields 0, because TryParse sets the out value to 0.
        /// </summary>
        private double ParsePrice(string localPrice)
        {
            var priceStr = "";
            if (CurrencyCode == "EUR")
            {
                // Remove any non-numeric characters (except for ','), then use '.' as decimal separator
                priceStr = Regex.Replace(localPrice, @"[^\d^\,]", "");
                priceStr = Regex.Replace(priceStr, @"[,]", ".");
            }
            else
            {
                // Remove any non-numeric characters (except for '.')
                priceStr = Regex.Replace(localPrice, @"[^\d^\.]", @"");
            }

            double.TryParse(priceStr, out double price);
            return price;
        }
    }

    [XmlRoot("event")]
    public class InHouseAnalyticsEvent
    {
        [XmlIgnore]
        public Tile tile { get; set; }
        /// <summary>
        /// Only members marked with XmlElement survive the save file. tile is XmlIgnore, so a
        /// reloaded event keeps its tileUuid, searchTerm and notificationID but not its tile.
        /// </summary>
        [XmlElement("tileID")]
        public readonly long? tileID;
        /// <summary>
        /// The getter prefers the live tile's uuid and falls back to the stored value. The setter
        /// writes only the backing field, which is how XmlSerializer restores the value on reload.
        /// An event built with a null tile reports an empty string.
        /// </summary>
        [XmlElement("tileUuid")]
        public string tileUuid { get => tile?.uuid ?? _tileUuid; set => _tileUuid = value; }
        string _tileUuid = "";

        /// <summary>
        /// XmlSerializer writes the enum member name. SendEvents also sends it as the name, through
        /// ToString.
        /// </summary>
        [XmlElement("eventType")]
        public EventCategory eventType;
        /// <summary>
        /// Set when the event is constructed, not when it is sent. Saved and restored events
        /// therefore keep their original time.
        /// </summary>
        [XmlElement("eventTimestamp")]
        public string eventTimestamp;

        [XmlElement("notificationID")]
        public string notificationID { get; set; } = "";
        [XmlElement("searchTerm")]
        public string searchTerm { get; set; } = "";
        [XmlElement("eventName")]
        public string eventName;
        [XmlElement("customData")]
        public string customData;

        /// <summary>
        /// Leaves eventType at its default and the timestamp null until XmlSerializer fills them
        /// from the file.
        /// </summary>
        public InHouseAnalyticsEvent() { } // For XmlSerializer (cannot be private)

        /// <summary>
        /// Every specialised constructor chains to the eventType-only constructor, so each new
        /// event gets a timestamp.
        /// </summary>
        public InHouseAnalyticsEvent(EventCategory eventType, string searchTerm) : this(eventType)
        {
            this.searchTerm = searchTerm;
        }

        /// <summary>
        /// The notification must not be null, because its ID is read directly. A missing ID is
        /// logged and recorded as "Unknown ID" instead of an empty value.
        /// </summary>
        public InHouseAnalyticsEvent(EventCategory eventType, OneSignalSDK.DotNet.Core.Notification notification) : this(eventType)
        {
            if (string.IsNullOrEmpty(notification.notificationId))
            {
                Logger.Error("Notification opened with unknown ID.");
                this.notificationID = "Unknown ID";
            }
            else this.notificationID = notification.notificationId;
        }

        public InHouseAnalyticsEvent(EventCategory eventType, Tile tile) : this(eventType)
        {
            this.tile = tile;
        }

        /// <summary>
        /// Parameters are flattened into a JSON string so they fit the XML and JSON field as plain
        /// text. Null parameters leave customData null.
        /// </summary>
        public InHouseAnalyticsEvent(EventCategory eventType, string eventName, Dictionary<string, object> parameters) : this(eventType)
        {
            this.eventName = eventName;
            if (parameters != null)
                this.customData = JsonConvert.SerializeObject(parameters);
        }

        public InHouseAnalyticsEvent(EventCategory eventType)
        {
            eventTimestamp = DateUtil.ServerNowString;
            this.eventType = eventType;
        }
    }

    /// <summary>
    /// A process-wide singleton that buffers events in memory and posts them in batches. Its queue
    /// is created only in LoadEvents, which runs when an Opened event is tracked, so an Opened
    /// event must come first.
    /// </summary>
    public class InHouseAnalyticsService : IAnalyticsEngine
    {
        static InHouseAnalyticsService thisRef;
        ConcurrentQueue<InHouseAnalyticsEvent> eventQueue;
        /// <summary>
        /// Serializes the draining of the queue in TrySendEvents, so two concurrent sends do not
        /// split one batch between them.
        /// </summary>
        object SendLock = new();

        public static InHouseAnalyticsService GetService()
        {
            if (thisRef == null)
                thisRef = new InHouseAnalyticsService();
            return thisRef;
        }

        /// <summary>
        /// The path is read once, when the singleton is constructed.
        /// </summary>
        readonly string analyticsFilePath = AppSettings.analyticsQueueFilePath;

        private InHouseAnalyticsService() { }

        /// <summary>
        /// Only enqueues the event. No send is attempted here, so custom events go out with the
        /// next send that another tracked event triggers.
        /// </summary>
        public Task TrackCustomEvent(string eventName, Dictionary<string, object> parameters)
        {
            var newEvent = new InHouseAnalyticsEvent(EventCategory.Custom, eventName, parameters);
            eventQueue.Enqueue(newEvent);
            return Task.CompletedTask;
        }

        /// <summary>
        /// Starts a fresh queue, replacing any queue that existed before. The file is deleted after
        /// reading so the same events are not loaded twice. The restored events then get a
        /// threshold-checked send attempt. Restored events have no tile object, so their tileUuid
        /// comes from the saved value.
        /// </summary>
        private async Task LoadEvents()
        {
            eventQueue = new ConcurrentQueue<InHouseAnalyticsEvent>();
            if (File.Exists(analyticsFilePath))
            {
                using (var sr = new StreamReader(analyticsFilePath))
                {
                    var evts = XMLUtil.DeserializeObject<List<InHouseAnalyticsEvent>>(sr.ReadToEnd());
                    foreach (var evt in evts)
                        eventQueue.Enqueue(evt);
                }

                File.Delete(analyticsFilePath);

                await TrySendEvents();
            }
        }

        /// <summary>
        /// Chooses a constructor by category and casts the object to the type that category
        /// carries. Categories in the final group, and any not listed, return without queueing
        /// anything, so this engine never records purchase, registration or unknown-navigation
        /// events.
        /// </summary>
        public async Task TrackEvent(EventCategory type, object obj)
        {
            try
            {
                InHouseAnalyticsEvent newEvent;
                switch (type)
                {
                    // A non-Tile object casts to null here, which gives an event with an empty
                    // tileUuid.
                    case EventCategory.TileNavigation:
                    case EventCategory.Favourited:
                    case EventCategory.Unfavourited:
                        newEvent = new InHouseAnalyticsEvent(type, obj as Tile);
                        break;

                    case EventCategory.NewestNavigation:
                    case EventCategory.FavouritesNavigation:
                    case EventCategory.RecentNavigation:
                    case EventCategory.SearchNavigation:
                    case EventCategory.LoginNavigation:
                    case EventCategory.Login:
                    case EventCategory.Logout:
                    case EventCategory.Refresh:
                    case EventCategory.Opened:
                    case EventCategory.Closed:
                    case EventCategory.AppReset:
                        newEvent = new InHouseAnalyticsEvent(type);
                        break;

                    case EventCategory.Searched:
                        newEvent = new InHouseAnalyticsEvent(type, obj as string);
                        break;

                    case EventCategory.OpenedPushNotification:
                        newEvent = new InHouseAnalyticsEvent(type, obj as OneSignalSDK.DotNet.Core.Notification);
                        break;

                    case EventCategory.UnknownNavigation:
                    case EventCategory.DownloadPageNavigation:
                    case EventCategory.NotesPageNavigation:
                    case EventCategory.CustomNavigation:
                    case EventCategory.StartedPurchase:
                    case EventCategory.CompletedPurchase:
                    case EventCategory.Registered:
                    default:
                        return;
                }

                // Loading happens before the enqueue, so restored events come ahead of the Opened
                // event and their own send attempt runs first.
                if (newEvent.eventType == EventCategory.Opened)
                    await LoadEvents();

                eventQueue.Enqueue(newEvent);

                // Closed and AppReset force a send regardless of the threshold, and a failed
                // forced send saves the batch to the file. Every other category sends only once
                // the threshold is reached.
                await TrySendEvents(newEvent.eventType == EventCategory.Closed || newEvent.eventType == EventCategory.AppReset);
            }
            catch (InvalidCastException)
            {
                throw new InvalidEventParametersException($"Event Type: {type} does not take a parameter of {obj.GetType()}");
            }
            catch (Exception ex)
            {
                // Other failures are logged and swallowed. AnalyticsService therefore sees at most
                // InvalidEventParametersException from this engine.
                Logger.Error(ex, $"InHouseAnalyticsService -> TrackEvent({type}, obj): An unhandled error has occurred.");
            }
        }

        /// <summary>
        /// Puts the given batch first and appends whatever is still queued. For example, 3 failed
        /// events plus 1 queued during the send are written as 4 events in that order. The file is
        /// overwritten, not appended to. A write error is only logged.
        /// </summary>
        private void SaveEvents(List<InHouseAnalyticsEvent> eventsToSend = null)
        {
            try
            {
                var allEvents = eventsToSend ?? new List<InHouseAnalyticsEvent>();
                while (!eventQueue.IsEmpty)
                {
                    eventQueue.TryDequeue(out var evt);
                    allEvents.Add(evt);
                }

                var output = XMLUtil.SerializeObject(allEvents);
                File.WriteAllText(analyticsFilePath, output);

                Logger.Information($"Current analytics cache saved to: {analyticsFilePath}");
            }
            catch (Exception ex) { Logger.Error(ex, $"AnalyticsServiceImplementation->SaveEvents() - Error while saving event cache to file indicated below: {ex.Message}\n"); }
        }

        /// <summary>
        /// The count is read before draining. With a threshold of 10, nine queued events wait, and
        /// the tenth causes all of them to be drained into one batch. On failure, a forced send
        /// saves the batch to the file. Otherwise the batch is requeued behind any events added
        /// during the send.
        /// </summary>
        private async Task TrySendEvents(bool ignoreDispatchThreshold = false)
        {
            if (ignoreDispatchThreshold || eventQueue.Count >= AppSettings.AnalyticsDispatchThreshold)
            {
                var eventsToSend = new List<InHouseAnalyticsEvent>();
                lock (SendLock)
                {
                    while (!eventQueue.IsEmpty)
                    {
                        eventQueue.TryDequeue(out var evt);
                        eventsToSend.Add(evt);
                    }
                }

                try { await SendEvents(eventsToSend); }
                catch (Exception)
                {
                    if (ignoreDispatchThreshold)
                        SaveEvents(eventsToSend);
                    else
                    {
                        // Restore events to the queue.
                        foreach (var evt in eventsToSend)
                            eventQueue.Enqueue(evt);
                    }
                }
            }
        }

        /// <summary>
        /// An empty list sends nothing. Otherwise it writes {"appEvents":{"events":[...]}} with one
        /// object per event in list order, and posts it to the SaveAppEvents endpoint with the
        /// device UUID and app ID in the query string.
        /// </summary>
        private async Task SendEvents(List<InHouseAnalyticsEvent> eventsToSend)
        {
            if (eventsToSend.Count > 0)
            {
                var sb = new StringBuilder();
                using (var tw = new JsonTextWriter(new StringWriter(sb)))
                {
                    tw.WriteStartObject();

                    tw.WritePropertyName("appEvents");
                    tw.WriteStartObject();

                    tw.WritePropertyName("events");
                    tw.WriteStartArray();

                    foreach (var evt in eventsToSend)
                    {
                        tw.WriteStartObject();

                        tw.WritePropertyName("eventType");
                        tw.WriteValue(evt.eventType.ToString());

                        tw.WritePropertyName("eventTimestamp");
                        tw.WriteValue(evt.eventTimestamp);

                        tw.WritePropertyName("tileUuid");
                        tw.WriteValue(evt.tileUuid);

                        tw.WritePropertyName("searchTerm");
                        tw.WriteValue(evt.searchTerm);

                        tw.WritePropertyName("notificationID");
                        tw.WriteValue(evt.notificationID);

                        tw.WritePropertyName("eventName");
                        tw.WriteValue(evt.eventName);

                        tw.WritePropertyName("customData");
                        tw.WriteValue(evt.customData);

                        tw.WriteEndObject();
                    }
                    tw.WriteEndArray();

                    tw.WriteEndObject();

                    tw.WriteEndObject();
                }

                var jsonString = sb.ToString();

                try
                {
                    var req = new HttpRequest();
                    req.UriString = $"{AppSettings.ENTITLEMENT_BASE_URL}/ws/SaveAppEvents?deviceUUID={Device.MetaData.UUID}&appId={Device.MetaData.AppID}";
                    req.PostData = jsonString;
                    req.ContentType = "application/json";
                    req.SendingSensitiveData = false;
                    await req.SendAsync();
                }
                catch (Exception ex)
                {
                    // The payload is logged at debug level and the exception is rethrown, so
                    // TrySendEvents can save or requeue the batch.
                    Logger.Debug(ex, $"ERROR in InHouseAnalyticsService->SendEvents({jsonString})");
                    throw;
                }
            }
        }
    }
}
