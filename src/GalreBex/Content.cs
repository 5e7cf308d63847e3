/*
 * Describes a content item and its blob file. BlobResource is fetched by blobResourceID on first
 * use and cached, and FilePath reads through it. MergeUpdate copies the server fields and drops
 * the cached resource, so the next access reloads it by the new ID.
 */
using SQLite;
using System.Xml.Serialization;
using System.Collections.Generic;

namespace GalreBex
{
	[DBTableSchema("content")]
	[XmlRoot("content")]
	public class Content : DBObject, IDownloadable 
	{
		Resource _BlobResource;

		[DBColumnSchema (primaryKey:true)]
		[XmlElement("contentID")]
		public long contentID { get; set; }

		[DBColumnSchema]
		[XmlElement("title")]
		public string title { get; set; }

		[DBColumnSchema]
		[XmlElement("blobResourceID")]
		public long blobResourceID { get; set; }

		[DBColumnSchema]
		[XmlElement("uuid")]
		public string uuid { get; set; }



		[XmlIgnore]
		public override long ID {
			get {
				return contentID;
			}
		}

		[XmlIgnore]
		public string FilePath {
			get {
				return BlobResource.FilePath;
			}
		}
	
		[XmlIgnore]
		public Resource BlobResource {
			
			get{
				// An ID of 0 means no blob, so no lookup is made and BlobResource stays null
				// unless it is assigned directly.
				if (blobResourceID != 0 && _BlobResource == null) {
					_BlobResource = App.model.Resources.GetObjectByID (blobResourceID, false);
				}
				return _BlobResource;
			}
			set {
				_BlobResource = value;
			}
		}

		public override void MergeUpdate(DBObject newObject)
		{
			var newContent = newObject as Content;
			if (newContent != null) {
				base.MergeUpdate (newContent);
				contentID = newContent.contentID;
				blobResourceID = newContent.blobResourceID;
				title = newContent.title;
				uuid = newContent.uuid;
				_BlobResource = null;
			}
		}

		public override IEnumerable<DBObject> GetChildren ()
		{
			// Yields nothing when there is no resource.
			if (BlobResource != null) 
				yield return BlobResource;
		}

	}
}
