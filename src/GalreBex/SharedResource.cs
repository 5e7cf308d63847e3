/*
 * Maps table rows for shared resources, side menu entries, stages, stage styles and stage tiles to
 * objects that are persisted and XML-serialized. Each object resolves its foreign-key IDs through
 * App.model on first access and caches the result. MergeUpdate copies every column from a newer
 * instance of the same type and clears those caches, so later reads follow the new IDs.
 * GetChildren yields the related objects each item depends on, which lets a walk reach from a
 * stage to its stage tiles, tiles, styles and images. Stage also joins its tiles' CSS and click
 * actions into single strings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml.Serialization;
using System.Data;

namespace GalreBex
{
    /// <summary>
    /// Links a parent ID to a child resource; only the child side is resolved to an object here.
    /// </summary>
    [DBTableSchema("sharedResource")]
	[XmlRoot("sharedResource")]
	public class SharedResource : DBObject, IDownloadable
    {
		[DBColumnSchema(true)]
		[XmlElement("sharedResourceID")]
		public long sharedResourceID { get; set; }
		[DBColumnSchema()]
		[XmlElement("parentID")]
		public long parentID { get; set; }
		[DBColumnSchema]
		[XmlElement("childID")]
		public long childID { get; set; }

        /// <summary>
        /// ID exposes the key column marked with DBColumnSchema(true), so code working on DBObject
        /// sees sharedResourceID.
        /// </summary>
        [XmlIgnore]
        public override long ID
        {
            get { return this.sharedResourceID; }
        }

        private Resource _Child;
        [XmlIgnore]
		public Resource Child
        {
            get
            {
				// The cache is filled only while it is null, so a lookup that returns null is
				// retried on the next access.
				if (_Child == null)
				{
					_Child = App.model.Resources.GetObjectByID(this.childID);
				}
                return _Child;
            }
        }

        [XmlIgnore]
        public bool downloaded => Child.IsDownloaded;

        public SharedResource() : base()
        {

        }

		/// <summary>
		/// The 'as' cast gives null for any other type, and the merge is then silently skipped.
		/// Clearing _Child makes the next Child read use the new childID.
		/// </summary>
		public override void MergeUpdate(DBObject newObject)
		{
			var newT = newObject as SharedResource;
			if (newT != null)
			{
				base.MergeUpdate(newT);
				this.sharedResourceID = newT.sharedResourceID;
				this.parentID = newT.parentID;
				this.childID = newT.childID;

				_Child = null;
				

			}
		}

        /// <summary>
        /// Always yields exactly one item, the resolved Child.
        /// </summary>
        public override IEnumerable<DBObject> GetChildren()
        {
			yield return Child;
        }
    }

	[DBTableSchema("sideMenu")]
	[XmlRoot("sideMenu")]
	public class SideMenu : DBObject, IDownloadable
	{
		[DBColumnSchema(true)]
		[XmlElement("sideMenuID")]
		public long sideMenuID { get; set; }
		[DBColumnSchema]
		[XmlElement("enumText")]
		public string enumText { get; set; }
		[DBColumnSchema]
		[XmlElement("tileID")]
		public long tileID { get; set; }
		[DBColumnSchema]
		[XmlElement("iconResourceID")]
		public long iconResourceID { get; set; }
		[DBColumnSchema]
		[XmlElement("sortOrder")]
		public long sortOrder { get; set; }
		[DBColumnSchema]
		[XmlElement("displayText")]
		public string displayText { get; set; }
		[DBColumnSchema]
		[XmlElement("iconName")]
		public string iconName { get; set; }
		
		[XmlIgnore]
		public override long ID
		{
			get { return this.sideMenuID; }
		}

		private Tile _Tile;
		[XmlIgnore]
		public Tile Tile
		{
			get
			{
				// A tileID of 0 means no tile, so the getter returns null without a lookup. The
				// setter can pre-fill the cache.
				if (_Tile == null && this.tileID != 0) _Tile = App.model.Tiles.GetObjectByID(this.tileID);
				return _Tile;
			}
			set { _Tile = value;}
		}

		private Resource _IconResource;
		[XmlIgnore]
		public Resource IconResource
		{
			get
			{
				// Like Tile, an ID of 0 skips the lookup and the getter returns null.
				if (iconResourceID != 0 && _IconResource == null)
				{
					_IconResource = App.model.Resources.GetObjectByID(this.iconResourceID);
				}
				return _IconResource;
			}
			set { _IconResource = value; }
		}

		public override void MergeUpdate(DBObject newObject)
		{
			var newT = newObject as SideMenu;
			if (newT != null)
			{
				base.MergeUpdate(newT);
				this.sideMenuID = newT.sideMenuID;
				this.enumText = newT.enumText;
				this.tileID = newT.tileID;
				this.iconResourceID = newT.iconResourceID;
				this.sortOrder = newT.sortOrder;
				this.displayText = newT.displayText;
				this.iconName = newT.iconName;

				// Clearing the caches also drops any objects assigned through the setters, so they
				// are re-fetched from the copied IDs.
				_Tile = null;
				_IconResource = null;

			}
		}

        /// <summary>
        /// First yields the tile's content items, and OfType drops any that are not DBObject. The
        /// icon resource comes after them, and either part is skipped when it resolves to null.
        /// </summary>
        public override IEnumerable<DBObject> GetChildren()
        {

			if (this.Tile != null)
            {
				foreach (var childO in this.Tile.GetContentDownloadables().OfType<DBObject>())
				{
					yield return childO;
				}
             }
			
			if (this.IconResource != null)
			{
				yield return this.IconResource;
			}

        }
    }


	[DBTableSchema("stage")]
	[XmlRoot("stage")]
	public class Stage : DBObject, IDownloadable
	{
		[DBColumnSchema(true)]
		[XmlElement("stageID")]
		public long stageID { get; set; }
		[DBColumnSchema]
		[XmlElement("stageStyleID")]
		public long stageStyleID { get; set; }
		[DBColumnSchema]
		[XmlElement("title")]
		public string title { get; set; }
		[DBColumnSchema]
		[XmlElement("openTo")]
		public string openTo { get; set; }
		[XmlIgnore]
		public override long ID
        {
            get { return this.stageID; }
        }

		private StageStyle _StageStyle;
		[XmlIgnore]
        public StageStyle StageStyle
        {
            get
            {
				// Unlike the ID-0 checks in the other classes, this lookup runs even when
				// stageStyleID is 0.
				if (_StageStyle == null)
				{
					_StageStyle = App.model.StageStyles.GetObjectByID(this.stageStyleID);
				}
                return _StageStyle;
            }
			set { _StageStyle = value;}
        }

		private List<StageTile> _Children;
		[XmlIgnore]
		public List<StageTile> Children
		{
			get
			{
				// The stage tiles are fetched once for this stageID and kept until the setter or
				// MergeUpdate replaces the list.
				if (_Children == null) _Children = App.model.StageTiles.GetStageChildren(stageID);
				return _Children;
			}
			set { _Children = value; }
		}
		[XmlIgnore]
		public IEnumerable<Tile> ChildTiles => Children.Select(stageTile => stageTile.Tile);

        public override void MergeUpdate(DBObject newObject)
		{
			var newT = newObject as Stage;
			if (newT != null)
			{
				base.MergeUpdate(newT);
				this.stageID = newT.stageID;
				this.stageStyleID = newT.stageStyleID;
				this.openTo = newT.openTo;
				this.title = newT.title;

				// The children list and style are dropped so they reload for the merged stageID
				// and stageStyleID.
				_Children = null;
				_StageStyle = null;

			}
		}

		/// <summary>
		/// Yields every stage tile in list order, then the stage style last.
		/// </summary>
		public override IEnumerable<DBObject> GetChildren()
        {

            foreach (var childO in this.Children)
            {
                yield return childO;
            }
			yield return this.StageStyle;

        }

		/// <summary>
		/// Starts with the stage's own CSS and appends one block for each distinct TileStyle,
		/// compared with its default equality, passing the stage's tileSpacing. A newline comes
		/// before each block and at the end. For example, three stage tiles where two share a style
		/// give the stage CSS plus two tile blocks. The 10000 is only the builder's starting
		/// capacity.
		/// </summary>
		public string ParsedStyles()
		{

			var output = new StringBuilder(this.StageStyle.ParsedCSS(), 10000);

			foreach (var stageTile in this.Children.DistinctBy(o => o.TileStyle))
			{
				output.AppendLine();
				output.Append(stageTile.TileStyle.ParsedCSS(this.StageStyle.tileSpacing));
			}
			output.AppendLine();
			return output.ToString();
		}

		/// <summary>
		/// Writes one line for each child tile with a non-empty DecodedOnClickAction, in Children
		/// order. No duplicates are removed, so a tile placed twice on the stage contributes its
		/// action twice.
		/// </summary>
		public string ParsedActions()
		{
			var output = new StringBuilder("", 10000);

			foreach (var tile in this.Children.Where(ts => !String.IsNullOrEmpty(ts.Tile.DecodedOnClickAction)).Select(ts => ts.Tile))
			{
				output.Append(tile.DecodedOnClickAction);
				output.AppendLine();
            }

			return output.ToString();
        }

	}

	[DBTableSchema("stageStyle")]
	[XmlRoot("stageStyle")]
	public class StageStyle : DBObject, IDownloadable
	{
		[DBColumnSchema(true)]
		[XmlElement("stageStyleID")]
		public long stageStyleID { get; set; }
		[DBColumnSchema]
		[XmlElement("cssBlock")]
		public string cssBlock { get; set; }
		[DBColumnSchema]
		[XmlElement("spinnerBackgroundColour")]
		public string spinnerBackgroundColour { get; set; }
		[DBColumnSchema]
		[XmlElement("tileSpacing")]
		public double tileSpacing { get; set; }
		[DBColumnSchema]
		[XmlElement("stageOrientation")]
		public string stageOrientation { get; set; }
		[DBColumnSchema]
		[XmlElement("backgroundImageID")]
		public long backgroundImageID { get; set; }

		[XmlIgnore]
		public override long ID
		{
			get { return this.stageStyleID; }
		}

		private Resource _BackgroundImage;
		[XmlIgnore]
		public Resource BackgroundImage
		{
			get
			{
				// A background image ID of 0 means no image, and the getter then returns null
				// without a lookup.
				if (backgroundImageID != 0L && _BackgroundImage == null)
				{
					_BackgroundImage = App.model.Resources.GetObjectByID(this.backgroundImageID);
				}
				return _BackgroundImage;
			}
			set { _BackgroundImage = value; }
		}

		public override void MergeUpdate(DBObject newObject)
		{
			var newT = newObject as StageStyle;
			if (newT != null)
			{
				base.MergeUpdate(newT);
				this.stageStyleID = newT.stageStyleID;
				this.cssBlock = newT.cssBlock;
				this.spinnerBackgroundColour = newT.spinnerBackgroundColour;
				this.stageOrientation = newT.stageOrientation;
				this.tileSpacing = newT.tileSpacing;
				this.backgroundImageID = newT.backgroundImageID;

				_BackgroundImage = null;

			}
		}

		/// <summary>
		/// Replaces every "${backgroundImagePath}" in cssBlock. With an image, the value is the
		/// quoted FilePath followed by "?" and the current UTC tick count, so each call gives a
		/// different URL. With backgroundImageID 0, the value is an empty quoted string ''.
		/// </summary>
		public string ParsedCSS()
		{
			if (this.backgroundImageID != 0)
			{
				return this.cssBlock.Replace("${backgroundImagePath}", "'" + this.BackgroundImage.FilePath + "?" + DateTime.UtcNow.Ticks.ToString() + "'");
			}
			else
			{
				return this.cssBlock.Replace("${backgroundImagePath}", "''");
			}
		}

        /// <summary>
        /// Yields at most one item, and only when a background image resolves.
        /// </summary>
        public override IEnumerable<DBObject> GetChildren()
        {
            if (this.BackgroundImage != null)
            {
                yield return this.BackgroundImage;
            }
        }
    }

	[DBTableSchema("stageTile")]
	[XmlRoot("stageTile")]
	public class StageTile : DBObject, IDownloadable
	{
		[DBColumnSchema(true)]
		[XmlElement("stageTileID")]
		public long stageTileID { get; set; }
		[DBColumnSchema]
		[XmlElement("parentStageID")]
		public long parentStageID { get; set; }
		[DBColumnSchema]
		[XmlElement("childTileID")]
		public long childTileID { get; set; }
		[DBColumnSchema]
		[XmlElement("sortOrder")]
		public int sortOrder { get; set; }
		[DBColumnSchema]
		[XmlElement("overrideTileStyleID")]
		public long overrideTileStyleID { get; set; }

		[XmlIgnore]
		public override long ID
		{
			get { return this.stageTileID; }
		}


		private Tile _Tile;
		[XmlIgnore]
		public Tile Tile
		{
			get
			{
				// The tile is cached after the first lookup by childTileID; the setter can
				// pre-fill it.
				if (_Tile == null)
				{
					_Tile = App.model.Tiles.GetObjectByID(this.childTileID);
				}
				return _Tile;
			}
			set { _Tile = value; }
		}


		private TileStyle _TileStyle;
		[XmlIgnore]
		public TileStyle TileStyle
		{
			get
			{
				// A positive overrideTileStyleID takes priority; otherwise the tile's own style is
				// used. For example, overrideTileStyleID 0 resolves to Tile.TileStyle, while 7
				// fetches TileStyle 7. The result is cached until MergeUpdate or the setter clears
				// it.
				if (_TileStyle == null)
				{
					if (this.overrideTileStyleID > 0)
					{
						_TileStyle = App.model.TileStyles.GetObjectByID(this.overrideTileStyleID);
					} else
					{
						_TileStyle = this.Tile.TileStyle; 
					}
				}
				return _TileStyle;
			}
			set { _TileStyle = value; }
		}

		public override void MergeUpdate(DBObject newObject)
		{
			var newT = newObject as StageTile;
			if (newT != null)
			{
				base.MergeUpdate(newT);
				this.stageTileID = newT.stageTileID;
				this.parentStageID = newT.parentStageID;
				this.childTileID = newT.childTileID;
				this.sortOrder = newT.sortOrder;
				this.overrideTileStyleID = newT.overrideTileStyleID;

				_Tile = null;
				_TileStyle = null;

			}
		}

		/// <summary>
		/// Passing the resolved TileStyle means any override style is the one the tile renders
		/// with.
		/// </summary>
		public string TileHTML()
		{
			return this.Tile.TileHTML(this.TileStyle);
		}

        /// <summary>
        /// Yields nothing unless the tile is entitled for visibility. If it is, yields the
        /// thumbnail images that exist, then the style and the tile itself.
        /// </summary>
        public override IEnumerable<DBObject> GetChildren()
        {
			if (this.Tile.IsEntitledForVisibility)
			{
				if (this.Tile.ThumbnailImage != null)
				{
					yield return this.Tile.ThumbnailImage;
				}
                if (this.Tile.SmallThumbnailImage != null)
                {
                    yield return this.Tile.SmallThumbnailImage;
                }
                yield return this.TileStyle;
                yield return this.Tile;
            }

        }
	}




}
