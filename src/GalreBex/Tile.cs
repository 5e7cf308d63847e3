/*
 * Maps a tile record to the "tile" table and XML and turns it into HTML for a web view. Linked
 * objects (style, thumbnails, stage, content) and derived values (availability dates, onclick
 * attribute, decoded script) are looked up from App.model and cached in private fields on first
 * read. MergeUpdate copies the new column values and clears every cache, so the next read rebuilds
 * from the new IDs and text. TileHTML checks visibility entitlement, then GenerateHTML checks the
 * availability window and writes either a resource tile (iframe or video) or a plain text tile.
 * GetChildren and GetContentDownloadables list linked objects, filtered by the current account's
 * entitlements.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Web;
using System.Xml.Serialization;

namespace GalreBex
{
    [DBTableSchema("tile")]
    [XmlRoot("tile")]
    public class Tile : DBObject, IDownloadable
    {
        /// <summary>
        /// Caches for derived values and linked objects. Each is filled on the first read of its
        /// property and set back to null by MergeUpdate.
        /// </summary>
        private string _OnClick;
        private string _DecodedOnClickAction;
        private DateTime? _StartDate;
        private DateTime? _EndDate;
        private Resource _ThumbnailImage;
        private Resource _SmallThumbnailImage;
        private TileStyle _TileStyle;
        private Content _LinkedContent;
        private Stage _LinkedStage;

        #region DB COLUMNS
        [DBColumnSchema(true)]
        [XmlElement("tileID")]
        public long tileID { get; set; }

        [DBColumnSchema]
        [XmlElement("tileAction")]
        public string tileAction { get; set; }

        [DBColumnSchema]
        [XmlElement("linkedUrl")]
        public string linkedUrl { get; set; }

        [DBColumnSchema]
        [XmlElement("linkedStageID")]
        public long linkedStageID { get; set; }

        [DBColumnSchema]
        [XmlElement("linkedResponsiveContentID")]
        public long linkedResponsiveContentID { get; set; }

        [DBColumnSchema]
        [XmlElement("tileStyleID")]
        public long tileStyleID { get; set; }

        [DBColumnSchema]
        [XmlElement("thumbnailImageID")]
        public long thumbnailImageID { get; set; }

        [DBColumnSchema]
        [XmlElement("smallThumbnailImageID")]
        public long smallThumbnailImageID { get; set; }

        [DBColumnSchema]
        [XmlElement("accessType")]
        public TileAccessType accessType { get; set; }

        [DBColumnSchema]
        [XmlElement("abstractText")]
        public string abstractText { get; set; }

        [DBColumnSchema]
        [XmlElement("shortAbstractText")]
        public string shortAbstractText { get; set; }

        [DBColumnSchema]
        [XmlElement("title")]
        public string title { get; set; }

        /// <summary>
        /// Decodes HTML entities in title, so "A &amp;amp; B" becomes "A &amp; B"; it is recomputed
        /// on every read.
        /// </summary>
        public string titleUrlDecoded => HttpUtility.HtmlDecode(title);

        [DBColumnSchema]
        [XmlElement("hideTitleFromNavbar")]
        public bool hideTitleFromNavbar { get; set; }

        [DBColumnSchema]
        [XmlElement("name")]
        public string name { get; set; }

        [DBColumnSchema]
        [XmlElement("uuid")]
        public string uuid { get; set; }

        [DBColumnSchema]
        [XmlElement("shortTitle")]
        public string shortTitle { get; set; }

        [DBColumnSchema]
        [XmlElement("author")]
        public string author { get; set; }

        [DBColumnSchema]
        [XmlElement("keywords")]
        public string keywords { get; set; }

        [DBColumnSchema]
        [XmlElement("availableStartDate")]
        public string availableStartDate { get; set; }

        [DBColumnSchema]
        [XmlElement("availableEndDate")]
        public string availableEndDate { get; set; }

        [DBColumnSchema]
        [XmlElement("enablePullToRefresh")]
        public bool enablePullToRefresh { get; set; }

        [DBColumnSchema]
        [XmlElement("enableNavBar")]
        public bool enableNavBar { get; set; }

        [DBColumnSchema]
        [XmlElement("enableFavouriteTool")]
        public bool enableFavouriteTool { get; set; }

        [DBColumnSchema]
        [XmlElement("onClickBase64")]
        public string onClickBase64 { get; set; }

        /// <summary>
        /// Saved as a column but left out of XML; written by SetAccessedDate and not copied by
        /// MergeUpdate, so a merge keeps the local access time.
        /// </summary>
        [DBColumnSchema]
        [XmlIgnore]
        public string dateTimeAccessed { get; set; }
        #endregion

        #region PROPERTIES
        [XmlIgnore]
        public override long ID => tileID;

        [XmlIgnore]
        public string DisplayTitle
        {
            get
            {
                // For the two linking actions, a non-empty title on the linked object wins over
                // the tile's own. Any other action, including null, uses the decoded tile title.
                switch (tileAction)
                {
                    case "LINKTOSTAGE":
                        if (!string.IsNullOrEmpty(LinkedStage?.title))
                        {
                            return LinkedStage.title;
                        }
                        return titleUrlDecoded;
                    case "LINKTOCONTENT":
                        if (!string.IsNullOrEmpty(LinkedContent?.title))
                        {
                            return LinkedContent.title;
                        }
                        return titleUrlDecoded;
                    default:
                        return titleUrlDecoded;
                }
            }
        }

        [XmlIgnore]
        public string OnClick
        {
            get
            {
                // Built once; null means not yet built. For "NOTHING" the empty string is cached
                // as well, because it is not null.
                if (_OnClick == null)
                {
                    // With no script, linkedUrl goes straight into invokeAppInstruction. With a
                    // script, the attribute calls the function that DecodedOnClickAction defines;
                    // for tile 42 that is onclick="runTileJS_42(event);".
                    if (tileAction == "APPINSTRUCTION")
                    {
                        if (string.IsNullOrEmpty(onClickBase64))
                        {
                            _OnClick = "onclick=\"invokeAppInstruction(event, '" + linkedUrl + "');\"";
                        }
                        else
                        {
                            _OnClick = "onclick=\"" + OnClickFunctionName + "(event);\"";
                        }
                    }
                    else
                    {
                        // Every action except "NOTHING", including null, navigates by ID; for tile
                        // 42 this gives onclick="Mimetra.navigation.navTo(42);".
                        _OnClick = tileAction != "NOTHING" ? "onclick=\"Mimetra.navigation.navTo(" + tileID + ");\"" : "";
                    }
                }

                return _OnClick;
            }
        }

        /// <summary>
        /// Shared by OnClick and DecodedOnClickAction, so the called name and the defined function
        /// stay in step.
        /// </summary>
        public string OnClickFunctionName => "runTileJS_" + ID;

        [XmlIgnore]
        public string DecodedOnClickAction
        {
            get
            {
                // The Base64 text is decoded as UTF-8 and wrapped by
                // JavascriptService.BuildFunction under OnClickFunctionName. Malformed Base64
                // throws a FormatException out of this getter. With no script the result stays
                // null and the check runs again on each read.
                if (_DecodedOnClickAction == null && !string.IsNullOrEmpty(onClickBase64))
                {
                    string script = Encoding.UTF8.GetString(Convert.FromBase64String(onClickBase64));
                    _DecodedOnClickAction = JavascriptService.BuildFunction(script, OnClickFunctionName);
                }

                return _DecodedOnClickAction;
            }
        }

        /// <summary>
        /// Not cached: every read asks App.model for the tile's SKUs.
        /// </summary>
        [XmlIgnore]
        public HashSet<string> ProductSkus => App.model.ProductTiles.GetSkusForTile(tileID);

        public bool IsFavourite => Authentication.CurrentAccount.Favourites.IsFavourite(this);

        /// <summary>
        /// A tile counts as new when it is in the newest list but not in the recent list; both
        /// lists are fetched on every read.
        /// </summary>
        public bool IsNew => App.model.GetNewestTiles().Contains(this) && !App.model.GetRecentTiles().Contains(this);

        public bool IsEntitledForAccess => Authentication.CurrentAccount.Entitlements.IsEntitledForAccess(this);

        public bool IsEntitledForVisibility => Authentication.CurrentAccount.Entitlements.IsEntitledForVisibility(this);

        public bool IsAvailable
        {
            get
            {
                // Both bounds are strict: a start equal to now is not yet available, and an end
                // equal to now is already over. A missing date leaves that side of the window
                // open.
                DateTime now = DateUtil.ServerTimeNow;

                if (StartDate.HasValue && !(StartDate.Value < now))
                {
                    return false;
                }

                if (EndDate.HasValue)
                {
                    return EndDate.Value > now;
                }

                return true;
            }
        }

        public string SearchString
        {
            get
            {
                string annotationText = "";

                // Annotations are fetched once per read and joined with "|" into a single field.
                if (Annotations != null && Annotations.Any())
                {
                    annotationText = string.Join("|", Annotations.Select(x => x.Text));
                }

                // string.Join treats null entries as empty, so title "A", no abstract, keywords
                // "k" and no annotations give "A||k|".
                return string.Join("|", new string[] { title, abstractText, keywords, annotationText });
            }
        }

        [XmlIgnore]
        public DateTime? StartDate
        {
            get
            {
                // Parsed with the format "yyyy-MM-dd HH:mm:ss" and cached once it has a value; a
                // non-empty string with no cached value is parsed again on the next read.
                if (!string.IsNullOrEmpty(availableStartDate) && !_StartDate.HasValue)
                {
                    _StartDate = DateUtil.ToDateTime(availableStartDate, "yyyy-MM-dd HH:mm:ss");
                }

                return _StartDate;
            }
        }

        [XmlIgnore]
        public DateTime? EndDate
        {
            get
            {
                if (!string.IsNullOrEmpty(availableEndDate) && !_EndDate.HasValue)
                {
                    _EndDate = DateUtil.ToDateTime(availableEndDate, "yyyy-MM-dd HH:mm:ss");
                }

                return _EndDate;
            }
        }

        [XmlIgnore]
        public Resource ThumbnailImage
        {
            get
            {
                // An ID of 0 means no thumbnail. A lookup that returns null is repeated on the
                // next read, because the cache is still null.
                if (thumbnailImageID != 0 && _ThumbnailImage == null)
                {
                    _ThumbnailImage = App.model.Resources.GetObjectByID(thumbnailImageID);
                }

                return _ThumbnailImage;
            }
        }

        [XmlIgnore]
        public Resource SmallThumbnailImage
        {
            get
            {
                if (smallThumbnailImageID != 0 && _SmallThumbnailImage == null)
                {
                    _SmallThumbnailImage = App.model.Resources.GetObjectByID(smallThumbnailImageID);
                }

                return _SmallThumbnailImage;
            }
        }

        [XmlIgnore]
        public TileStyle TileStyle
        {
            get
            {
                // Unlike the image lookups, this has no zero-ID guard, so the lookup runs for
                // tileStyleID 0 and repeats while the result is null.
                if (_TileStyle == null)
                {
                    _TileStyle = App.model.TileStyles.GetObjectByID(tileStyleID);
                }

                return _TileStyle;
            }
        }

        [XmlIgnore]
        public Content LinkedContent
        {
            get
            {
                if (linkedResponsiveContentID != 0 && _LinkedContent == null)
                {
                    _LinkedContent = App.model.ContentItems.GetObjectByID(linkedResponsiveContentID);
                }

                return _LinkedContent;
            }
        }

        [XmlIgnore]
        public Stage LinkedStage
        {
            get
            {
                // Also unguarded, so DisplayTitle and GetChildren query App.model.Stages for every
                // tile, including tiles with linkedStageID 0.
                if (_LinkedStage == null)
                {
                    _LinkedStage = App.model.Stages.GetObjectByID(linkedStageID);
                }

                return _LinkedStage;
            }
        }

        /// <summary>
        /// Not cached: each read asks the current account for this tile's annotations.
        /// </summary>
        [XmlIgnore]
        public HashSet<Annotation> Annotations => Authentication.CurrentAccount.Annotations.GetAnnotationsForTile(this);
        #endregion

        public void SetAccessedDate()
        {
            // Only saved records with a positive ID get an access time; the same SQL date string
            // is kept on the tile and passed to App.model.Tiles.
            if (ID > 0)
            {
                dateTimeAccessed = DateUtil.ToSqlDateString(DateUtil.ServerTimeNow);
                App.model.Tiles.SetAccessed(tileID, dateTimeAccessed);
            }
        }

        public void ToggleFavourite()
        {
            Authentication.CurrentAccount.Favourites.Toggle(this);
        }

        /// <summary>
        /// Runs the base merge first, then copies every column except dateTimeAccessed, then clears
        /// all caches so that no linked object or derived string from the old values survives.
        /// </summary>
        public override void MergeUpdate(DBObject newObject)
        {
            if (newObject is Tile other)
            {
                base.MergeUpdate(other);

                this.tileID = other.tileID;
                this.name = other.name;
                this.uuid = other.uuid;
                this.tileAction = other.tileAction;
                this.linkedUrl = other.linkedUrl;
                this.linkedStageID = other.linkedStageID;
                this.linkedResponsiveContentID = other.linkedResponsiveContentID;
                this.tileStyleID = other.tileStyleID;
                this.thumbnailImageID = other.thumbnailImageID;
                this.smallThumbnailImageID = other.smallThumbnailImageID;
                this.accessType = other.accessType;
                this.abstractText = other.abstractText;
                this.shortAbstractText = other.shortAbstractText;
                this.title = other.title;
                this.shortTitle = other.shortTitle;
                this.author = other.author;
                this.keywords = other.keywords;
                this.availableStartDate = other.availableStartDate;
                this.availableEndDate = other.availableEndDate;
                this.enableNavBar = other.enableNavBar;
                this.enableFavouriteTool = other.enableFavouriteTool;
                this.enablePullToRefresh = other.enablePullToRefresh;
                this.hideTitleFromNavbar = other.hideTitleFromNavbar;
                this.onClickBase64 = other.onClickBase64;

                //Invalidate the cached links, so that next time they are accessed, they are populated with the new info
                _ThumbnailImage = null;
                _LinkedStage = null;
                _LinkedContent = null;
                _TileStyle = null;
                _SmallThumbnailImage = null;
                _StartDate = null;
                _EndDate = null;
                _OnClick = null;
                _DecodedOnClickAction = null;
            }
        }

        public string TileHTML(TileStyle style)
        {
            // Hidden tiles produce an empty string; GenerateHTML returns one as well for tiles
            // outside their availability window.
            if (Authentication.CurrentAccount.Entitlements.IsEntitledForVisibility(this))
            {
                return GenerateHTML(style);
            }

            return "";
        }

        /// <summary>
        /// An explicit style overrides the tile's own. Without any style the column classes are
        /// left empty.
        /// </summary>
        private string GenerateHTML(TileStyle style)
        {
            if (!IsAvailable)
            {
                return "";
            }

            // The tile's own style is looked up only when no style is passed; if both are null,
            // every style value in the markup below is empty.
            style = style ?? this.TileStyle;
            // 10000 is only the starting capacity; the builder grows if the markup is longer.
            var sb = new StringBuilder("", 10000);

            // With default style values this writes class "col-md-12 col-sm-12 col-xsl-12
            // col-xs-12 cellSpacing " followed by the CSS class name. This div is closed at the
            // end in every branch.
            sb.AppendFormat("<div class=\"col-md-{0} col-sm-{1} col-xsl-{2} col-xs-{3} cellSpacing {4}\">\n", style?.col_md, style?.col_sm, style?.col_xsl, style?.col_xs, style?.cssClassName);

            if (style?.TileStyleResource != null)
            {
                string filePath = style.TileStyleResource.FilePath;

                // Extension checks ignore case under the current culture. A resource with any
                // other extension leaves the column div empty, without title or thumbnail.
                if (filePath.EndsWith(".html", StringComparison.CurrentCultureIgnoreCase) || filePath.EndsWith(".htm", StringComparison.CurrentCultureIgnoreCase))
                {
                    // HTML tiles get the click handler on the wrapper around the iframe; video
                    // tiles below get none.
                    sb.AppendFormat("        <div class=\"htmlTile\" {0} >\n", OnClick);
                    sb.AppendFormat("            <iframe scrolling='no' src='{0}'></iframe>\n", GetPlatformResourcePath(style.TileStyleResource));
                    sb.Append("        </div>\n");
                }
                else if (filePath.EndsWith(".mp4", StringComparison.CurrentCultureIgnoreCase) || filePath.EndsWith(".ogg", StringComparison.CurrentCultureIgnoreCase) || filePath.EndsWith(".webm", StringComparison.CurrentCultureIgnoreCase))
                {
                    sb.Append("        <div class=\"videoTile tile\">\n");
                    sb.Append("            <video no-controls playsinline onloadedmetadata=\"resizeVideo(this);\" >\n");
                    // The MIME subtype comes from the resource's FileExtension.
                    sb.AppendFormat("                <source src='{0}' type='video/{1}'></source>\n", GetPlatformResourcePath(style.TileStyleResource), style.TileStyleResource.FileExtension);
                    sb.Append("            </video>\n");
                    sb.Append("            <div class=\"videoOverlay\">&nbsp;\n");
                    sb.Append("                <div class=\"centerButton play\">\n");
                    sb.Append("                    <span class=\"glyphicon glyphicon-play playButton\"></span>\n");
                    sb.Append("                    <span class=\"glyphicon glyphicon-repeat replayButton\"></span>\n");
                    sb.Append("                </div>\n");
                    sb.Append("            </div>\n");
                    sb.Append("            <span class=\"glyphicon glyphicon-resize-full fullscreenButton\"></span>");
                    sb.Append("        </div>\n");
                }
            }
            else
            {
                // A tile without a style resource is drawn from its own text: heading and
                // description appear only when non-empty, and the thumbnail only when an image ID
                // is set.
                sb.AppendFormat("    <div class=\"tile\" {0} >\n", OnClick);
                sb.Append("        <div class=\"contentContainer\">\n");

                if (!string.IsNullOrEmpty(title))
                {
                    sb.AppendFormat("            <span class=\"heading\">{0}</span>\n", title);
                }

                if (!string.IsNullOrEmpty(abstractText))
                {
                    sb.AppendFormat("            <span class=\"description\">{0}</span>\n", abstractText);
                }

                if (thumbnailImageID != 0)
                {
                    // If the thumbnail lookup finds nothing, GetPlatformResourcePath returns ""
                    // and the img tag is written with an empty src.
                    sb.AppendFormat("            <img class=\"thumb\" src=\"{0}\"/>\n", GetPlatformResourcePath(ThumbnailImage));
                }

                sb.Append("        </div>\n");
                sb.Append("    </div>\n");
            }

            sb.Append("</div>\n");
            return sb.ToString();
        }

        private string GetPlatformResourcePath(Resource resource)
        {
            // A missing resource gives an empty path rather than an exception.
            if (resource == null)
            {
                return "";
            }

            // The tick count makes each rendered URL differ from the last, so the web view loads
            // the file again rather than using a cached copy.
            return $"{resource.FilePath}?{DateTime.UtcNow.Ticks}";
        }

        public IEnumerable<IDownloadable> GetContentDownloadables()
        {
            // Without access entitlement nothing is returned. Otherwise the stage comes first and
            // the content second, each only if its lookup found an object.
            if (IsEntitledForAccess)
            {
                if (LinkedStage != null)
                {
                    yield return LinkedStage;
                }

                if (LinkedContent != null)
                {
                    yield return LinkedContent;
                }
            }
        }

        public override IEnumerable<DBObject> GetChildren()
        {
            // Access entitlement controls the linked stage and content. Content is included only
            // when UserSettings also allows automatic downloads.
            if (IsEntitledForAccess)
            {
                if (LinkedStage != null)
                {
                    yield return LinkedStage;
                }

                if (UserSettings.AllowAutoContentDownloads && LinkedContent != null)
                {
                    yield return LinkedContent;
                }
            }

            // Visibility entitlement controls the images and the style needed to draw the tile;
            // the two checks are independent, so a tile can yield its images without its linked
            // content.
            if (IsEntitledForVisibility)
            {
                if (ThumbnailImage != null)
                {
                    yield return ThumbnailImage;
                }

                if (SmallThumbnailImage != null)
                {
                    yield return SmallThumbnailImage;
                }

                yield return this.TileStyle;
            }
        }
    }
}
