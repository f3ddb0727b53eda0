// Stand-in for the EWS Managed API (Microsoft.Exchange.WebServices.Data): items and e-mail messages the project
// calls, each a .eml file of the mailbox store on disk; sending delivers into the store.
using System;
using System.Collections.Generic;
using System.IO;
using MailboxStore;

namespace Microsoft.Exchange.WebServices.Data
{
    public class MessageBody
    {
        public BodyType BodyType { get; }
        public string Text { get; }
        public MessageBody(BodyType bodyType, string text) { BodyType = bodyType; Text = text; }
    }

    public class EmailAddressCollection : List<string> { }

    public class Item
    {
        protected readonly ExchangeService service;
        internal StoredMessage Stored { get; private set; }

        internal Item(ExchangeService service, StoredMessage stored) { this.service = service; Stored = stored; }

        public string Subject { get; set; }
        public MessageBody Body { get; set; }
        public DateTime DateTimeCreated => Stored.Created;
        public DateTime DateTimeReceived => Stored.Created;
        public DateTime DateTimeSent => Stored.Date;
        // The store changes no message's content (the read state is no modification); a new message is not yet sent.
        public bool IsUnmodified => Stored != null;
        public FolderId ParentFolderId => Stored == null ? null : new FolderId(Store.FolderId(Stored.FolderPath));

        internal object Value(PropertyDefinitionBase property) => property == EmailMessageSchema.InternetMessageId ? Stored.MessageId : null;

        // Every request on a stored item finds it again in the store first.
        private protected StoredMessage Current()
        {
            service.CheckRequest();
            if (Stored == null || !File.Exists(Stored.FilePath)) throw new ServiceResponseException(ServiceError.ErrorItemNotFound, "The specified object was not found in the store.");
            return Stored;
        }

        public void Delete(DeleteMode deleteMode)
        {
            StoredMessage current = Current();
            if (deleteMode == DeleteMode.HardDelete) current.Delete();
            else Move(new FolderId(WellKnownFolderName.DeletedItems, new Mailbox(Store.AddressOf(current.FilePath))));
        }

        public Item Move(FolderId destinationFolderId)
        {
            StoredMessage current = Current();
            return new EmailMessage(service, current.MoveTo(service.FolderPath(destinationFolderId)));
        }

        public virtual void Update(ConflictResolutionMode conflictResolutionMode, bool suppressReadReceipts) => Current();
    }

    public class EmailMessage : Item
    {
        private bool? isRead;

        public EmailMessage(ExchangeService service) : base(service, null) { }

        internal EmailMessage(ExchangeService service, StoredMessage stored) : base(service, stored) { Subject = stored.Subject; }

        public EmailAddressCollection ToRecipients { get; } = new EmailAddressCollection();

        public bool IsRead { get => isRead ?? Stored?.IsRead ?? false; set => isRead = value; }

        public override void Update(ConflictResolutionMode conflictResolutionMode, bool suppressReadReceipts)
        {
            StoredMessage current = Current();
            if (isRead.HasValue) current.SetRead(isRead.Value);
            isRead = null;
        }

        // Sent as the credential user, a copy kept in its Sent Items.
        public void Send()
        {
            string from = service.CheckRequest();
            Store.Send(from, ToRecipients.ToArray(), Subject, Body?.Text ?? "", Body?.BodyType == BodyType.HTML, true);
        }
    }
}
