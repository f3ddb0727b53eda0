/*
 * Handles one mail job against Microsoft Graph: it builds a Graph client that authenticates with
 * client-credential tokens, finds the job's message in the recipient's mailbox by its Internet
 * message id, and records details about each hit. It then optionally marks the message read and
 * deletes it or moves it to a configured folder. ProcessMessagesAsync drives the flow, calling
 * FindMessagesAsync, SetMessageFlags, UpdateMessageAsync and MoveOrDeleteMessageAsync in that
 * order for each found message, while GetFolderAsync resolves a move target by walking folder
 * names down from a well-known base folder. Every step first calls ConnectIf, which builds the
 * client only while ConnectionEstablished is false. In log-only rule mode the Graph writes are
 * skipped, but the same logging and job flags are produced, and SendMailAsync sends HTML
 * notifications from a configured sender mailbox.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using Microsoft.Graph;
using Microsoft.Identity.Client;
using ELDADEXRealTimeResponseData;
using ELDADEXRealTimeResponseData.Config;
using QuavaNia;

namespace MicrosoftGraphIntegration
{
    /// <seealso cref="ELDADEXRealTimeResponseData.IMicrosoftExchangeApi" />
    public sealed class MessageHandler : ELDADEXRealTimeResponseData.IMicrosoftExchangeApi
    {
        private const int MAXTRYCOUNT = 10;
        private const int RETRYWAIT = 10000;

        /// <summary>
        /// Built by Connect and shared by every Graph call in the class; it stays null until
        /// Connect gets past the ExchangeServer check.
        /// </summary>
        internal GraphServiceClient Client;

        /// <summary>
        /// Supplied once by the constructor; Connect reads the ExchangeServer section for URL,
        /// tenant and credentials, and SendMailAsync reads the notification sender address from it.
        /// </summary>
        internal BaseConfig Configuration { get; private set; }

        private Logger.Logger logger;

        /// <summary>
        /// Set false at the start of each Connect and true only after the client is built;
        /// ConnectIf reads it to decide whether to build again.
        /// </summary>
        public bool ConnectionEstablished { get; private set; }

        /// <summary>
        /// Appears only inside log text, so entries from several handlers writing to one log can be
        /// told apart.
        /// </summary>
        public string CallerId { get; private set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="MessageHandler"/> class.
        /// </summary>
        /// <param name="configuration">The configuration.</param>
        /// <param name="callerId">The caller identifier.</param>
        public MessageHandler(BaseConfig configuration, string callerId = "")
        {
            logger = Logger.Logger.GetLog();
            Configuration = configuration;
            CallerId = callerId;
            // Connect runs here, so an exception while building the authentication objects escapes
            // the constructor, while a missing ExchangeServer section leaves an instance whose
            // ConnectionEstablished is false.
            Connect();
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="MessageHandler"/> class.
        /// </summary>
        public MessageHandler()
        {
        }

        /// <summary>
        /// Connects to the Graph API.
        /// </summary>
        private void Connect()
        {
            ConnectionEstablished = false;

            // Without an ExchangeServer section the method returns with ConnectionEstablished
            // false, which sends every ConnectIf caller into its no-connection branch.
            if (Configuration.ELDADEXConfiguration.ExchangeServer is null)
                return;

            // The loop ends either by setting ConnectionEstablished after the client is built or
            // by an exception leaving through the rethrowing catch blocks, so it does not spin.
            while (!ConnectionEstablished)
            {
                try
                {
                    // The .default scope asks for the application permissions already granted to
                    // the app registration, which is what the client-credential flow requires.
                    var scopes = new[]
                    {
                        "https://graph.microsoft.com/.default"
                    };

                    var authority = (string.IsNullOrWhiteSpace(Configuration?.ELDADEXConfiguration?.ExchangeServer?.Url) ? "https://login.microsoftonline.com/{tenantId}" : Configuration?.ELDADEXConfiguration?.ExchangeServer?.Url)
                        .Replace("{tenantId}", Configuration?.ELDADEXConfiguration?.ExchangeServer?.Tenant);

                    logger.Trace($"Function[ConnectToGraph/{CallerId}] Using version: {Configuration.ELDADEXConfiguration.ExchangeServer.Version}");
                    logger.Trace($"Function[ConnectToGraph/{CallerId}] User Id: {Configuration.ELDADEXConfiguration.ExchangeServer.Credential.DecryptedId}");
                    logger.Debug($"Function[ConnectToGraph/{CallerId}] Authority Uri: {authority}");
                    // Building the MSAL application and the Graph client does not contact the
                    // service, so reaching "Connection established" only means the objects exist;
                    // bad credentials or a bad tenant surface on the first Graph request.
                    var confidentialClient = ConfidentialClientApplicationBuilder
                    .Create(Configuration?.ELDADEXConfiguration?.ExchangeServer?.Credential?.DecryptedId)
                    .WithAuthority(authority, true)
                    .WithClientSecret(Configuration?.ELDADEXConfiguration?.ExchangeServer?.Credential?.DecryptedSecret)
                    .Build();


                    // The delegate runs before each Graph request and asks MSAL for an app-only
                    // token every time; MSAL's in-memory app token cache can answer repeated calls
                    // until the token nears expiry.
                    Client = new GraphServiceClient(new DelegateAuthenticationProvider(async (requestMessage) =>
                    {
                        var result = await confidentialClient
                            .AcquireTokenForClient(scopes)
                            .ExecuteAsync();

                        requestMessage.Headers.Authorization =
                            new AuthenticationHeaderValue("Bearer", result.AccessToken);

                    }));
                    logger.Info($"Function[ConnectToGraph/{CallerId}] Connection established");
                    ConnectionEstablished = true;
                }
                catch (FormatException ex)
                {
                    // FormatException gets its own log line but is rethrown like any other
                    // exception, so callers of Connect receive the original exception.
                    logger.Error(ex, $"Function[ConnectToGraph/{CallerId}] Format exception");
                    throw;
                }
                catch (Exception ex)
                {
                    logger.Error(ex, $"Function[ConnectToGraph/{CallerId}] Unhandled exception");
                    throw;
                }
            }
        }

        /// <summary>
        /// Connects if.
        /// </summary>
        /// <returns></returns>
        private bool ConnectIf()
        {
            if (!ConnectionEstablished)
                Connect();
            // True only when a client was already built or Connect has just built one.
            return ConnectionEstablished;
        }

        /// <summary>
        /// Processes the messages.
        /// </summary>
        /// <param name="jobData">The job data.</param>
        /// <returns></returns>
        public async Task<ResultSet> ProcessMessagesAsync(ELDADEXJob jobData)
        {
            ResultSet result = new ResultSet(ResultSet.ReturnCodes.OK);
            // Checked before the rule, so a job without rule data still reports a connection
            // failure first when there is no client; the third logger argument is the rule's
            // LogOnly flag, or false when RuleData is null.
            if (!ConnectIf())
            {
                logger.Error(jobData.JobId, $"Function[GraphProcessMessages/{CallerId}] No GraphAPI Connection", jobData.RuleData?.LogOnly ?? false);
                result.ReturnCode = ResultSet.ReturnCodes.ConnectionFailureGraphAPI;
                return result;
            }
            if (jobData.RuleData == null)
            {
                logger.Error(jobData.JobId, $"Function[GraphProcessMessages/{CallerId}] Missing rule", jobData.RuleData?.LogOnly ?? false);
                result.ReturnCode = ResultSet.ReturnCodes.ProcessingErrorMissingRule;
                jobData.Status = ELDADEXJob.JobStatus.DoneWithError;
                return result;
            }

            // FindMessagesAsync returns an empty list rather than null when nothing is found or
            // there is no connection, and its Graph exceptions are not caught here, so they leave
            // this method.
            var messages = await FindMessagesAsync(jobData);
            if (messages == null || messages.Count == 0)
            {
                logger.Warn(jobData.JobId, $"Function[GraphProcessMessages/{CallerId}] No messages found", jobData.RuleData.LogOnly);
                result.ReturnCode = ResultSet.ReturnCodes.ProcessingWarningNoMessages;
                // ActionResult is a flag set: each outcome is ORed in, so one job can carry
                // several outcomes at once.
                jobData.ActionResult |= ELDADEXJob.ActionResults.MessageNotFound;
                jobData.Status = ELDADEXJob.JobStatus.DoneWithWarning;
                return result;
            }

            foreach (MessageFolderModel messageFolderModel in messages)
            {
                if (messageFolderModel == null || messageFolderModel.Message == null)
                {
                    logger.Warn(jobData.JobId, $"Function[GraphProcessMessages/{CallerId}] Empty message found", jobData.RuleData.LogOnly);
                    // An empty entry is skipped when others exist; with two entries whose first is
                    // null, the second is still processed. A lone empty entry ends the job with an
                    // error.
                    if (messages.Count > 1)
                        continue;
                    result.ReturnCode = ResultSet.ReturnCodes.ProcessingErrorMissingEmailMessage;
                    jobData.ActionResult |= ELDADEXJob.ActionResults.EmptyMessageFound;
                    jobData.Status = ELDADEXJob.JobStatus.DoneWithError;
                    return result;
                }

                try
                {
                    var messageInformation = new InternalMessageInformation
                    {
                        MessageCreationTime = messageFolderModel.Message.CreatedDateTime?.DateTime,
                        MessageReceiptTime = messageFolderModel.Message.ReceivedDateTime?.DateTime,
                        MessageSentTime = messageFolderModel.Message.SentDateTime?.DateTime,
                        MessageWasModified = null,
                        MessageWasUnRead = !messageFolderModel.Message.IsRead,
                        MessageSubject = messageFolderModel.Message.Subject
                    };

                    // When the parent folder was read, its name and id are recorded.
                    if (messageFolderModel.Folder != null)
                    {
                        messageInformation.MessageFoundInFolder = messageFolderModel.Folder.DisplayName;
                        messageInformation.MessageFoundInFolderId = messageFolderModel.Folder.Id;
                    }

                    jobData.AddToMessageInformation(messageInformation);

                    // SetMessageFlags only changes the local Message object; the change reaches
                    // the mailbox through UpdateMessageAsync, which sends that object as the
                    // update body.
                    var rc = SetMessageFlags(messageFolderModel.Message, jobData);
                    if (rc) jobData.ActionResult |= ELDADEXJob.ActionResults.MessageFlagsChanged;
                    if (!jobData.RuleData.LogOnly && rc)
                        await UpdateMessageAsync(messageFolderModel.Message, jobData);
                    
                    // Runs whether or not a flag changed, so the delete or move does not depend on
                    // the read flag.
                    var deleteResult = await MoveOrDeleteMessageAsync(messageFolderModel.Message, jobData);
                    result.GetResultValuesOnError(deleteResult);
                    // The category returned for jobData.LastResult is cast straight to JobStatus,
                    // so the status is whichever JobStatus member has that number.
                    jobData.Status = (ELDADEXJob.JobStatus)ResultSet.GetResultCategory(jobData.LastResult);
                }
                catch (Exception ex)
                {
                    // The first failing message ends the whole run; messages handled earlier in
                    // the loop keep whatever Graph changes were already made.
                    logger.Error(jobData.JobId, ex, $"Function[GraphProcessMessages/{CallerId}] ", jobData.RuleData.LogOnly);
                    result.ReturnCode = ResultSet.ReturnCodes.ProcessingError;
                    result.LastException = ex;
                    jobData.Status = ELDADEXJob.JobStatus.DoneWithError;
                    return result;
                }
            }

            // Recomputed after the loop, so the status reflects LastResult as it stands after the
            // last message.
            jobData.Status = (ELDADEXJob.JobStatus)ResultSet.GetResultCategory(jobData.LastResult);
            // A run that is still OK after all messages and is in log-only mode is
            // reported as a simulation, not as a success.
            if (result.ReturnCode == ResultSet.ReturnCodes.OK && jobData.RuleData.LogOnly)
            {
                result.ReturnCode = ResultSet.ReturnCodes.ProcessedWithLogOnly;
                jobData.Status = ELDADEXJob.JobStatus.LogOnly;
            }

            return result;
        }

        /// <summary>
        /// Finds the messages.
        /// </summary>
        /// <param name="jobData">The job data.</param>
        /// <returns></returns>
        private async Task<List<MessageFolderModel>> FindMessagesAsync(ELDADEXJob jobData)
        {
            // Every exit that does not throw returns this list, possibly empty, never null.
            var result = new List<MessageFolderModel>();
            if (jobData == null || jobData.EventData == null)
            {
                logger.Error(jobData.JobId, $"Function[GraphFindMessages/{CallerId}] Error ELDADEX job or event data is missing or corrupt", jobData.RuleData.LogOnly);
                return result;
            }

            var retry = false;
            // retry is never set to true, so the body runs once; a successful lookup leaves by
            // break or return, and an exception propagates to the caller.
            do
            {
                if (ConnectIf())
                {
                    try
                    {
                        // The lookup is an OData filter on internetMessageId in the recipient's
                        // mailbox; a single quote inside the id is doubled, which is how OData
                        // escapes quotes in string literals, so a'b is sent as 'a''b'. A null
                        // MimeId yields an empty literal.
                        var messages = await Client
                                                .Users[jobData.EventData.Recipient].Messages
                                                .Request()
                                                .Filter($"internetMessageId eq '{jobData.EventData.MimeId?.Replace("'", "''")}'")
                                                .GetAsync();
                        // A lookup with no match returns the empty list without setting any
                        // ActionResult flag; the caller then marks MessageNotFound.
                        if (messages == null || messages.Count == 0)
                            return result;
                        foreach (var message in messages)
                        {
                            MessageFolderModel messageFolderModel = new MessageFolderModel { Message = message };
                            // The folder is read for its name and id. A message without
                            // ParentFolderId keeps Folder null.
                            if (!String.IsNullOrWhiteSpace(message.ParentFolderId))
                                messageFolderModel.Folder = await Client.Users[jobData.EventData.Recipient].MailFolders[message.ParentFolderId].Request().GetAsync();

                            result.Add(messageFolderModel);
                        }
                        break;  // found (no message throw if not found)
                    }
                    catch (Exception)
                    {
                        throw;
                    }
                }
                else
                    logger.Error(jobData.JobId, $"Function[GraphFindMessages/{CallerId}] No connection established", jobData.RuleData.LogOnly);

                // Only reached when ConnectIf failed, since a successful lookup breaks out and
                // exceptions propagate.
                jobData.ActionResult |= ELDADEXJob.ActionResults.ConnectionFailure;
                retry = false;
            } while (retry);
            return result;
        }

        /// <summary>
        /// Sets the message flags.
        /// </summary>
        /// <param name="message">The message.</param>
        /// <param name="jobData">The job data.</param>
        /// <returns></returns>
        private bool SetMessageFlags(Message message, ELDADEXJob jobData)
        {
            bool rc = false;
            if (ConnectIf())
            {
                // MailSettings is a flag set; only the SetReadFlag bit is examined here.
                if ((jobData.RuleData.MailSettings & MailFlags.SetReadFlag) != 0)
                {
                    // Only a message known to be unread is changed; a null IsRead or an already
                    // read message leaves rc false.
                    if (message.IsRead.HasValue)
                    {
                        if (!(bool)message.IsRead)
                        {
                            logger.Info(jobData.JobId, $"Function[GraphSetMessageFlags/{CallerId}] Id[{message?.Id}] Message is set to: IsRead = true", jobData.RuleData.LogOnly);
                            // In log-only mode the change is logged but neither made nor reported,
                            // so the caller never sends an update.
                            if (!jobData.RuleData.LogOnly)
                            {
                                message.IsRead = true;
                                rc = true;
                            }
                        }
                    }
                }
            }
            else
                logger.Error(jobData.JobId, $"Function[GraphSetMessageFlags/{CallerId}] Id[{message?.Id}] No GraphAPI Connection", jobData.RuleData.LogOnly);
            // rc is true only when IsRead was actually switched from false to true on the local
            // object.
            return rc;
        }

        /// <summary>
        /// Updates the message.
        /// </summary>
        /// <param name="message">The message.</param>
        /// <param name="jobData">The job data.</param>
        /// <returns></returns>
        private async Task<Message> UpdateMessageAsync(Message message, ELDADEXJob jobData)
        {
            Message result = null;
            // UpdateAsync sends the supplied Message object, which now carries IsRead = true, as
            // the PATCH body and returns the updated message; without a connection the result is
            // null.
            if (ConnectIf())
                result = await Client.Users[jobData.EventData.Recipient].Messages[message.Id].Request().UpdateAsync(message);
            else
                logger.Error(jobData.JobId, $"Function[GraphSetMessageFlags/{CallerId}] Id[{message?.Id}] No GraphAPI Connection", jobData.RuleData.LogOnly);
            return result;
        }

        /// <summary>
        /// Moves or delete a message.
        /// </summary>
        /// <param name="message">The message.</param>
        /// <param name="jobData">The job data.</param>
        /// <returns></returns>
        private async Task<ResultSet> MoveOrDeleteMessageAsync(Message message, ELDADEXJob jobData)
        {
            // Starts as OK; only the action rewrite and the fallback branches below change the
            // return code.
            ResultSet result = new ResultSet(ResultSet.ReturnCodes.OK);
            if (ConnectIf())
            {
                logger.Debug(jobData.JobId, $"Function[GraphMoveOrDeleteMessage/{CallerId}] Id[{message?.Id}] used rule: {jobData.RuleData.Id}", jobData.RuleData.LogOnly);
                logger.Trace(jobData.JobId, $"Function[GraphMoveOrDeleteMessage/{CallerId}] Id[{message?.Id}] used rule action: {jobData.RuleData.Action}", jobData.RuleData.LogOnly);
            }
            else
            {
                logger.Error(jobData.JobId, $"Function[GraphMoveOrDeleteMessage/{CallerId}] Id[{message?.Id}] No connection established", jobData.RuleData.LogOnly);
                jobData.ActionResult |= ELDADEXJob.ActionResults.ConnectionFailure;
                result.ReturnCode = ResultSet.ReturnCodes.ConnectionFailureGraphAPI;
                return result;
            }

            // The range test depends on the declared order of Actions: only values from
            // Delete through MoveToFolder are handled below. Anything outside it
            // is rewritten to a root-folder move with JunkEmail, and the rule data is changed in
            // place, so later messages of the same job see the rewritten action.
            if (jobData.RuleData.Action < Actions.Delete || jobData.RuleData.Action > Actions.MoveToFolder)
            {
                jobData.ActionResult |= ELDADEXJob.ActionResults.UnsupportedAction;
                result.Message = $"Function[GraphMoveOrDeleteMessage/{CallerId}] Id[{message?.Id}] Unsupported action: {jobData.RuleData.Action} Changed to: {Actions.MoveToFolder}, {ExchangeWellKnownFolderName.JunkEmail}";
                result.ReturnCode = ResultSet.ReturnCodes.ProcessedWithWarning;

                logger.Warn(jobData.JobId, result.Message, jobData.RuleData.LogOnly);
                jobData.RuleData.Action = Actions.MoveToFolder;
                jobData.RuleData.UserWellKnownFolder = ExchangeWellKnownFolderName.JunkEmail;
            }

            // Any action inside the tested range that has no case below does nothing and leaves
            // the result as it is.
            switch (jobData.RuleData.Action)
            {
                case Actions.Delete:
                    if (!jobData.RuleData.LogOnly)
                        await Client.Users[jobData.EventData.Recipient].Messages[message.Id].Request().DeleteAsync();
                    jobData.ActionResult |= ELDADEXJob.ActionResults.MessageDeletedHard;
                    logger.Info(jobData.JobId, $"Function[GraphMoveOrDeleteMessage/{CallerId}] Id[{message?.Id}] Message deleted (hard)", jobData.RuleData.LogOnly);
                    break;
                case Actions.MoveToWellKnownFolder:
                case Actions.MoveToWellKnownFolderSubfolder:
                case Actions.MoveToFolder:
                    // Mapping: MoveToWellKnownFolder gives WellKnownFolder, with the base from
                    // UserWellKnownFolder and no path; MoveToWellKnownFolderSubfolder gives
                    // SubFolder, with the base from UserWellKnownFolder and the path from
                    // UserFolder; MoveToFolder gives RootFolder, with base msgfolderroot and the
                    // path from UserFolder, so UserWellKnownFolder is not read for it.
                    var folderType = GetFolderTypeFromRuleAction(jobData.RuleData.Action);
                    string wellKnownFolder = (folderType == FolderType.RootFolder) ? "msgfolderroot" : GetWellKnownFolderName(jobData.RuleData.UserWellKnownFolder);
                    string subFolder = folderType == FolderType.WellKnownFolder ? "" : jobData.RuleData.UserFolder;
                    logger.Info(jobData.JobId, $"Function[GraphMoveOrDeleteMessage/{CallerId}] Id[{message?.Id}] Folderinformation: Foldertype: {folderType} | Well known folder: {wellKnownFolder} | Folder or subfolder: {subFolder}", jobData.RuleData.LogOnly);

                    // GetFolderAsync returns null for a blank recipient, a missing base folder or
                    // any missing path segment; Graph exceptions propagate and end the job through
                    // the caller's catch.
                    var folder = await GetFolderAsync(jobData.JobId, jobData.EventData.Recipient, subFolder, folderType, wellKnownFolder);
                    if (folder == null)
                    {
                        logger.Warn(jobData.JobId, $"Function[GraphMoveOrDeleteMessage/{CallerId}] Id[{message?.Id}] User folder does not exist.", jobData.RuleData.LogOnly);
                        jobData.ActionResult |= ELDADEXJob.ActionResults.DestinationFolderDoesNotExist;

                        // Fallback order when the target is missing: the recipient's junk e-mail
                        // folder first, and a hard delete only when that folder cannot be found
                        // either.
                        folder = await GetFolderAsync(jobData.JobId, jobData.EventData.Recipient, "", FolderType.WellKnownFolder, "junkemail");
                        if (folder != null)
                        {
                            if (!jobData.RuleData.LogOnly)
                                result.Tag = await Client.Users[jobData.EventData.Recipient].MailFolders[folder.Id].Messages[message.Id].Move(folder.Id).Request().PostAsync();
                            jobData.ActionResult |= ELDADEXJob.ActionResults.MessageMovedToJunkFolder;
                            logger.Warn(jobData.JobId, $"Function[GraphMoveOrDeleteMessage/{CallerId}] Id[{message?.Id}] Finally message moved to {folder.DisplayName}", jobData.RuleData.LogOnly);
                            // The return code records the substitution, so the caller's result
                            // shows the message went to junk instead of the configured folder.
                            result.ReturnCode = ResultSet.ReturnCodes.FolderDoesNotExistMovedToJunkFolder;
                        }
                        else
                        {
                            if (!jobData.RuleData.LogOnly)
                                await Client.Users[jobData.EventData.Recipient].Messages[message.Id].Request().DeleteAsync();
                            jobData.ActionResult |= ELDADEXJob.ActionResults.MessageDeletedHard;
                            logger.Warn(jobData.JobId, $"Function[GraphMoveOrDeleteMessage/{CallerId}] Id[{message?.Id}] Message deleted (hard)", jobData.RuleData.LogOnly);
                            result.ReturnCode = ResultSet.ReturnCodes.FolderDoesNotExistHarddeletedInsteadOfMovedTo;
                        }
                    }
                    else
                    {
                        // Normal move: the return code stays OK, or ProcessedWithWarning after a
                        // rewritten action.
                        if (!jobData.RuleData.LogOnly)
                            result.Tag = await Client.Users[jobData.EventData.Recipient].MailFolders[folder.Id].Messages[message.Id].Move(folder.Id).Request().PostAsync();
                        jobData.ActionResult |= ELDADEXJob.ActionResults.MessageMoved;
                        logger.Info(jobData.JobId, $"Function[GraphMoveOrDeleteMessage/{CallerId}] Id[{message?.Id}] Message moved to {folder.DisplayName}", jobData.RuleData.LogOnly);
                    }
                    break;
            }
            return result;
        }

        /// <summary>
        /// Gets the type of the folder from rule action.
        /// </summary>
        /// <param name="action">The action.</param>
        /// <returns></returns>
        private static FolderType GetFolderTypeFromRuleAction(Actions action)
        {
            // Actions not listed, including Delete, yield FolderType.None.
            FolderType folderType = FolderType.None;
            switch (action)
            {                
                case Actions.MoveToWellKnownFolder:
                // The admin variants map to the same folder types as their user counterparts.
                case Actions.MoveToWellKnownAdminFolder:
                    folderType = FolderType.WellKnownFolder;
                    break;
                case Actions.MoveToWellKnownFolderSubfolder:
                case Actions.MoveToWellKnownAdminFolderSubfolder:
                    folderType = FolderType.SubFolder;
                    break;
                case Actions.MoveToFolder:
                case Actions.MoveToAdminFolder:
                    folderType = FolderType.RootFolder;
                    break;
            }
            return folderType;
        }

        /// <summary>
        /// Get the folder id from microsoft.
        /// </summary>
        /// <param name="jobId">Id of the job.</param>
        /// <param name="mailboxName">Name of the mailbox.</param>
        /// <param name="folderPath">The folder path.</param>
        /// <param name="folderType">The folder type.</param>
        /// <param name="wellKnownFolder">The well known base folder.</param>
        /// <returns></returns>
        private async Task<MailFolder> GetFolderAsync(string jobId, string mailboxName, string folderPath, FolderType? folderType, string wellKnownFolder)
        {
            if (String.IsNullOrWhiteSpace(mailboxName))
            {
                logger.Warn(jobId, $"Function[GraphGetFolderId/{CallerId}] Missing mailbox name");
                return null;
            }
            try
            {

                // define folder/subfolder or root
                var folder = await Client.Users[mailboxName].MailFolders[String.IsNullOrWhiteSpace(wellKnownFolder) ? "msgfolderroot" : wellKnownFolder].Request().GetAsync();
                if (folder == null)
                {
                    logger.Warn(jobId, $"Function[GraphGetFolderId/{CallerId}] MailBox[{mailboxName}] Can't find the users base folder: {(String.IsNullOrWhiteSpace(wellKnownFolder) ? "msgfolderroot" : wellKnownFolder)}");
                    return null;
                }

                if (!String.IsNullOrWhiteSpace(folderPath))
                {
                    // Both slash kinds separate levels and empty pieces are dropped, so
                    // "Archive//Old\Q1" walks Archive, then Old, then Q1 below the base folder.
                    string[] folders = folderPath.Split(new[] { '/', '\\' }, StringSplitOptions.RemoveEmptyEntries);
                    if (folders != null && folders.Length > 0)
                    {
                        foreach (var folderName in folders)
                        {
                            // Graph returns the child folders in pages: all pages are read.
                            var page = await Client.Users[mailboxName].MailFolders[folder.Id].ChildFolders.Request().GetAsync();
                            // When the first page is null, childFolders stays null and the paging
                            // loop is skipped, and the emptiness check below then treats the
                            // folder as having no subfolders.
                            var childFolders = page?.ToList();
                            while (page?.NextPageRequest != null)
                            {
                                page = await page.NextPageRequest.GetAsync();
                                childFolders.AddRange(page);
                            }
                            if (childFolders == null || childFolders.Count == 0)
                            {
                                logger.Warn(jobId, $"Function[GraphGetFolderId/{CallerId}] MailBox[{mailboxName}] The folder '{folder.DisplayName}' does not contain any subfolders");
                                return null;
                            }

                            // Names are compared with ordinal, case-sensitive equality; when two
                            // child folders share a name, the first one returned wins.
                            folder = childFolders.FirstOrDefault(x => x.DisplayName == folderName);
                            if (folder == null)
                            {
                                logger.Warn(jobId, $"Function[GraphGetFolderId/{CallerId}] MailBox[{mailboxName}] Can't find the subfolder '{folderName}'");
                                return null;
                            }
                        }
                    }
                }

                // With a blank path this is the base folder itself.
                return folder;
            }
            catch (Exception ex)
            {
                logger.Error(jobId, ex, $"Function[GraphGetFolderId/{CallerId}]");
                // Logged and rethrown, so Graph errors reach the caller of
                // MoveOrDeleteMessageAsync.
                throw;
            }
        }

        /// <summary>
        /// Gets the name of the well known folder.
        /// </summary>
        /// <param name="folder">The folder.</param>
        /// <returns></returns>
        private string GetWellKnownFolderName(ExchangeWellKnownFolderName folder)
        {
            // These strings are Graph well-known folder names; any enum value not listed falls
            // back to the mailbox root.
            switch (folder)
            {
                case ExchangeWellKnownFolderName.DeletedItems:
                    return "deleteditems";
                case ExchangeWellKnownFolderName.Drafts:
                    return "drafts";
                case ExchangeWellKnownFolderName.JunkEmail:
                    return "junkemail";
                default:
                    return "msgfolderroot";
            }
        }
        /// <summary>
        /// Sends the mail.
        /// </summary>
        /// <param name="address">The address.</param>
        /// <param name="subject">The subject.</param>
        /// <param name="body">The body.</param>
        /// <returns></returns>
        public async Task<bool> SendMailAsync(string address, string subject, string body)
        {
            // Delegates to the array overload, so the same sender check and error handling apply.
            return await SendMailAsync(new string[] { address }, subject, body);
        }

        /// <summary>
        /// Sends the mail.
        /// </summary>
        /// <param name="addresses">The addresses.</param>
        /// <param name="subject">The subject.</param>
        /// <param name="body">The body.</param>
        /// <returns></returns>
        public async Task<bool> SendMailAsync(string[] addresses, string subject, string body)
        {
            // Without a configured sender mailbox nothing is sent and the result is false.
            if (String.IsNullOrWhiteSpace(Configuration?.ELDADEXConfiguration?.NotificationSenderMailAddress))
                return false;

            var email = new Message();

            var recipients = new List<Recipient>();
            foreach (var address in addresses)
            {
                // Blank addresses are dropped, so a list of only blank entries produces a request
                // with no To recipients.
                if (!String.IsNullOrWhiteSpace(address))
                    recipients.Add(new Recipient { EmailAddress = new EmailAddress { Address = address } });
            }
            email.ToRecipients = recipients;
            email.Subject = subject;
            // The body is sent as HTML, so callers must supply markup or escaped text.
            email.Body = new ItemBody { Content = body, ContentType = BodyType.Html };

            try
            {
                // The mail is sent as the sender mailbox, and the second argument true saves it to
                // that mailbox's Sent Items.
                await Client.Users[Configuration?.ELDADEXConfiguration?.NotificationSenderMailAddress].SendMail(email, true).Request().PostAsync();
                return true;
            }
            catch (Exception ex)
            {
                logger.Error(ex, $"Function[GraphSendMail/{CallerId}] Unhandled Exception");
                // Send failures are logged and reported as false, never thrown.
                return false;
            }
        }
    }
}
