using System.Reflection;
using System.Xml;
using System.Xml.Serialization;

namespace GalreBex
{
    /// <summary>
    /// Something that has files to download, directly or through its children.
    /// </summary>
    public interface IDownloadable
    {
        Task DownloadResources(bool realTime = false);
        IEnumerable<IDownloadable> GetDownloadables();
    }

    /// <summary>
    /// A record of the content model: one row of its table, one element of the server's XML.
    /// </summary>
    public abstract class DBObject : IDownloadable
    {
        [XmlIgnore]
        public abstract long ID { get; }

        [DBColumnSchema]
        [XmlElement("dateTimeCreated")]
        public string dateTimeCreated { get; set; }

        [DBColumnSchema]
        [XmlElement("dateTimeModified")]
        public string dateTimeModified { get; set; }

        /// <summary>
        /// Elements the server sent that no property maps; they become extra columns.
        /// </summary>
        [XmlAnyElement]
        public XmlElement[] UnknownElements { get; set; }

        protected DBObject() { }

        public virtual void MergeUpdate(DBObject newObject)
        {
            dateTimeCreated = newObject.dateTimeCreated;
            dateTimeModified = newObject.dateTimeModified;
            UnknownElements = newObject.UnknownElements;
        }

        /// <summary>
        /// The records this one needs to be shown; entries may be null.
        /// </summary>
        public abstract IEnumerable<DBObject> GetChildren();

        public virtual IEnumerable<IDownloadable> GetDownloadables()
        {
            return GetChildren().Where(c => c != null);
        }

        public virtual Task DownloadResources(bool realTime = false)
        {
            return Task.WhenAll(TreeUtil.GetDownloadPriorityList(this, 1).Select(r => r.DownloadResources(realTime)));
        }

        public static PropertyInfo GetPropertyInfo<T>(string name)
        {
            return typeof(T).GetProperty(name);
        }
    }
}
