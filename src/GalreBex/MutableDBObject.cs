using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using System.Xml.Serialization;

namespace GalreBex
{
    /// <summary>
    /// This is a type of DBObject that is capable of communicating "mutations" of itself to
    /// notify listeners that an important change has been made. This is used to coordinate upward
    /// syncing of objects, since push tokens are not supported.
    /// </summary>
    public abstract class MutableDBObject : DBObject
    {
        // used before the username has been obtained to prevent updating nulled states over and over
        protected bool SuppressMutations = false;

        public event EventHandler ObjectMutated;

        [DBColumnSchema]
        [JsonIgnore]
        [XmlIgnore]
        public virtual bool synced
        {
            // An ID of zero or below always reads as unsynced, whatever was stored.
            get
            {
                if (ID <= 0)
                {
                    _synced = false;
                }
                return _synced;
            }
            set
            {
                // verify that the user won't confusingly ask to save a generated ID
                if (value && ID <= 0)
                {
                    // Only objects holding a positive ID can be marked synced.
                    throw new ArgumentException("Favourite -> (setter) -> synced: Favourite cannot be synced while holding a generated (negative) ID.");
                }

                _synced = value;
            }
        }

        private bool _deleted { get; set; }

        [DBColumnSchema]
        [JsonProperty("deleted")]
        [XmlElement("deleted")]
        public virtual bool deleted
        {
            get => _deleted;
            set
            {
                _deleted = value;
                PersistMutations();
            }
        }

        private string _username { get; set; }

        [DBColumnSchema]
        [JsonProperty("username")]
        [XmlElement("username")]
        public string username
        {
            get
            {
                // Falls back to the current subscriber's Uuid on first read and keeps it, so later
                // logins do not change it.
                if(_username is null)
                    _username = GalreBex.Authentication.Subscriber.Uuid;
                return _username;
            }
            set
            {
                _username = value;
                PersistMutations();
            }
        }

        [XmlIgnore]
        [JsonIgnore]
        public bool IsAvailableToUser
        {
            // Guest rows, with empty username, are visible to anyone; other rows only to the
            // authenticated owner.
            get => string.IsNullOrEmpty(username) || (Authentication.Authenticated && (username == GalreBex.Authentication.Subscriber.Uuid));
        }

        // used to claim guest data once you log in
        public void TakeOwnership(string user)
        {
            username = user;
        }

        /// <summary>
        /// Raises an event to alert dependents that an object has been updated.
        /// </summary>
        public void PersistMutations()
        {
            if (SuppressMutations)
                return;

            // only modified if the object has been saved already
            if (!string.IsNullOrEmpty(dateTimeModified) && ID != 0)
            {
                synced = false; // objects that are changed will be out of sync with the server
                dateTimeModified = DateUtil.ServerNowString;
                // invoke the event that an object change has occured
                ObjectMutated?
                   .Invoke(this, new EventArgs());
            }
        }
            

        public override void MergeUpdate(DBObject newObject)
        {
            if (newObject is MutableDBObject mObject)
            {
                // Mutations are suppressed while merging, so the merged modification time stays
                // and no ObjectMutated is raised; the caller's setting comes back afterwards.
                var suppressMutations = SuppressMutations;
                SuppressMutations = true;
                base.MergeUpdate(mObject);

                deleted     = mObject.deleted;
                username    = mObject.username;
                synced      = mObject.synced;
                SuppressMutations = suppressMutations;
            }
        }

        public override IEnumerable<DBObject> GetChildren()
        {
            return Enumerable.Empty<DBObject>();
        }

        // inner use only
        protected bool _synced = true;
        protected MutableDBObject() { }
    }
}
