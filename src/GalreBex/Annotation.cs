/*
 * Wraps an annotation whose content lives in a parsed JSON object: the json column parses into
 * that object and serializes back out, and deleted, Text and Quote read keys from it. Server
 * tokens enter through the JToken constructor and later copies through MergeUpdate, both with
 * mutation tracking suppressed, and the owning Tile is looked up by UUID on first use.
 */
using System;
using SQLite;
using System.Xml.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace GalreBex
{
	[DBTableSchema("annotation")]
	[XmlRoot ("annotation")]
	[JsonObject("annotation")]
	public class Annotation : MutableDBObject
	{
		Tile _Tile;

		[DBColumnSchema (primaryKey: true)]
		[XmlElement ("annotationID")]
		[JsonProperty("annotationID")]
		public long annotationID { get; set; }

		JObject jsonObj { get; set; }

		[DBColumnSchema]
		[XmlElement ("json")]
		[JsonProperty("json")]
		public string json {
			get {
				return jsonObj.ToString ();
			}
			set {
				jsonObj = JObject.Parse (value);					
				PersistMutations ();
			}
		}

		[DBColumnSchema]
		[JsonProperty ("deleted")]
		[XmlElement ("deleted")]
		public override bool deleted {
			get {
				// Once JSON is loaded, its isDeleted key decides the value, and a missing key
				// converts to false; the setter writes both the base flag and the JSON so they
				// agree.
				return jsonObj != null ? Convert.ToBoolean(jsonObj ["isDeleted"]) : base.deleted;
			}
			set {
				base.deleted = value;
				if (jsonObj != null) jsonObj ["isDeleted"] = value;
			}
		}

		[XmlIgnore]
		[JsonIgnore]
		public string Text {
			get { return jsonObj ["text"]?.Value<string> () ?? ""; }
		}

		[XmlIgnore]
		[JsonIgnore]
		public string SearchableString {
			get {
				return $"{Text}|{Quote}";
			}
		}

		[XmlIgnore]
		[JsonIgnore]
		public string Quote {
			get { return jsonObj ["quote"]?.Value<string> () ?? ""; }
		}

		[XmlIgnore]
		[JsonIgnore]
		static readonly Regex QuoteCleaner = new Regex (@"\s{2,}");

		[XmlIgnore]
		[JsonIgnore]
		public string CleanedQuote {
			get { return QuoteCleaner.Replace (jsonObj ["quote"]?.Value<string> () ?? "", " "); }
		}

		[DBColumnSchema]
		[XmlElement("tileUUID")]
		[JsonProperty("tileUUID")]
		public string tileUUID {
			get;
			set;
		}

		[JsonIgnore]
		[XmlIgnore]
		public string KeyName {
			get {
				return "annotator.offline/annotation." + annotationID;
			}
		}
		[XmlIgnore]
		[JsonIgnore]
		public override long ID {
			get {
				return annotationID;
			}
		}

		[JsonIgnore]
		[XmlIgnore]
		public Tile Tile {
			get {
				if (_Tile == null) {
					_Tile = App.model.Tiles.GetTileByUUID (tileUUID);
				}
				return _Tile;
			}
		}

		public Annotation ()
		{
		}

		public Annotation (JToken jsObj)
		{
			// Mutations are suppressed while the fields are filled, so building the object from a
			// server token is not recorded as an edit.
			SuppressMutations = true;
			synced = false;
			jsonObj = (JObject)jsObj;
			annotationID = jsObj ["annotationID"].ToObject<long> ();
			tileUUID = jsObj ["tileUUID"].ToString ();
			dateTimeCreated = DateUtil.ServerNowString;
			dateTimeModified = dateTimeCreated;
			SuppressMutations = false;
		}

		public override void MergeUpdate (DBObject newObject)
		{
			var newAnnotation = newObject as Annotation;
			if (newAnnotation != null) {
				SuppressMutations = true;
				base.MergeUpdate (newAnnotation);
				annotationID = newAnnotation.annotationID;
				// json is assigned before deleted because it replaces jsonObj; the deleted setter
				// then writes isDeleted into the new object instead of one about to be discarded.
				json = newAnnotation.json;
				deleted = newAnnotation.deleted;
				tileUUID = newAnnotation.tileUUID;
				_Tile = null;
				SuppressMutations = false;
			}
		}

		public override IEnumerable<DBObject> GetChildren ()
		{
			// Yields Tile even when the UUID lookup found nothing.
			yield return Tile;
		}
	}

}
