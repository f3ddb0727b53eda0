using System;
using System.Runtime.Serialization;
using System.Xml.Serialization;

namespace ELDADEXRealTimeResponseData
{
    /// <summary>
    /// Base of the data classes: a setter that changes a value calls OnContentChanged, which marks
    /// the object as changed until HasChanged is reset.
    /// </summary>
    [Serializable]
    [DataContract]
    public class DataObject
    {
        [XmlIgnore]
        [IgnoreDataMember]
        public bool HasChanged { get; set; }

        protected virtual void OnContentChanged(HasChangedEventArgs e)
        {
            HasChanged = true;
        }
    }

    public class HasChangedEventArgs : EventArgs
    {
        public object ChangedObject { get; }

        public HasChangedEventArgs(object changedObject)
        {
            ChangedObject = changedObject;
        }
    }
}
