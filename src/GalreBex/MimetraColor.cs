/*
 * Maps a color record to the "color" table and XML, and parses its hex text into a MAUI Color as
 * soon as the text is assigned. A parse failure is logged and recorded in ParseFailed instead of
 * being thrown, and AsColor returns the last color that parsed. MergeUpdate copies the ID and hex
 * value through the same setter, and the record reports no child objects.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Maui.Graphics;
using System.Xml.Serialization;

namespace GalreBex
{
    [DBTableSchema("color")]
    [XmlRoot("color")]
    public class MimetraColor:DBObject
    {
        /// <summary>
        /// Backing text for hexValue, stored even when it fails to parse.
        /// </summary>
        private string _hexValue;
        /// <summary>
        /// Set to true by a failed parse in the hexValue setter and read by MergeUpdate; excluded
        /// from XML.
        /// </summary>
        [XmlIgnore]
        public bool ParseFailed = false;

        [XmlIgnore]
        public override long ID => colorID;

        #region DB COLUMNS
        [DBColumnSchema(true)]
        [XmlElement("colorID")]
        public long colorID { get; set; }

        [DBColumnSchema]
        [XmlElement("name")]
        public string name { get; set; }

        [DBColumnSchema]
        [XmlElement("hexValue")]
        public string hexValue {
            get 
            {
                return _hexValue;
            }
            set
            {
                try
                {
                    // The text is stored before parsing, so after a failure hexValue holds the bad
                    // text while XFColor keeps its earlier value (the default for a new object).
                    _hexValue = value;
                    XFColor = Microsoft.Maui.Graphics.Color.FromArgb(value);
                }
                catch (Exception ex)
                {
                    Logger.Error(ex, "MimetraColor->SetHexValue(hexValue = " + value + "): Has failed during parse. Please check database entry for this color.");
                    ParseFailed = true;
                }
            }
        }

        /// <summary>
        /// Parsed form of hexValue, reachable only through AsColor.
        /// </summary>
        [XmlIgnore]
        private Microsoft.Maui.Graphics.Color XFColor { get; set; }

        public Microsoft.Maui.Graphics.Color AsColor()
        {
            return XFColor;
        }
        #endregion

        public override void MergeUpdate(DBObject newObject)
        {
            if (newObject is MimetraColor other)
            {
                base.MergeUpdate(other);

                // Only the ID and hex value are copied here; name is left as it was.
                this.colorID = other.colorID;
                // The setter parses and logs failures; the next line parses again only when no
                // parse has failed, so a bad hex value does not throw out of MergeUpdate.
                this.hexValue = other.hexValue;
                if (!ParseFailed) XFColor = Microsoft.Maui.Graphics.Color.FromArgb(hexValue);
            }
        }

        /// <summary>
        /// A color references no other records, so the child list is always empty.
        /// </summary>
        public override IEnumerable<DBObject> GetChildren()
        {
            return Enumerable.Empty<DBObject>();
        }
    }

}
