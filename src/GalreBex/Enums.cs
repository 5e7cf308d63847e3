/*
 * Shared enums and string constants for the app's events, errors, downloads, tiles, colours and
 * requests. Several carry numbers that leave the app, such as error codes and colour IDs, so a
 * member's number must not change once it is in use.
 */
namespace GalreBex
{
    /// <summary>
    /// Members are numbered from 0 in the order written, so UnknownNavigation is 0 and Custom is
    /// 23.
    /// </summary>
    public enum EventCategory
    {
        UnknownNavigation, TileNavigation, CustomNavigation, NewestNavigation, FavouritesNavigation, RecentNavigation,
        SearchNavigation, NotesPageNavigation, DownloadPageNavigation, LoginNavigation,
        Favourited, Unfavourited, Login, Logout, Registered, Refresh, Opened, Closed, AppReset, Searched,
        OpenedPushNotification, StartedPurchase, CompletedPurchase, Custom
    }

    /// <summary>
    /// Error codes sent to web content as "E" + the value in four digits; the description is the message.
    /// </summary>
    public enum ErrorType
    {
        [Description("An unknown error occurred.")] Unknown = 0,
        [Description("This feature is not implemented.")] NotImplemented = 1,
        [Description("The method is not mapped on this object.")] UnspecifiedMappedMethod = 2,
        [Description("Required arguments are missing.")] MissingArgs = 3,
        [Description("The value is not a valid integer.")] InvalidIntegerFormat = 4,
        [Description("The value is not a valid date and time.")] InvalidDateTime = 5,
        [Description("The value is not a valid interval.")] InvalidIntervalValue = 6,
        [Description("The time zone is not valid.")] InvalidTimeZone = 7,
        [Description("The coordinates are not valid.")] InvalidCoordinates = 8,
        [Description("The screen orientation is not valid.")] InvalidScreenOrientation = 9,
        [Description("The camera is not available.")] CameraUnavailable = 10,
        [Description("The barcode format is not valid.")] InvalidBarcodeFormat = 11,
        [Description("No barcode was found.")] NoBarcodeFound = 12,
        [Description("The product identifier is not valid.")] InvalidSku = 13,
        [Description("The store or the server is unavailable.")] StoreUnavailable = 14,
        /// <summary>
        /// Sent as E0015, with this description as its message.
        /// </summary>
        [Description("The user cancelled the action.")] UserCancelled = 15,
        [Description("The purchase failed.")] PurchaseFailed = 16,
        [Description("A review can not be requested any more.")] ReviewRevoked = 17,
        [Description("There is no internet connection.")] NoInternetConnection = 18,
        [Description("The calendar could not be created.")] CalendarCreationError = 19,
        [Description("The payment is not allowed.")] PaymentNotAllowed = 20,
        [Description("The product is not valid.")] InvalidProduct = 21,
        [Description("Restoring the purchases failed.")] RestoreFailed = 22,
        [Description("There is no default calendar.")] NoDefaultCalendar = 23,
        [Description("No event was found.")] NoEventFound = 24,
    }

    /// <summary>
    /// Initialized is 0 and the rest follow in order, so Completed is 6 and Removed is 10.
    /// </summary>
    public enum FileDownloadStatus { Initialized = 0, Available, Queued, Downloading, Paused, Unzipping, Completed, Failed, Forbidden, Cancelled, Removed }

    public enum TileAccessType
    {
        /// <summary>
        /// Seven rules numbered 0 to 6 in the order written: VISIBLE_TO_ALL is 0 and
        /// HIDDEN_WHEN_ENTITLED is 6.
        /// </summary>
        VISIBLE_TO_ALL, VISIBLE_LOCKED_UNTIL_SIGNIN, VISIBLE_LOCKED_UNTIL_ENTITLED, HIDDEN_UNTIL_SIGNIN,
        HIDDEN_UNTIL_ENTITLED, HIDDEN_WHEN_SIGNIN, HIDDEN_WHEN_ENTITLED
    }

    /// <summary>
    /// Purchase and PurchaseAndroid are aliases equal to AppleInAppPurchase (2) and
    /// GoogleInAppPurchase (3). Both names parse to the same value, and ToString of such a value
    /// may give either name.
    /// </summary>
    public enum EntitlementSource { ServerGranted, AppInstruction, AppleInAppPurchase, GoogleInAppPurchase, Purchase = AppleInAppPurchase, PurchaseAndroid = GoogleInAppPurchase }

    /// <summary>
    /// A one-time alarm has no interval: None and Unspecified are the same value.
    /// </summary>
    public enum AlarmInterval { Unspecified = 0, None = Unspecified, Minutely, Hourly, Daily, Weekly, Monthly, Annually }

    /// <summary>
    /// The values are the colour record IDs that the server sends.
    /// </summary>
    public enum AppColor
    {
        /// <summary>
        /// Numbering starts at 1, so MenuHeader is 1 and DefaultDark is 25. Inserting a member in
        /// between would shift every later ID.
        /// </summary>
        MenuHeader = 1, MenuBackground, MenuText, ActionBarText, ActionBarBackground, TextEntry, TextEntryPlaceholder,
        ListPageBackground, ListPageText, RefreshSpinner, TextHighlighter, ButtonPositiveText, ButtonPositive,
        ButtonNegativeText, ButtonNegative, DefaultButtonText, DefaultButton, DefaultText, DefaultBackground,
        DefaultBrand, DefaultLightBrand, DefaultActive, DefaultInactive, DefaultLight, DefaultDark
    }

    public enum AnalyticsProvider { Mimetra, Firebase, AppsFlyer }

    public enum AuthenticationProvider { Mimetra, Facebook, Okta, AuthMicro, AzureAD }

    public enum OrientationLock { All, Landscape, Portrait }

    /// <summary>
    /// All is -1, so it sits outside the 0 and 1 used for a real side.
    /// </summary>
    public enum ToolbarSide { All = -1, Left = 0, Right = 1 }

    /// <summary>
    /// The names spell the HTTP verbs, so a member's ToString gives its verb.
    /// </summary>
    public enum HttpRequestType { POST, GET, PUT, PATCH, DELETE }

    /// <summary>
    /// The HTTP status codes plus the app's own codes for a request that got no answer.
    /// </summary>
    public enum HttpStatusCode
    {
        /// <summary>
        /// Success is an alias of OK (200). NoInternetConnection is -1, so it can't collide with
        /// any status a server returns.
        /// </summary>
        OK = 200, Success = OK, NoContent = 204, BadRequest = 400, Unauthorized = 401, Forbidden = 403, NotFound = 404,
        RequestTimeout = 408, Conflict = 409, InternalServerError = 500, ServiceUnavailable = 503,
        NoInternetConnection = -1
    }

    /// <summary>
    /// Member names equal the TileAction strings, so Enum.Parse of TileAction.APPBROWSER gives
    /// TileActionType.APPBROWSER.
    /// </summary>
    public enum TileActionType { LINKTOSTAGE, LINKTOCONTENT, LINKTOPOLICY, APPBROWSER, APPINSTRUCTION, NOTHING }

    /// <summary>
    /// String forms of the tile action kinds. Keep them spelled exactly as the TileActionType
    /// members.
    /// </summary>
    public static class TileAction
    {
        public const string LINKTOSTAGE = "LINKTOSTAGE";
        public const string LINKTOCONTENT = "LINKTOCONTENT";
        public const string LINKTOPOLICY = "LINKTOPOLICY";
        public const string APPBROWSER = "APPBROWSER";
        public const string APPINSTRUCTION = "APPINSTRUCTION";
        public const string NOTHING = "NOTHING";
    }

    public static class StageDestinationType
    {
        public const string CONTENTVIEW = "CONTENTVIEW";
    }

    public static class StageOrientation
    {
        public const string BOTH = "BOTH";
    }
}
