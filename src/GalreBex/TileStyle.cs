/*
 * Holds a tile style: grid column widths, a CSS class and CSS block, and the IDs of up to four
 * resources. Each resource is looked up from App.model.Resources by non-zero ID and cached on
 * first read; MergeUpdate copies the columns and clears those caches. Tile.GenerateHTML reads the
 * column widths, class name and TileStyleResource; ParsedCSS fills the placeholders in cssBlock.
 * GetChildren lists whichever resources were found.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Xml.Serialization;

namespace GalreBex
{
    [DBTableSchema("tileStyle")]
    [XmlRoot("tileStyle")]
    public sealed class TileStyle : DBObject, IDownloadable
    {
        /// <summary>
        /// Resource caches, each filled by its property on first read and cleared by MergeUpdate.
        /// </summary>
        private Resource _TileStyleResource;
        private Resource _BackgroundImage;
        private Resource _TitleBackgroundImage;
        private Resource _DescriptionBackgroundImage;

        #region DB COLUMNS
        [DBColumnSchema(true)]
        [XmlElement("tileStyleID")]
        public long tileStyleID { get; set; }

        [DBColumnSchema]
        [XmlElement("cssBlock")]
        public string cssBlock { get; set; }

        [DBColumnSchema]
        [XmlElement("cssClassName")]
        public string cssClassName { get; set; }

        [DBColumnSchema]
        [XmlElement("tileStyleResourceID")]
        public long tileStyleResourceID { get; set; }

        [DBColumnSchema]
        [XmlElement("backgroundImageID")]
        public long backgroundImageID { get; set; }

        [DBColumnSchema]
        [XmlElement("titleOverride")]
        public string titleOverride { get; set; }

        [DBColumnSchema]
        [XmlElement("titleImageOnly")]
        public bool titleImageOnly { get; set; }

        [DBColumnSchema]
        [XmlElement("titleBackgroundImageID")]
        public long titleBackgroundImageID { get; set; }

        [DBColumnSchema]
        [XmlElement("descriptionOverride")]
        public string descriptionOverride { get; set; }

        [DBColumnSchema]
        [XmlElement("descriptionImageOnly")]
        public bool descriptionImageOnly { get; set; }

        [DBColumnSchema]
        [XmlElement("descriptionBackgroundImageID")]
        public long descriptionBackgroundImageID { get; set; }

        /// <summary>
        /// All four widths default to 12, so a style that never sets them makes Tile write
        /// "col-xs-12", "col-xsl-12", "col-sm-12" and "col-md-12".
        /// </summary>
        [DBColumnSchema]
        [XmlElement("col_xs")]
        public int col_xs { get; set; } = 12;

        [DBColumnSchema]
        [XmlElement("col_xsl")]
        public int col_xsl { get; set; } = 12;

        [DBColumnSchema]
        [XmlElement("col_sm")]
        public int col_sm { get; set; } = 12;

        [DBColumnSchema]
        [XmlElement("col_md")]
        public int col_md { get; set; } = 12;
        #endregion

        #region PROPERTIES
        [XmlIgnore]
        public override long ID => tileStyleID;

        [XmlIgnore]
        public Resource TileStyleResource
        {
            get
            {
                // An ID of 0 means no resource. A lookup that returns null leaves the cache empty,
                // so the lookup runs again on the next read; the three properties below follow the
                // same rule.
                if (tileStyleResourceID != 0 && _TileStyleResource == null)
                {
                    _TileStyleResource = App.model.Resources.GetObjectByID(tileStyleResourceID);
                }

                return _TileStyleResource;
            }
        }

        [XmlIgnore]
        public Resource BackgroundImage
        {
            get
            {
                if (backgroundImageID != 0 && _BackgroundImage == null)
                {
                    _BackgroundImage = App.model.Resources.GetObjectByID(backgroundImageID);
                }

                return _BackgroundImage;
            }
        }

        [XmlIgnore]
        public Resource TitleBackgroundImage
        {
            get
            {
                if (titleBackgroundImageID != 0 && _TitleBackgroundImage == null)
                {
                    _TitleBackgroundImage = App.model.Resources.GetObjectByID(titleBackgroundImageID);
                }

                return _TitleBackgroundImage;
            }
        }

        [XmlIgnore]
        public Resource DescriptionBackgroundImage
        {
            get
            {
                if (descriptionBackgroundImageID != 0 && _DescriptionBackgroundImage == null)
                {
                    _DescriptionBackgroundImage = App.model.Resources.GetObjectByID(descriptionBackgroundImageID);
                }

                return _DescriptionBackgroundImage;
            }
        }
        #endregion

        public override void MergeUpdate(DBObject newObject)
        {
            //Can cast DBObject to level of actual type
            if (newObject is TileStyle other)
            {
                // The base merge runs first, then the columns are copied; the resource caches are
                // cleared last so the next read uses the new IDs.
                base.MergeUpdate(other);

                this.tileStyleID = other.tileStyleID;
                this.cssBlock = other.cssBlock;
                this.cssClassName = other.cssClassName;
                this.backgroundImageID = other.backgroundImageID;
                this.tileStyleResourceID = other.tileStyleResourceID;
                this.titleOverride = other.titleOverride;
                this.titleImageOnly = other.titleImageOnly;
                this.titleBackgroundImageID = other.titleBackgroundImageID;
                this.descriptionOverride = other.descriptionOverride;
                this.descriptionImageOnly = other.descriptionImageOnly;
                this.titleOverride = other.titleOverride;
                this.descriptionBackgroundImageID = other.descriptionBackgroundImageID;

                this.col_xs = other.col_xs;
                this.col_xsl = other.col_xsl;
                this.col_sm = other.col_sm;
                this.col_md = other.col_md;

                //Invalidate the image links, so that next time they are accessed, they are populated with the info for the new image
                _DescriptionBackgroundImage = null;
                _TitleBackgroundImage = null;
                _BackgroundImage = null;
                _TileStyleResource = null;
            }
        }

        /// <summary>
        /// Fills the placeholders in cssBlock. The padding goes in culture-invariant, so 4.5 comes
        /// out as "4.5" on every device.
        /// </summary>
        public string ParsedCSS(double intendedPadding)
        {
            // A null cssBlock starts the builder empty, so the method then returns "" rather than
            // throwing.
            var sb = new StringBuilder(cssBlock, 10000);
            string backgroundImageResourcePath = "";

            // Every occurrence is replaced, so "padding:${P}px; margin:${P}px" with 8 becomes
            // "padding:8px; margin:8px".
            sb.Replace("${P}", intendedPadding.ToString(System.Globalization.CultureInfo.InvariantCulture));

            // With no background image, or none found for its ID, "${backgroundImagePath}" is
            // replaced by an empty string rather than left in the CSS.
            if (backgroundImageID != 0 && BackgroundImage != null)
            {
                // The tick count makes the URL different on every call, so the web view fetches
                // the file again instead of reusing a cached copy.
                backgroundImageResourcePath = $"'{BackgroundImage.FilePath}?{DateTime.UtcNow.Ticks}'";
            }

            // The replacement carries its own single quotes, so "url(${backgroundImagePath})"
            // becomes "url('img/bg.png?' followed by the ticks and a closing quote)" for a
            // FilePath of img/bg.png.
            return sb.Replace("${backgroundImagePath}", backgroundImageResourcePath).ToString();
        }

        public override IEnumerable<DBObject> GetChildren()
        {
            // Yields the style resource, then the title, description and general background
            // images, skipping any that were not found.
            if (TileStyleResource != null)
            {
                yield return TileStyleResource;
            }

            if (TitleBackgroundImage != null)
            {
                yield return TitleBackgroundImage;
            }

            if (DescriptionBackgroundImage != null)
            {
                yield return DescriptionBackgroundImage;
            }

            if (BackgroundImage != null)
            {
                yield return BackgroundImage;
            }
        }
    }
}
