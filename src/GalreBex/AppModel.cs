/*
 * Holds the app's whole content model, read from the XML update document the server returns, and
 * keeps it current by merging each update into the live instance. UpdateModel drives the cycle. It
 * fetches and deserializes an update through GetServerUpdates, then builds a new model on first
 * load or merges into App.model otherwise. On failure it falls back to a reset-and-retry or an
 * offline model, and it then starts resource downloads. DownloadResources splits downloadable
 * items into a foreground set tracked by the splash load bar and a background set, and runs again
 * through ReEvaluateDownloads when authentication or network state changes. The static fields
 * initializing, UpdateAttemptCount and MostRecentUpdateString are shared by every call and carry
 * state between these steps.
 */
using System.Xml;
using System.Xml.Serialization;
using GalreBex.Utilities.Authentication;

namespace GalreBex
{
    /// <summary>
    /// Instances are deserialized straight from the server response, so each list element name
    /// below must match the update document; the constructor and MergeUpdate then fold such an
    /// instance into the live model.
    /// </summary>
    [XmlRoot("applicationUpdate")]
    public class AppModel
    {
        /// <summary>
        /// Collects top-level elements the serializer does not map to a member; whether this array
        /// is empty decides, in the LastUpdateDateTime setter, if an update's stamp is recorded.
        /// </summary>
        [XmlAnyElement]
        public XmlElement[] UnknownElements;

        [XmlElement("LastUpdateAttemptDateTime" )]
        public string LastUpdateAttemptDateTime { get; set; }
        /// <summary>
        /// Not serialized. Reads the stored model-update stamp from Parameters but writes to
        /// Device.MetaData, and only when UnknownElements is null or empty, so an update that
        /// carried unrecognized content does not write the stamp.
        /// </summary>
        [XmlIgnore]
        public string LastUpdateDateTime
        {
            get
            {
                return Parameters.GetParameter(Parameter.DateTimeModelUpdated);
            }
            set
            {
                if (UnknownElements == null || !UnknownElements.Any())
                {
                    Device.MetaData.DateTimeUpdated = value;
                }
            }
        }
        [XmlElement("AppDefaults")]
        public AppDefaults Defaults;
        [XmlElement("contentList")]
        public ContentManager ContentItems;
        [XmlElement("tileStyleList")]
        public TileStyleManager TileStyles;
        [XmlElement("stageStyleList")]
        public StageStyleManager StageStyles;
        [XmlElement("resourceList")]
        public ResourceManager Resources;
        [XmlElement("sharedResourceList")]
        public SharedResourceManager SharedResources;
        [XmlElement("stageList")]
        public StageManager Stages;
        [XmlElement("tileList")]
        public TileManager Tiles;
        [XmlElement("colorList")]
        public ColorManager Colors;
        [XmlElement("stageTileList")]
        public StageTileManager StageTiles;
        [XmlElement("productTileList")]
        public ProductTileManager ProductTiles;
        [XmlElement("sideMenuList")]
        public SideMenuManager SideMenuItems;
        [XmlElement("homeTileList")]
        public HomeTileManager HomeTiles;

        /// <summary>
        /// Shared by all instances. It is true while UpdateModel loads a model for the first time
        /// (no model yet, or no update stamp), and during that time ReEvaluateDownloads does
        /// nothing; UpdateModel clears it on exit.
        /// </summary>
        [XmlIgnore]
        public static bool initializing = false;
        /// <summary>
        /// Cached result of TreeUtil.GetTreeLevels for the home tile, built on the first read of
        /// objectPriorityTree. MergeUpdate resets it to null when stage tiles are deleted or
        /// loaded, so the next read rebuilds it.
        /// </summary>
        private List<List<Resource>> _objectPriorityTree = null;
        [XmlIgnore]
        public List<List<Resource>> objectPriorityTree
        {
            get
            {
                if (_objectPriorityTree == null)
                {
                    _objectPriorityTree = TreeUtil.GetTreeLevels<Resource>(GetHomeTile());
                }

                return _objectPriorityTree;
            }
        }

        /// <summary>
        /// A model counts as navigable only when HomeTiles yields a home tile; UpdateModel uses
        /// this to decide whether a failed update must be reported to the user.
        /// </summary>
        [XmlIgnore]
        public bool IsNavigable { get => GetHomeTile() != null; }

        /// <summary>
        /// Incremented on entry to UpdateModel and decremented on exit, so it equals 1 only in the
        /// outermost call; a retry through ResetAndUpdateModel runs at 2 and does not show the
        /// alert itself.
        /// </summary>
        [XmlIgnore]
        private static int UpdateAttemptCount = 0;
        /// <summary>
        /// Raw XML of the latest server response, kept so error handlers can log or attach it; the
        /// property below maps a null field to an empty string.
        /// </summary>
        [XmlIgnore]
        private static string? _MostRecentUpdateString;
        [XmlIgnore]
        private static string MostRecentUpdateString { get => _MostRecentUpdateString ?? ""; set => _MostRecentUpdateString = value; }

        /// <summary>
        /// Default constructor is called when no cache is available.
        /// </summary>
        public AppModel()
        {
            Logger.Information("Default constructor for AppModel");
        }

        /// <summary>
        /// Constructor typically called during app runtime. This constructor takes the given
        /// updates and loads them into new objects replacing all those that came before it.
        /// </summary>
        /// <param name="updatedModel"></param>
        public AppModel(AppModel? updatedModel)
        {
            // Takes the update's defaults when present; otherwise, including when updatedModel is
            // null, creates defaults and loads them from the database.
            if ((Defaults = updatedModel?.Defaults!) == null)
            {
                Defaults = new AppDefaults();
                Defaults.LoadFromDB();
            }

            // Each manager is the update's own instance, assigned by reference, or a new empty one
            // when missing, so no field is null when MergeUpdate runs.
            ContentItems  = updatedModel?.ContentItems  ?? new ContentManager();
            TileStyles    = updatedModel?.TileStyles    ?? new TileStyleManager();
            StageStyles   = updatedModel?.StageStyles   ?? new StageStyleManager();
            Resources     = updatedModel?.Resources     ?? new ResourceManager();
            SharedResources     = updatedModel?.SharedResources     ?? new SharedResourceManager();
            Stages        = updatedModel?.Stages        ?? new StageManager();
            Tiles         = updatedModel?.Tiles         ?? new TileManager();
            StageTiles    = updatedModel?.StageTiles    ?? new StageTileManager();
            ProductTiles  = updatedModel?.ProductTiles  ?? new ProductTileManager();
            SideMenuItems = updatedModel?.SideMenuItems ?? new SideMenuManager();
            Colors        = updatedModel?.Colors        ?? new ColorManager();
            HomeTiles     = updatedModel?.HomeTiles     ?? new HomeTileManager();


            UnknownElements = updatedModel?.UnknownElements;
            LastUpdateAttemptDateTime = updatedModel?.LastUpdateAttemptDateTime ?? null;
            SharedResources.CacheAll();
            // Merges the model with itself: every manager's MergeUpdate receives its own instance
            // as the update. The constructor thus reuses the per-manager merge path that later
            // updates take, and the finally block then records UnknownElements and the update
            // stamp.
            MergeUpdate(this);
        }

        private void MergeUpdate(AppModel newModel)
        {
            // Failures are collected rather than thrown at once, so one broken collection does not
            // stop the remaining ones from merging.
            List<Exception> exceptions = new List<Exception>();
            try
            {
                /*
                 * UpdatedModel is built in this way so that the object hierarchy can be represented separately from the objects themselves.  This method is meant to merge the
                 * new object collections into the existing ones. The new collections exist on the "updatedModel" and compared against the existing on "this". It is intentionally
                 * written this way so that each new collection can be overwriting those on "this" so that other implemented tools for "managing" collections can be used uniformly
                 * rather than using a new utility to streamline merging of these collections.
                 */

                if (newModel.StageTiles?.ObjectIDsToDelete.Any() == true
                    || newModel.StageTiles?.ObjectsToLoad.Any() == true)
                {
                    // Any stage tile deletion or load drops the cached priority tree so that
                    // objectPriorityTree rebuilds it on the next read; other changes keep the
                    // cache.
                    _objectPriorityTree = null;
                }

                // Each merge is wrapped separately and runs in this fixed order; a manager that
                // throws is recorded, and the next one still runs.
                try { Defaults.MergeUpdate(newModel?.Defaults); } catch (Exception ex) { exceptions.Add(ex); }
                try { Resources.MergeUpdate(newModel?.Resources); } catch (Exception ex) { exceptions.Add(ex); }
                try { SharedResources.MergeUpdate(newModel?.SharedResources); } catch (Exception ex) { exceptions.Add(ex); }
                try { ContentItems.MergeUpdate(newModel?.ContentItems); } catch (Exception ex) { exceptions.Add(ex); }
                try { TileStyles.MergeUpdate(newModel?.TileStyles); } catch (Exception ex) { exceptions.Add(ex); }
                try { StageStyles.MergeUpdate(newModel?.StageStyles); } catch (Exception ex) { exceptions.Add(ex); }
                try { Tiles.MergeUpdate(newModel?.Tiles); } catch (Exception ex) { exceptions.Add(ex); }
                try { StageTiles.MergeUpdate(newModel?.StageTiles); } catch (Exception ex) { exceptions.Add(ex); }
                try { Stages.MergeUpdate(newModel?.Stages); } catch (Exception ex) { exceptions.Add(ex); }
                try { ProductTiles.MergeUpdate(newModel?.ProductTiles); } catch (Exception ex) { exceptions.Add(ex); }
                try { SideMenuItems.MergeUpdate(newModel?.SideMenuItems); } catch (Exception ex) { exceptions.Add(ex); }
                try { HomeTiles.MergeUpdate(newModel?.HomeTiles); } catch (Exception ex) { exceptions.Add(ex); }
                try { Colors.MergeUpdate(newModel?.Colors); } catch (Exception ex) { exceptions.Add(ex); }
            }
            finally
            {
                // On any failure the aggregated MergeException leaves the finally block before
                // UnknownElements and the stamp are assigned, so a partially merged update does
                // not update the stamp.
                if (exceptions.Any())
                {
                    throw new MergeException(exceptions);
                }
                UnknownElements = newModel?.UnknownElements;
                // Passes the update's attempt stamp through the LastUpdateDateTime setter, which
                // stores it only when UnknownElements, just assigned, is null or empty.
                LastUpdateDateTime = newModel?.LastUpdateAttemptDateTime!;
            }
        }

        /// <summary>
        /// Unsubscribes itself before re-evaluating, so one subscription triggers at most one pass;
        /// DownloadResources subscribes it again. The work runs on the thread pool rather than
        /// inside the event raiser.
        /// </summary>
        public void OnAuthChange(object? sender, EventArgs args)
        {
            Authentication.AuthStateChanged -= this.OnAuthChange;
            Task.Run(async () => await ReEvaluateDownloads());
        }
        public async Task ReEvaluateDownloads()
        {
            // Skipped while a first load is in progress. Passing 0 as the size means the
            // cellular-use prompt is never shown on a re-evaluation.
            if (!initializing)
                await DownloadResources(0);
        }

        private async Task DownloadResources(long downloadSize)
        {
            // Cancels downloads from any earlier pass before queuing new ones, since auth and
            // network changes restart this method.
            Resources.CancelAllDownloads();
            Authentication.AuthStateChanged -= this.OnAuthChange;   // once per model, however often it updates
            Authentication.AuthStateChanged += this.OnAuthChange;
            Device.NetworkTypeChanged -= this.OnNetworkStateChanged;
            Device.NetworkTypeChanged += this.OnNetworkStateChanged;

            SplashLoader.UpdateText("Checking New Content");
            // Above 10 MiB (10 * 1024 * 1024 = 10,485,760) the user is notified about cellular use
            // before downloading. UpdateModel passes the summed bites of the update's resources to
            // load.
            if (downloadSize > 10 * 1024 * 1024)
            {
                await UserSettings.NotifyForCellularUseage();
            }

            // The first AppSettings.PreloadedLevels levels of this tree join the foreground
            // notifier's background set, and deeper levels go to the background notifier. For
            // example, with PreloadedLevels 2 and a four-level tree, levels 0 and 1 are preloaded
            // and levels 2 and 3 go to backgroundNotifier.
            var resourceTree = TreeUtil.GetDownloadLevels(GetHomeTile());
            var endUserResrouces = GetAllHomeTiles()
                .Concat<IDownloadable>(Resources.GetRequiredResources())
                .Concat<IDownloadable>(NavHelper.CurrentDisplayedTile());
            // Side menu items plus the tiles of TilePages already on the navigation stack; an
            // absent navigation or stack gives an empty sequence.
            var backgroundDownloadables = SideMenuItems.GetAllObjects()
                .Concat<IDownloadable>(App.Navigation?.NavigationStack?.OfType<TilePage>().Select(p => p.DisplayedTile) ?? Enumerable.Empty<Tile>());

            int counter = 0;
            var additionalTiles = Enumerable.Empty<IDownloadable>();
            foreach (var level in resourceTree)
            {
                if (counter < AppSettings.PreloadedLevels)
                {
                    backgroundDownloadables = backgroundDownloadables.Concat<IDownloadable>(resourceTree[counter]);
                }
                else
                {
                    additionalTiles = additionalTiles.Concat<IDownloadable>(resourceTree[counter]);
                }
                ++counter;
            }
            var loadFullHierarchy = Tiles.GetSearchableTiles();


            // The notifier flagged true covers what the user sees first (home tiles, required
            // resources, the displayed tile) plus the preloaded items. The one flagged false
            // covers the deeper levels and the searchable tiles.
            var endUserNotifier = new ProgressNotifier(true, endUserResrouces, backgroundDownloadables);
            var backgroundNotifier = new ProgressNotifier(false, additionalTiles, loadFullHierarchy);

            try
            {
                SplashLoader.UpdateText("Downloading Content");
                SplashLoader.InjectLoadBar(endUserNotifier);
                var endUserTask = endUserNotifier.Start();
                // Only the foreground task is awaited, and only the foreground notifier drives the
                // splash load bar; the background notifier is started and its task is not observed
                // here.
                backgroundNotifier.Start();
                await endUserTask;
            }
            catch (Exception ex)
            {
                // Failures while starting or awaiting the notifiers are logged and not rethrown,
                // so UpdateModel still returns the model.
                Logger.Error(ex, "AppModel -> DownloadResources(): Issue downloading in background.");
            }
        }

        private void OnNetworkStateChanged(object? sender, NetworkChangedEventArgs args)
        {
            // Only a change the args mark as interrupting restarts downloads. As with
            // OnAuthChange, the handler detaches itself here and DownloadResources reattaches it.
            if (args.ShouldInterruptDownloads)
            {
                Device.NetworkTypeChanged -= this.OnNetworkStateChanged;
                Task.Run(async () => await ReEvaluateDownloads());
            }
        }

        static public async Task<AppModel> GetServerUpdates()
        {
            SplashLoader.UpdateText("Getting Content Updates");
            // The current subscriber, serialized to XML, is sent as the POST body of the update
            // request.
            string credentials = XMLUtil.SerializeObject(Authentication.Subscriber);
            // The raw response is stored before deserializing, so UpdateModel's error handlers can
            // log or attach the exact XML even when parsing fails.
            MostRecentUpdateString = await new HttpRequest()
            {
                UriString = $"{AppSettings.CONTENT_API_BASE_URL}/{"v2/app/request/getApplicationUpdates"}",
                PostData = credentials,
                SendingSensitiveData = false
            }.SendAsync();
            return XMLUtil.DeserializeObject<AppModel>(MostRecentUpdateString);
        }

        static public async Task<AppModel> UpdateModel()
        {
            UpdateAttemptCount++;

            // A first load is assumed when there is no model or the model has no update stamp;
            // this flag chooses between building a new model and merging.
            initializing = App.model == null || string.IsNullOrEmpty(App.model?.LastUpdateDateTime);
            string? errMsg = null;
            long newDownloadSize = 0;
            try
            {
                AppModel updatedModel = await GetServerUpdates();
                // Sum of bites over the update's resources to load, or 0 when any part of the
                // chain is missing; it decides later whether the cellular prompt appears.
                newDownloadSize = updatedModel?.Resources?.ObjectsToLoad?.Sum(r => r.bites) ?? 0;
                try
                {
                    if (initializing)
                    {
                        App.model = new AppModel(updatedModel);
                    }
                    else
                    {
                        // Later updates merge into the existing App.model instance rather than
                        // replacing it.
                        App.model.MergeUpdate(updatedModel);
                    }
                }
                catch (MergeException ex) // Then at least one update is Partially Successful
                {
                    // Attaches the current model and the raw server response to the exception
                    // before logging. Serializing the model can itself fail, and then a marker
                    // string is attached instead.
                    try
                    {
                        ex.CurrentXML = XMLUtil.SerializeObject(App.model);
                    }
                    catch (Exception)
                    {
                        ex.CurrentXML = $"An error occurred while serializing the current model!!!";
                    }
                    ex.NewXML = MostRecentUpdateString;
                    Logger.Error(ex, "AppModel->GetModel(): Encountered errors during the merge process.");
                    // A partial merge is not kept: the model is reset and fetched again.
                    App.model = await ResetAndUpdateModel();
                }
                catch (Exception ex)
                {
                    Logger.Error(ex, "AppModel->GetModel(): Merge process failed to an unhandled Exception.");
                    errMsg = "The application encountered an unexpected error, some data may be missing or corrupt.";
                    App.model = await ResetAndUpdateModel();
                }
                // Reached only after one of the paths above has set App.model; the deserializer
                // and communication catches below skip downloads entirely.
                await App.model.DownloadResources(newDownloadSize);
            }
            catch (XmlException ex) 
            {
                Logger.Error(ex, $"AppModel->UpdateModel(): The Xml deserializer encountered an error.\n\nXml: {MostRecentUpdateString}");
                // Parse failures keep the current model, or build an offline one when there is
                // none, and set no error message, so no alert follows.
                App.model = App.model ?? OfflineModel();
            }
            catch (InvalidOperationException ex) 
            {
                Logger.Error(ex, $"AppModel->UpdateModel(): The Xml deserializer encountered an error.\n\nXml: {MostRecentUpdateString}");
                App.model = App.model ?? OfflineModel();
            }
            catch (CommunicationErrorException ex) // Then there was a failure to communicate with MimetraAPI
            {
                // Only a missing connection yields a user message; every other code is only
                // logged.
                switch (ex.ErrorCode)
                {
                    case HttpStatusCode.NoInternetConnection:
                        Logger.Debug(ex, "AppModel->GetModel(): No internet connection available.");
                        errMsg = "Please connect to the internet before opening the app for the first time.";
                        break;
                    case HttpStatusCode.Success:
                        Logger.Error(ex, "AppModel->GetModel(): Server Request succeeded but still threw an exception.");
                        break;
                    default: 
                        Logger.Error(ex, "AppModel->GetModel(): Failed with error code " + (int)ex.ErrorCode + " (" + ex.ErrorCode.ToString() + ")");
                        break;
                }
                App.model = App.model ?? OfflineModel();
            }
            catch (Exception ex)
            {
                Logger.Error(ex, $"AppModel->GetModel(): Merge process failed to an unhandled Exception.\n{ex.Message}");
                errMsg = "The application encountered an unexpected error, some data may be missing or corrupt.";
                App.model = await ResetAndUpdateModel();
            }

            // The alert is shown only from the outermost call, only when an error message was set,
            // and only when the resulting model has no home tile to navigate to.
            if (UpdateAttemptCount == 1
                && !string.IsNullOrEmpty(errMsg) 
                && !App.model.IsNavigable)
            {
                NavHelper.DisplayAlert("ERROR", errMsg ?? "There was a problem communicating with the server. Data may be missing or corrupt.", "OK");
            }
            // Restores the attempt count and clears the first-load flag for the next call,
            // whichever catch block ran above.
            --UpdateAttemptCount;
            initializing = false;
            return App.model!;
        }

        private static async Task<AppModel> ResetAndUpdateModel()
        {
            // Saves the stamp parameter as 1970-01-01 00:00:00 and fetches again through
            // UpdateModel, which then runs nested with UpdateAttemptCount one higher. When the
            // device metadata stamp is already empty or equal to that value, it keeps the current
            // model or builds an offline one instead.
            if (!string.IsNullOrEmpty(Device.MetaData.DateTimeUpdated)
                && Device.MetaData.DateTimeUpdated != "1970-01-01 00:00:00")
            {
                Parameters.SaveParameter(Parameter.DateTimeModelUpdated, "1970-01-01 00:00:00");
                return await UpdateModel();
            }
            else
            {
                return App.model ?? OfflineModel();
            }
        }

        static private AppModel OfflineModel()
        {
            // Gives the splash screen a load bar from a parameterless notifier and builds a model
            // from null: defaults come from the database, and every manager starts new and empty.
            SplashLoader.InjectLoadBar(new ProgressNotifier());
            return new AppModel(null);
        }

        /// <summary>
        /// Delegates to HomeTiles; the result feeds IsNavigable, the priority tree and the download
        /// tree.
        /// </summary>
        public Tile GetHomeTile()
        {
            return HomeTiles.GetHomeTile();
        }
        
        public IEnumerable<Tile> GetAllHomeTiles()
        {
            return HomeTiles.GetAllHomeTiles();
        }

        public Tile GetTileByUUID(string tileUUID)
        {
            return Tiles.GetTileByUUID(tileUUID);
        }

        /// <summary>
        /// returnNullForMissing is passed to the tile manager unchanged.
        /// </summary>
        public Tile GetTileByID(object tileID, bool returnNullForMissing = false)
        {
            return Tiles.GetObjectByID(tileID, returnNullForMissing);
        }

        public IEnumerable<Tile> GetAllTiles()
        {
            return Tiles.GetAllObjects();
        }
        public IEnumerable<Tile> GetSearchableTiles()
        {
            return Tiles.GetSearchableTiles();
        }
        public IEnumerable<Tile> GetRecentTiles()
        {
            return Tiles.GetRecentTiles();
        }

        public IEnumerable<Tile> GetNewestTiles()
        {
            return Tiles.GetNewestTiles();
        }

        public IEnumerable<Tile> GetContentTiles(bool showBlocked = false)
        {
            return Tiles.GetContentTiles(showBlocked);
        }

        public IEnumerable<Tile> GetAnnotatedTiles()
        {
            return Tiles.GetAnnotatedTiles();
        }

        public IEnumerable<Tile> GetFavouriteTiles()
        {
            // Favourites come from the current account's list, not from Tiles, so they are not
            // looked up in the current model.
            return Authentication.CurrentAccount.Favourites.GetAllObjects().Select(f => f.favouriteTile);
        }

        public IEnumerable<Tile> GetPurchasedTiles()
        {
            // Looks up the account's purchased tile IDs in Tiles and drops tiles whose action is
            // NOTHING.
            return Tiles.GetObjectListByIDs(Authentication.CurrentAccount.Entitlements.GetPurchasedTileIDs()).Where(x => x.tileAction != "NOTHING");
        }
    }
}
