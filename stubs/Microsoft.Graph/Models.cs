// Stand-in for the Microsoft Graph SDK 4.x models (Microsoft.Graph): only the members this product uses.
using System;
using System.Collections.Generic;

namespace Microsoft.Graph
{
    public class Message
    {
        public string Id { get; set; }
        public string ParentFolderId { get; set; }
        public string Subject { get; set; }
        public bool? IsRead { get; set; }
        public DateTimeOffset? CreatedDateTime { get; set; }
        public DateTimeOffset? ReceivedDateTime { get; set; }
        public DateTimeOffset? SentDateTime { get; set; }
        public ItemBody Body { get; set; }
        public IEnumerable<Recipient> ToRecipients { get; set; }
    }

    public class MailFolder
    {
        public string Id { get; set; }
        public string DisplayName { get; set; }
    }

    public class Recipient
    {
        public EmailAddress EmailAddress { get; set; }
    }

    public class EmailAddress
    {
        public string Address { get; set; }
    }

    public class ItemBody
    {
        public string Content { get; set; }
        public BodyType? ContentType { get; set; }
    }

    public enum BodyType { Text, Html }

    public class Application
    {
        public string Id { get; set; }
        public string AppId { get; set; }
        public string DisplayName { get; set; }
        public string SignInAudience { get; set; }
        public IEnumerable<RequiredResourceAccess> RequiredResourceAccess { get; set; }
        public PublicClientApplication PublicClient { get; set; }
    }

    public class RequiredResourceAccess
    {
        public string ResourceAppId { get; set; }
        public IEnumerable<ResourceAccess> ResourceAccess { get; set; }
    }

    public class ResourceAccess
    {
        public Guid? Id { get; set; }
        public string Type { get; set; }
    }

    public class PublicClientApplication
    {
        public IEnumerable<string> RedirectUris { get; set; }
    }

    public class PasswordCredential
    {
        public string DisplayName { get; set; }
        public string SecretText { get; set; }
    }
}
