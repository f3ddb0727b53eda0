// Stand-in for the EWS Managed API (Microsoft.Exchange.WebServices.Data): the service binding, credentials,
// enums and exceptions the project calls, served from the mailbox store on disk (MailboxStore.Store).
// Sign-in is not rebuilt: the credential user must own a mailbox in the store, the password is not checked.
using System;
using System.IO;
using System.Linq;
using System.Net;
using MailboxStore;

namespace Microsoft.Exchange.WebServices.Data
{
    public enum ExchangeVersion { Exchange2007_SP1 = 0, Exchange2010 = 1, Exchange2010_SP1 = 2, Exchange2010_SP2 = 3, Exchange2013 = 4, Exchange2013_SP1 = 5 }
    public enum WellKnownFolderName { DeletedItems = 2, Drafts = 3, Inbox = 4, MsgFolderRoot = 10, JunkEmail = 13 }
    public enum FolderTraversal { Shallow, Deep }
    public enum DeleteMode { HardDelete, MoveToDeletedItems }
    public enum ConflictResolutionMode { AlwaysOverwrite }
    public enum BodyType { HTML }
    public enum BasePropertySet { IdOnly, FirstClassProperties }
    public enum MapiPropertyType { String }
    public enum ContainmentMode { ExactPhrase }
    public enum ComparisonMode { IgnoreCase }
    public enum ServiceError { ErrorNonExistentMailbox, ErrorFolderNotFound, ErrorItemNotFound }

    public delegate bool AutodiscoverRedirectionUrlValidationCallback(string redirectionUrl);

    public abstract class ExchangeCredentials { }

    public class WebCredentials : ExchangeCredentials
    {
        internal string User { get; }
        public WebCredentials(string username, string password) { User = username; }
    }

    public class ServiceRequestException : Exception
    {
        public ServiceRequestException(string message, Exception innerException = null) : base(message, innerException) { }
    }

    public class ServiceResponseException : Exception
    {
        public ServiceError ErrorCode { get; }
        public ServiceResponseException(ServiceError error, string message) : base(message) { ErrorCode = error; }
    }

    public class AutodiscoverLocalException : Exception
    {
        public AutodiscoverLocalException(string message) : base(message) { }
    }

    public class ServiceConnectionException : Exception
    {
        public ServiceConnectionException(string message, Exception innerException) : base(message, innerException) { }
    }

    public class Mailbox
    {
        public string Address { get; }
        public Mailbox(string smtpAddress) { Address = smtpAddress; }
    }

    public class ExchangeService
    {
        public ExchangeVersion RequestedServerVersion { get; }
        public ExchangeCredentials Credentials { get; set; }
        public Uri Url { get; set; }
        /// <summary>
        /// No request in this stub goes through this proxy, while the real ExchangeService sends
        /// its HTTP requests through it.
        /// </summary>
        public IWebProxy WebProxy { get; set; }

        /// <summary>
        /// The requested version is only stored here, while the real service also uses it to shape
        /// each request it sends.
        /// </summary>
        public ExchangeService(ExchangeVersion requestedServerVersion) { RequestedServerVersion = requestedServerVersion; }

        // The mailbox's folder in the store stands for the server the address leads to.
        public void AutodiscoverUrl(string emailAddress, AutodiscoverRedirectionUrlValidationCallback validateRedirectionUrlCallback)
        {
            // The redirection callback is never called and no Autodiscover lookup is made, unlike
            // the real AutodiscoverUrl, which asks the callback before it follows a redirect.
            try { Url = new Uri(Store.MailboxPath(emailAddress)); }
            catch (Exception) { throw new AutodiscoverLocalException("The Autodiscover service couldn't be located."); }
        }

        // Every request: the store must be reachable and the credential user known to it.
        internal string CheckRequest()
        {
            try { _ = Store.Root; }
            catch (Exception ex) { throw new ServiceRequestException("The request failed. Unable to connect to the remote server", ex); }
            string user = (Credentials as WebCredentials)?.User;
            if (!Store.MailboxExists(user)) throw new ServiceRequestException("The request failed. The remote server returned an error: (401) Unauthorized.");
            return user;
        }

        internal string FolderPath(FolderId id)
        {
            string user = CheckRequest();
            if (id.UniqueId != null)
            {
                string path = null;
                try { path = Store.PathFromId(id.UniqueId); } catch (FormatException) { }
                return path != null && Directory.Exists(path) ? path : throw new ServiceResponseException(ServiceError.ErrorFolderNotFound, "The specified folder could not be found in the store.");
            }
            string address = id.Mailbox?.Address ?? user;
            if (!Store.MailboxExists(address)) throw new ServiceResponseException(ServiceError.ErrorNonExistentMailbox, $"The SMTP address has no mailbox associated with it: {address}");
            try { return Store.FolderPath(address, Store.WellKnownFolders[id.FolderName.Value.ToString()]); }
            catch (DirectoryNotFoundException) { throw new ServiceResponseException(ServiceError.ErrorFolderNotFound, "The specified folder could not be found in the store."); }
        }

        public FindFoldersResults FindFolders(FolderId parentFolderId, FolderView view) => FindFolders(FolderPath(parentFolderId), null, view);

        internal FindFoldersResults FindFolders(string parentPath, SearchFilter filter, FolderView view)
        {
            string[] paths = view.Traversal == FolderTraversal.Deep ? Store.AllFolders(parentPath) : Store.ChildFolders(parentPath);
            return new FindFoldersResults(paths.Select(p => new Folder(this, p, view.PropertySet))
                .Where(f => filter == null || filter.Matches(f.Value)).Take(view.PageSize));
        }

        public FindItemsResults<Item> FindItems(FolderId parentFolderId, SearchFilter searchFilter, ItemView view) =>
            new FindItemsResults<Item>(Store.Messages(FolderPath(parentFolderId)).Select(m => (Item)new EmailMessage(this, m))
                .Where(i => searchFilter.Matches(i.Value)).Take(view.PageSize));
    }
}
