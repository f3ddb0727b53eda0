// Stand-in for the Microsoft Graph SDK 4.x request builders (Microsoft.Graph): only the calls this product makes,
// served from the mailbox store on disk (MailboxStore.cs; root in MAILBOX_STORE) and, for app registrations, from memory.
// Sign-in is not rebuilt: the stand-in asks no token of the authentication provider.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using MailboxStore;

namespace Microsoft.Graph
{
    public class DelegateAuthenticationProvider
    {
        public DelegateAuthenticationProvider(Func<HttpRequestMessage, Task> authenticateRequestAsyncDelegate) { }
    }

    public class ServiceException : Exception
    {
        public ServiceException(HttpStatusCode statusCode, string code, string message, Exception innerException = null)
            : base($"Code: {code}\r\nMessage: {message}", innerException) { StatusCode = statusCode; }

        public HttpStatusCode StatusCode { get; }
    }

    public class GraphServiceClient
    {
        private static readonly ConcurrentDictionary<Guid, Application> Registrations = new ConcurrentDictionary<Guid, Application>();

        /// <summary>
        /// Both arguments are ignored, so no request is sent over HTTP, while the real client
        /// authenticates and sends each request through them.
        /// </summary>
        public GraphServiceClient(DelegateAuthenticationProvider authenticationProvider, object httpProvider = null) { }

        public CollectionRequestBuilder<UserRequestBuilder> Users => new CollectionRequestBuilder<UserRequestBuilder>(id => new UserRequestBuilder(id));

        public ApplicationsRequestBuilder Applications => new ApplicationsRequestBuilder();

        // One request: an unreachable store fails as a connection error, a missing item with 404.
        internal static Task<T> Run<T>(Func<T> work)
        {
            // The work runs at once on the calling thread and a completed or faulted task is
            // returned, while the real SDK awaits an HTTP round trip.
            try { _ = Store.Root; }
            catch (Exception e) { return Task.FromException<T>(new ServiceException(HttpStatusCode.ServiceUnavailable, "generalException", "An error occurred sending the request.", e)); }
            try { return Task.FromResult(work()); }
            catch (Exception e) when (e is DirectoryNotFoundException || e is FileNotFoundException) { return Task.FromException<T>(NotFound("ErrorItemNotFound", e)); }
            catch (Exception e) { return Task.FromException<T>(e); }
        }

        internal static ServiceException NotFound(string code, Exception inner = null) =>
            new ServiceException(HttpStatusCode.NotFound, code, "The specified object was not found in the store.", inner);

        internal static Application Add(Application application)
        {
            // Only the display name, sign-in audience, resource access and public-client settings
            // are copied, with fresh ids, and any other property sent is dropped, whereas Graph
            // keeps what it was sent.
            var added = new Application { Id = Guid.NewGuid().ToString(), AppId = Guid.NewGuid().ToString(), DisplayName = application.DisplayName, SignInAudience = application.SignInAudience, RequiredResourceAccess = application.RequiredResourceAccess, PublicClient = application.PublicClient };
            Registrations[Guid.Parse(added.Id)] = added;
            return added;
        }

        internal static PasswordCredential AddPassword(string applicationId, PasswordCredential credential)
        {
            if (!Guid.TryParse(applicationId, out Guid id) || !Registrations.ContainsKey(id)) throw NotFound("Request_ResourceNotFound");
            byte[] secret = new byte[30];
            using (var random = RandomNumberGenerator.Create()) random.GetBytes(secret);
            // Only the display name and the secret text are filled in. The key id, hint and
            // validity dates that Graph returns stay unset, and any requested end date is ignored.
            return new PasswordCredential { DisplayName = credential?.DisplayName, SecretText = Convert.ToBase64String(secret) };
        }
    }

    public class CollectionRequestBuilder<T>
    {
        private readonly Func<string, T> item;
        internal CollectionRequestBuilder(Func<string, T> item) { this.item = item; }
        public T this[string id] => item(id);
    }

    public class UserRequestBuilder
    {
        /// <summary>
        /// Only this one filter form is understood here. Any other OData filter, or a request with
        /// no filter at all, fails with 400, while Graph evaluates the filter or lists the
        /// messages.
        /// </summary>
        private static readonly Regex IdFilter = new Regex(@"^\s*internetMessageId\s+eq\s+'((?:[^']|'')*)'\s*$", RegexOptions.IgnoreCase);
        private readonly string user;

        internal UserRequestBuilder(string user) { this.user = user; }

        public UserMessagesRequestBuilder Messages => new UserMessagesRequestBuilder(this);

        public CollectionRequestBuilder<MailFolderRequestBuilder> MailFolders => new CollectionRequestBuilder<MailFolderRequestBuilder>(id => new MailFolderRequestBuilder(this, id));

        public PostRequestBuilder<object> SendMail(Message message, bool? saveToSentItems = null) => new PostRequestBuilder<object>(() =>
        {
            string[] to = (message.ToRecipients ?? Enumerable.Empty<Recipient>()).Select(r => r?.EmailAddress?.Address).Where(a => !string.IsNullOrWhiteSpace(a)).ToArray();
            _ = Mailbox;
            if (to.Length == 0) throw new ServiceException(HttpStatusCode.BadRequest, "ErrorInvalidRecipients", "At least one recipient is not valid.");
            Store.Send(user, to, message.Subject, message.Body?.Content, message.Body?.ContentType == BodyType.Html, saveToSentItems != false);
            return null;
        });

        private string Mailbox => Store.MailboxExists(user) ? Path.GetFullPath(Store.MailboxPath(user)) : throw new ServiceException(HttpStatusCode.NotFound, "ErrorInvalidUser", $"The requested user '{user}' is invalid.");

        // A path given by id must lie in this mailbox.
        private string FromId(string id)
        {
            string mailbox = Mailbox, path;
            try { path = Path.GetFullPath(Store.PathFromId(id)); }
            catch (Exception e) when (e is FormatException || e is ArgumentException) { throw new ServiceException(HttpStatusCode.BadRequest, "ErrorInvalidIdMalformed", "Id is malformed.", e); }
            return path == mailbox || path.StartsWith(mailbox + Path.DirectorySeparatorChar) ? path : throw GraphServiceClient.NotFound("ErrorItemNotFound");
        }

        // A well-known name or a folder id; null for a well-known folder the mailbox lacks, if allowed.
        internal string Folder(string idOrName, bool lackingIsNull = false)
        {
            if (Store.WellKnownFolders.TryGetValue(idOrName ?? "", out string name))
            {
                _ = Mailbox;
                try { return Store.FolderPath(user, name); }
                catch (DirectoryNotFoundException) when (lackingIsNull) { return null; }
            }
            string path = FromId(idOrName);
            return Directory.Exists(path) ? path : throw GraphServiceClient.NotFound("ErrorItemNotFound");
        }

        internal StoredMessage Message(string id) => Store.Load(FromId(id));

        internal List<Message> Find(string filter)
        {
            _ = Mailbox;
            Match match = IdFilter.Match(filter ?? "");
            if (!match.Success) throw new ServiceException(HttpStatusCode.BadRequest, "ErrorInvalidUrlQueryFilter", "The query filter contains one or more invalid nodes.");
            return Store.FindByMessageId(user, match.Groups[1].Value.Replace("''", "'")).Select(ToMessage).ToList();
        }

        internal static Message ToMessage(StoredMessage m) => new Message
        { Id = m.Id, ParentFolderId = Store.FolderId(m.FolderPath), Subject = m.Subject, IsRead = m.IsRead, CreatedDateTime = m.Created, ReceivedDateTime = m.Created, SentDateTime = m.Date };

        internal static MailFolder ToFolder(string path) =>
            path == null ? null : new MailFolder { Id = Store.FolderId(path), DisplayName = Store.RelativeFolder(path) == "" ? "Top of Information Store" : Path.GetFileName(path) };
    }

    public class UserMessagesRequestBuilder
    {
        private readonly UserRequestBuilder user;
        internal UserMessagesRequestBuilder(UserRequestBuilder user) { this.user = user; }
        public UserMessagesRequest Request() => new UserMessagesRequest(user);
        public MessageRequestBuilder this[string id] => new MessageRequestBuilder(user, id);
    }

    public class UserMessagesRequest
    {
        private readonly UserRequestBuilder user;
        private string filter;
        internal UserMessagesRequest(UserRequestBuilder user) { this.user = user; }
        public UserMessagesRequest Filter(string value) { filter = value; return this; }
        public Task<List<Message>> GetAsync() => GraphServiceClient.Run(() => user.Find(filter));
    }

    public class MessageRequestBuilder
    {
        private readonly UserRequestBuilder user;
        private readonly string id;
        internal MessageRequestBuilder(UserRequestBuilder user, string id) { this.user = user; this.id = id; }
        public MessageRequest Request() => new MessageRequest(user, id);
        public PostRequestBuilder<Message> Move(string destinationId) =>
            new PostRequestBuilder<Message>(() => UserRequestBuilder.ToMessage(user.Message(id).MoveTo(user.Folder(destinationId))));
    }

    public class MessageRequest
    {
        private readonly UserRequestBuilder user;
        private readonly string id;
        internal MessageRequest(UserRequestBuilder user, string id) { this.user = user; this.id = id; }

        // Of the message's properties only the read state is written back.
        public Task<Message> UpdateAsync(Message message) => GraphServiceClient.Run(() =>
        {
            StoredMessage stored = user.Message(id);
            if (message?.IsRead != null) stored.SetRead(message.IsRead.Value);
            return UserRequestBuilder.ToMessage(user.Message(id));
        });

        public Task DeleteAsync() => GraphServiceClient.Run<object>(() => { user.Message(id).Delete(); return null; });
    }

    public class MailFolderRequestBuilder
    {
        private readonly UserRequestBuilder user;
        private readonly string id;
        internal MailFolderRequestBuilder(UserRequestBuilder user, string id) { this.user = user; this.id = id; }
        public GetRequest<MailFolder> Request() => new GetRequest<MailFolder>(() => UserRequestBuilder.ToFolder(user.Folder(id, true)));
        public GetRequestBuilder<MailFolderChildFoldersCollectionPage> ChildFolders => new GetRequestBuilder<MailFolderChildFoldersCollectionPage>(() => MailFolderChildFoldersCollectionPage.Get(user, id, 0));
        public CollectionRequestBuilder<MessageRequestBuilder> Messages => new CollectionRequestBuilder<MessageRequestBuilder>(message => new MessageRequestBuilder(user, message));
    }

    // One page of child folders: Graph pages them, 10 a page by default; NextPageRequest is null on the last page.
    public class MailFolderChildFoldersCollectionPage : List<MailFolder>
    {
        private const int PageSize = 10;
        public GetRequest<MailFolderChildFoldersCollectionPage> NextPageRequest { get; private set; }

        internal static MailFolderChildFoldersCollectionPage Get(UserRequestBuilder user, string id, int skip)
        {
            string[] all = Store.ChildFolders(user.Folder(id));
            var page = new MailFolderChildFoldersCollectionPage();
            page.AddRange(all.Skip(skip).Take(PageSize).Select(UserRequestBuilder.ToFolder));
            if (all.Length > skip + PageSize) page.NextPageRequest = new GetRequest<MailFolderChildFoldersCollectionPage>(() => Get(user, id, skip + PageSize));
            return page;
        }
    }

    public class ApplicationsRequestBuilder
    {
        public ApplicationsRequest Request() => new ApplicationsRequest();
        public ApplicationRequestBuilder this[string id] => new ApplicationRequestBuilder(id);
    }

    public class ApplicationsRequest
    {
        public Task<Application> AddAsync(Application application) => Task.FromResult(GraphServiceClient.Add(application));
    }

    public class ApplicationRequestBuilder
    {
        private readonly string id;
        internal ApplicationRequestBuilder(string id) { this.id = id; }
        public PostRequestBuilder<PasswordCredential> AddPassword(PasswordCredential passwordCredential) =>
            new PostRequestBuilder<PasswordCredential>(() => GraphServiceClient.AddPassword(id, passwordCredential));
    }

    public class GetRequestBuilder<T>
    {
        private readonly Func<T> work;
        internal GetRequestBuilder(Func<T> work) { this.work = work; }
        public GetRequest<T> Request() => new GetRequest<T>(work);
    }

    public class GetRequest<T>
    {
        private readonly Func<T> work;
        internal GetRequest(Func<T> work) { this.work = work; }
        public Task<T> GetAsync() => GraphServiceClient.Run(work);
    }

    public class PostRequestBuilder<T>
    {
        private readonly Func<T> work;
        internal PostRequestBuilder(Func<T> work) { this.work = work; }
        public PostRequest<T> Request() => new PostRequest<T>(work);
    }

    public class PostRequest<T>
    {
        private readonly Func<T> work;
        internal PostRequest(Func<T> work) { this.work = work; }
        public Task<T> PostAsync() => GraphServiceClient.Run(work);
    }
}
