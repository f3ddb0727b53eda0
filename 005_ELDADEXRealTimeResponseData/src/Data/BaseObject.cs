using System;
using System.Runtime.Serialization;

namespace ELDADEXRealTimeResponseData.Data
{
    /// <summary>
    /// Common base of the configuration classes.
    /// </summary>
    [Serializable]
    [DataContract]
    public class BaseObject
    {
    }
}
