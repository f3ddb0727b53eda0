/*
 * Serialized by DataContract with the camel-case member names given here. Every member is
 * nullable, so a value the lookup did not produce stays null and is written as JSON null rather
 * than as false or a default date.
 */
using System;
using System.Runtime.Serialization;

namespace ELDADEXRealTimeResponseData
{
    /// <summary>
    /// What the mail back end found out about a reported message; kept in the job file.
    /// </summary>
    [DataContract]
    public class InternalMessageInformation
    {
        [DataMember(Name = "messageCreationTime")]
        public DateTime? MessageCreationTime { get; set; }

        [DataMember(Name = "messageReceiptTime")]
        public DateTime? MessageReceiptTime { get; set; }

        [DataMember(Name = "messageSentTime")]
        public DateTime? MessageSentTime { get; set; }

        [DataMember(Name = "messageWasModified")]
        public bool? MessageWasModified { get; set; }

        [DataMember(Name = "messageWasUnRead")]
        public bool? MessageWasUnRead { get; set; }

        [DataMember(Name = "messageSubject")]
        public string MessageSubject { get; set; }

        [DataMember(Name = "messageFoundInFolder")]
        public string MessageFoundInFolder { get; set; }

        [DataMember(Name = "messageFoundInFolderId")]
        public string MessageFoundInFolderId { get; set; }
    }
}
