/*
 * Connects to an Exchange server through the EWS managed API and acts on mail messages found by
 * their internet message id. The constructor fills in a default page size, can add a process-wide
 * certificate callback, and connects at once. Server operations go through ConnectIfNot, which
 * reconnects whenever the ConnectionEstablished flag is false. ProcessMessagesAsync drives the
 * main path: FindMessages searches the recipient's folder tree, then each hit is recorded on the
 * job, optionally marked read, and moved or deleted per the rule action, with GetFolderId
 * resolving destination paths one segment at a time through GetSubFolderId. In log-only mode that
 * path records results on the job but skips the calls that change the mailbox.
 */
using Logger;
using Microsoft.Exchange.WebServices.Data;
using ELDADEXRealTimeResponseData;
using QuavaNia;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using ELDADEXRealTimeResponseData.Config;

namespace MicrosoftEWSIntegration
{
    public class EWS : IMicrosoftExchangeApi
    {
        /// <summary>
        /// Only AutodiscoverLocalException is retried in Connect. The counter is post-incremented
        /// inside the log call, so with 10 the retries stop on the 11th such failure: counter
        /// reaches 11, and 11 &gt; 10 throws.
        /// </summary>
        private const int MAXTRYCOUNT = 10;
        /// <summary>
        /// Milliseconds passed to Thread.Sleep between autodiscover attempts. With the limit above,
        /// a server that keeps failing autodiscover blocks the caller for up to 10 sleeps, about
        /// 100 seconds, plus the time of the requests.
        /// </summary>
        private const int RETRYWAIT = 10000;

        /// <summary>
        /// The constructor writes the default PageSize back into this object, so the change is also
        /// seen by other code that holds the same configuration.
        /// </summary>
        internal ELDADEXRealTimeResponseData.Config.BaseConfig Configuration { get; private set; }
        /// <summary>
        /// Set to false at the start of each Connect and to true only after the test bind of the
        /// Inbox succeeds. ConnectIfNot reads it before every server operation.
        /// </summary>
        public bool ConnectionEstablished { get; private set; }
        /// <summary>
        /// Replaced by a new ExchangeService on every connection attempt. Find, bind, move, delete
        /// and send calls all use whichever instance the last Connect left here.
        /// </summary>
        internal ExchangeService EWSService;

        /// <summary>
        /// Inserted into every log line as Function[Name/CallerId] so that entries from several
        /// instances can be told apart.
        /// </summary>
        public string CallerId { get; private set; }
        private Logger.Logger logger;

        /// <summary>
        /// EWS Constructor, intialize the object and makes the connection immediatly
        /// </summary>
        /// <param name="configuration">Configuration with needed credentials</param>
        /// <param name="callerId">Identifier for the Caller for logging purposes</param>
        public EWS(BaseConfig configuration, string callerId = "")
        {
            logger = Logger.Logger.GetLog();
            Configuration = configuration;

            //catch all older configs
            if (Configuration.ELDADEXConfiguration.ExchangeServer.PageSize == 0)
            {
                // A PageSize of 0 would make every ItemView in FindMessages ask for zero items. 64
                // is used instead and becomes the maximum number of matches returned per folder.
                Configuration.ELDADEXConfiguration.ExchangeServer.PageSize = 64;
            }
            CallerId = callerId;

            // Relax the certificate check for self-signed certificates
            if (Configuration.ELDADEXConfiguration.ExchangeServer.DisableCertificateValidation)
            {
                // ServicePointManager is process-wide, so this callback applies to HTTPS
                // connections made through it anywhere in the process. Each instance built with
                // the flag set adds the callback again.
                ServicePointManager.ServerCertificateValidationCallback += CertificateValidationCallBack;
            }

            // Connecting in the constructor means construction throws ServiceConnectionException
            // when the server can't be reached. The exception is a missing ExchangeServer section,
            // where construction completes with ConnectionEstablished false.
            Connect();
        }

        /// <summary>
        /// Connect either sets the flag or throws, except when the server section is missing. So
        /// callers get true, an exception, or false only in that missing-configuration case, which
        /// they log as "No EWS Connection".
        /// </summary>
        private bool ConnectIfNot()
        {
            if (!ConnectionEstablished)
            {
                Connect();
            }

            return ConnectionEstablished;
        }

        #region Common Methods

        /// <summary>
        /// Connect to the EWS Service with configuration data
        /// </summary>
        private void Connect()
        {
            // Counts only autodiscover failures. Every other failure leaves the loop by throwing
            // on the first attempt.
            int counter = 0;
            ConnectionEstablished = false;
            // Returning here leaves the flag false without throwing. ConnectIfNot then returns
            // false, and callers take their no-connection branch.
            if (Configuration.ELDADEXConfiguration.ExchangeServer == null)
            {
                return;
            }
            // The loop repeats only after an AutodiscoverLocalException. Success ends it by
            // setting the flag, and every other exception type leaves it through a throw.
            while (!ConnectionEstablished)
            {
                try
                {
                    // The configured version is cast straight to the EWS ExchangeVersion enum, so
                    // the stored number must match a member of that enum.
                    EWSService = new ExchangeService((Microsoft.Exchange.WebServices.Data.ExchangeVersion)Configuration.ELDADEXConfiguration.ExchangeServer.Version);
                    logger.Trace($"Function[ConnectToEWS/{CallerId}] Using Exchange version: {Configuration.ELDADEXConfiguration.ExchangeServer.Version}");
                    EWSService.Credentials = new WebCredentials(Configuration.ELDADEXConfiguration.ExchangeServer.Credential.DecryptedId, Configuration.ELDADEXConfiguration.ExchangeServer.Credential.DecryptedSecret);
                    logger.Trace($"Function[ConnectToEWS/{CallerId}] User Id: {Configuration.ELDADEXConfiguration.ExchangeServer.Credential.DecryptedId}");

                    if (string.IsNullOrWhiteSpace(Configuration.ELDADEXConfiguration.ExchangeServer.Url))
                    {
                        // Without a configured URL, autodiscover uses the decrypted credential id
                        // as the mailbox address. Redirects are accepted only when
                        // RedirectionUrlValidationCallback approves them, that is, only https
                        // URLs.
                        EWSService.AutodiscoverUrl(Configuration.ELDADEXConfiguration.ExchangeServer.Credential.DecryptedId, RedirectionUrlValidationCallback);
                        logger.Debug($"Function[ConnectToEWS/{CallerId}] Autodiscovered connection to: {EWSService.Url.ToString()}");
                    }
                    else
                    {
                        EWSService.Url = new Uri(Configuration.ELDADEXConfiguration.ExchangeServer.Url);
                        logger.Debug($"Function[ConnectToEWS/{CallerId}] Set connection to: {EWSService.Url.ToString()}");
                    }

                    ProxySettings proxyData = new ProxySettings();
                    // GetProxy returns the proxy to use and fills proxyData with its settings.
                    // proxyData is used only for the log lines below, and a null value just skips
                    // them.
                    EWSService.WebProxy = Configuration.ELDADEXConfiguration.GetProxy(ProxyType.MicrosoftProxy, out proxyData);
                    if (proxyData != null)
                    {
                        logger.Debug($"Function[ConnectToEWS/{CallerId}] Using proxy (address:port): {proxyData.Url}:{proxyData.Port}");
                        if (proxyData.Credential != null && !proxyData.Credential.IsEmpty)
                        {
                            logger.Trace($"Function[ConnectToEWS/{CallerId}] Using proxy with user credential: {proxyData.Credential.DecryptedId}");
                        }
                    }

                    // The Inbox bind that follows is the connection test. A wrong URL, bad
                    // credentials or an unreachable server surfaces there as an exception, before
                    // the flag is set.
                    logger.Debug($"Function[ConnectToEWS/{CallerId}] Try to establish connection");
                    //just some kind of connection testing
                    Folder mailboxTest = Folder.Bind(EWSService, WellKnownFolderName.Inbox);

                    logger.Info($"Function[ConnectToEWS/{CallerId}] Connection established");
                    // Reached only after the bind returns, so a set flag means at least one
                    // request to the mailbox succeeded.
                    ConnectionEstablished = true;
                }

                catch (FormatException ex)
                {
                    logger.Error(ex, $"Function[ConnectToEWS/{CallerId}]");
                    // Malformed configuration, for example a Url the Uri constructor rejects with
                    // UriFormatException (a FormatException), fails at once and is not retried.
                    throw new ServiceConnectionException("FormatException.", ex);
                }

                catch (AutodiscoverLocalException ex)
                {
                    // Post-increment: the first failure logs "Try; 0" and leaves counter at 1.
                    // After the 11th failure counter is 11 and the exception is wrapped and
                    // thrown.
                    logger.Error(ex, $"Function[ConnectToEWS/{CallerId}] Try; {counter++}");
                    if (counter > MAXTRYCOUNT)
                    {
                        throw new ServiceConnectionException("Reached maximum number of connection retries.", ex);
                    }
                    // Blocks the calling thread, including the constructor's caller when Connect
                    // runs from there.
                    Thread.Sleep(RETRYWAIT);
                }

                catch (ServiceRequestException ex)
                {
                    logger.Error(ex, $"Function[ConnectToEWS/{CallerId}] Service connection can't be established");
                    // Request failures are not retried here. FindMessages catches
                    // ServiceRequestException from its own searches and calls Connect again
                    // itself.
                    throw new ServiceConnectionException("Service connection can't be established.", ex);
                }

                catch (Exception ex)
                {
                    logger.Error(ex, $"Function[ConnectToEWS/{CallerId}]");
                    // Any other exception is wrapped in a ServiceConnectionException that keeps
                    // the original message and the original exception as inner exception.
                    throw new ServiceConnectionException(ex.Message, ex);
                }
            }
        }

        /// <summary>
        /// Checking the Certificate
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="certificate"></param>
        /// <param name="chain"></param>
        /// <param name="sslPolicyErrors"></param>
        /// <returns></returns>
        private static bool CertificateValidationCallBack(
            object sender,
            X509Certificate certificate,
            X509Chain chain,
            System.Net.Security.SslPolicyErrors sslPolicyErrors)
        {
            //  If the certificate is a valid, signed certificate, return true.
            if (sslPolicyErrors == System.Net.Security.SslPolicyErrors.None)
            {
                return true;
            }

            //  If the only errors are in the certificate chain (the name matches), look at each error to determine the cause.
            if (sslPolicyErrors == System.Net.Security.SslPolicyErrors.RemoteCertificateChainErrors)
            {
                // When chain or ChainStatus is null the loop is skipped, and the method reaches
                // the return true below.
                if (chain != null && chain.ChainStatus != null)
                {
                    foreach (X509ChainStatus status in chain.ChainStatus)
                    {
                        // A certificate whose Subject equals its Issuer counts as self-signed, and
                        // its UntrustedRoot status is skipped. Any other status except NoError
                        // ends the check with false. Example: a self-signed certificate with
                        // [UntrustedRoot] returns true, while one with [UntrustedRoot,
                        // NotTimeValid] returns false at the second entry.
                        if ((certificate.Subject == certificate.Issuer) &&
                           (status.Status == X509ChainStatusFlags.UntrustedRoot))
                        {
                            // Self-signed certificates with an untrusted root are valid. 
                            continue;
                        }
                        else
                        {
                            if (status.Status != X509ChainStatusFlags.NoError)
                            {
                                // If there are any other errors in the certificate chain, the certificate is invalid,
                                // so the method returns false.
                                return false;
                            }
                        }
                    }
                }

                // When processing reaches this line, the only errors in the certificate chain are 
                // untrusted root errors for self-signed certificates. These certificates are valid
                // for default Exchange server installations, so return true.
                return true;
            }
            else
            {
                // In all other cases, return false.
                return false;
            }
        }

        /// <summary>
        /// Finding all Messages refering to a specified MessageId in all user folders, starting with InboxFolder (optional) else nearly all folders.
        /// </summary>
        /// <param name="jobData">Information about rule handling on the message mailbox</param>
        /// <returns>All found messages</returns>
        private List<FindMessageResult> FindMessages(ELDADEXJob jobData)
        {
            var ret = new List<FindMessageResult>();

            // A job without EventData gets an empty list, which ProcessMessagesAsync treats the
            // same as no messages found.
            if (jobData == null || jobData.EventData == null)
            {
                logger.Error(jobData.JobId, $"Function[EWSFindMessages/{CallerId}] Error ELDADEX Event", jobData.RuleData.LogOnly);
                return ret;
            }

            bool fail;
            // fail is set only when a folder search throws ServiceRequestException. The partial
            // results are then cleared and the whole folder walk restarts on a new connection. The
            // loop ends when a pass finishes without that exception, or when Connect throws.
            do
            {
                fail = false;
                if (ConnectIfNot())
                {
                    if (string.IsNullOrWhiteSpace(jobData.EventData.Recipient))
                    {
                        logger.Warn(jobData.JobId, $"Function[EWSFindMessages/{CallerId}] Missing mailbox/recipient name", jobData.RuleData.LogOnly);
                        jobData.ActionResult |= ELDADEXJob.ActionResults.MailboxNotFound;
                        // Returns null rather than an empty list. ProcessMessagesAsync checks for
                        // both and ends the job with a warning either way.
                        return null;
                    }

                    // BrowseInboxOnly limits the search to the Inbox and the folders beneath it.
                    // Any other option starts at the message folder root, so every folder under
                    // the root is searched.
                    WellKnownFolderName wellKnownFolder = jobData.RuleData.SearchOption == SearchOptions.BrowseInboxOnly ? WellKnownFolderName.Inbox : WellKnownFolderName.MsgFolderRoot;
                    Mailbox targetMailbox = new Mailbox(jobData.EventData.Recipient);
                    FolderId folderId = new FolderId(wellKnownFolder, targetMailbox);
                    // A page of int.MaxValue combined with Deep traversal asks for the whole
                    // folder tree below the start folder in one FindFolders call.
                    FolderView fv = new FolderView(int.MaxValue);
                    fv.Traversal = FolderTraversal.Deep;

                    try
                    {
                        // FindFolders returns only descendants, so the Inbox itself is searched
                        // separately here. In the root case the root folder is not searched, only
                        // the folders below it.
                        if (wellKnownFolder == WellKnownFolderName.Inbox) ret.AddRange(FindMessages(jobData.JobId, jobData.EventData.MimeId, folderId));
                        foreach (Folder f in EWSService.FindFolders(folderId, fv).Folders)
                        {
                            // Each folder gets its own FindItems call. A message id present in
                            // three folders therefore yields three results, and each of them is
                            // later moved or deleted.
                            ret.AddRange(FindMessages(jobData.JobId, jobData.EventData.MimeId, f.Id));
                        }
                    }
                    catch (ServiceRequestException srex)
                    {
                        logger.Warn(jobData.JobId, srex, $"Function[EWSFindMessages/{CallerId}] Possible EWS connection failure, try to reconnect.", jobData.RuleData.LogOnly);
                        //try to reconnect, then search all folders again
                        ret.Clear();
                        // Connect resets the flag and builds a new ExchangeService before the next
                        // pass. If it cannot reconnect it throws, and the exception leaves this
                        // method.
                        Connect();
                        fail = true;
                        // In a do-while loop, continue jumps to the while (fail) test. That test
                        // is true here, so the search starts again from the top.
                        continue;
                    }


                    // An empty result sets MessageNotFound but still returns the empty list. The
                    // caller then adds the same flag and a warning status.
                    if (ret == null || ret.Count == 0)
                    {
                        logger.Warn(jobData.JobId, $"Function[EWSFindMessages/{CallerId}] Can't find MessageId [{jobData.EventData.MimeId}] in UserMailbox [{jobData.EventData.Recipient}]", jobData.RuleData.LogOnly);
                        jobData.ActionResult |= ELDADEXJob.ActionResults.MessageNotFound;
                    }
                }
                else
                {
                    logger.Error(jobData.JobId, $"Function[EWSFindMessages/{CallerId}] No EWS Connection", jobData.RuleData.LogOnly);
                    // Reached only when the server section is missing. fail stays false, so the
                    // loop ends and an empty list is returned.
                    jobData.ActionResult |= ELDADEXJob.ActionResults.ConnectionFailure;
                }
            } while (fail);

            return ret;
        }

        /// <summary>
        /// Finding all Messages refering to a specified MessageId in a given folder
        /// </summary>
        /// <param name="jobId">Job identificaton</param>
        /// <param name="messageId">MessageId to search for</param>
        /// <param name="folderId">Folder identification to search in</param>
        /// <returns>All found messages</returns>
        private List<FindMessageResult> FindMessages(string jobId, string messageId, FolderId folderId)
        {
            var ret = new List<FindMessageResult>();
            // A blank id returns an empty list without any request to the server.
            if (string.IsNullOrWhiteSpace(messageId))
            {
                logger.Warn(jobId, $"Function[EWSFindMessages/{CallerId}] Empty message-id");
                return ret;
            }

            if (ConnectIfNot())
            {
                // Only one page is fetched. At most PageSize matches per folder are returned, 64
                // with the default; further matches in the same folder are not read.
                ItemView view = new ItemView(Configuration.ELDADEXConfiguration.ExchangeServer.PageSize);
                // Exact equality on the internet message id, after trimming surrounding whitespace
                // from the searched value.
                FindItemsResults<Microsoft.Exchange.WebServices.Data.Item> messages = EWSService.FindItems(folderId, new SearchFilter.IsEqualTo(EmailMessageSchema.InternetMessageId, messageId.Trim()), view);
                if (messages != null && messages.Items.Count > 0)
                {
                    for (int i = 0; i < messages.Items.Count; i++)
                    {
                        // This compares the exact runtime type, so only plain EmailMessage items
                        // are kept. Items whose type derives from EmailMessage, such as meeting
                        // messages in the EWS API, are skipped.
                        if (messages.Items[i].GetType() == typeof(EmailMessage))
                        {
                            // Each result is paired with the folder that was searched, not with
                            // the item's own ParentFolderId.
                            ret.Add(new FindMessageResult((EmailMessage)messages.Items[i], folderId));
                        }
                    }
                }
            }
            else
            {
                logger.Error(jobId, $"Function[EWSFindMessages/{CallerId}] No EWS Connection");
            }
            return ret;
        }

        /// <summary>
        /// The body contains no await, so it runs synchronously on the caller's thread and returns
        /// a completed task. Besides the returned ResultSet, it updates jobData's Status,
        /// ActionResult and message information.
        /// </summary>
        public async Task<ResultSet> ProcessMessagesAsync(ELDADEXJob jobData)
        {
            ResultSet result = new ResultSet(ResultSet.ReturnCodes.OK);
            // The connection is checked before the rule. A missing server section returns
            // ConnectionFailureEWS without changing the job status.
            if (!ConnectIfNot())
            {
                logger.Error(jobData.JobId, $"Function[EWSProcessMessages/{CallerId}] No EWS Connection", jobData.RuleData.LogOnly);
                result.ReturnCode = ResultSet.ReturnCodes.ConnectionFailureEWS;
                return result;
            }

            if (jobData.RuleData == null)
            {
                logger.Error(jobData.JobId, $"Function[EWSProcessMessages/{CallerId}] Missing rule object", false);
                result.ReturnCode = ResultSet.ReturnCodes.ProcessingErrorMissingRule;
                jobData.Status = ELDADEXJob.JobStatus.DoneWithError;
                return result;
            }

            List<FindMessageResult> messages = null;
            try
            {
                // A ServiceResponseException, an error response from the server, becomes
                // ServiceRequestExceptionEWS with the server error code in Message. Every other
                // exception is rethrown unchanged, including ServiceConnectionException from a
                // failed reconnect.
                messages = FindMessages(jobData);
            }
            catch (ServiceResponseException ex)
            {
                result.LastExceptionMessage = ex.Message;
                result.LastInnerExceptionMessage = ex.InnerException?.Message;
                result.ReturnCode = ResultSet.ReturnCodes.ServiceRequestExceptionEWS;
                result.Message = ex.ErrorCode.ToString();
                return result;
            }
            catch
            {
                throw;
            }

            // null comes from a missing recipient and an empty list from no matches. Both end the
            // job with DoneWithWarning and ProcessingWarningNoMessages.
            if (messages == null || messages.Count == 0)
            {
                logger.Warn(jobData.JobId, $"Function[EWSProcessMessages/{CallerId}] No messages found", jobData.RuleData.LogOnly);
                result.ReturnCode = ResultSet.ReturnCodes.ProcessingWarningNoMessages;
                jobData.ActionResult |= ELDADEXJob.ActionResults.MessageNotFound;
                jobData.Status = ELDADEXJob.JobStatus.DoneWithWarning;
                return result;
            }

            foreach (FindMessageResult message in messages)
            {
                bool flagUpdated = false;
                try
                {
                    // A null entry stops the loop with DoneWithError. Messages earlier in the list
                    // may already have been moved or deleted at that point.
                    if (message == null || message.Message == null)
                    {
                        logger.Warn(jobData.JobId, $"Function[EWSProcessMessages/{CallerId}] Empty message found", jobData.RuleData.LogOnly);
                        result.ReturnCode = ResultSet.ReturnCodes.ProcessingErrorMissingEmailMessage;
                        jobData.ActionResult |= ELDADEXJob.ActionResults.EmptyMessageFound;
                        jobData.Status = ELDADEXJob.JobStatus.DoneWithError;
                        return result;
                    }
                    // Captured before any flag change or move, so the read state and folder
                    // describe the message as it was found. GetFolderPath adds one extra bind per
                    // message.
                    InternalMessageInformation msgInfo = new InternalMessageInformation()
                    {
                        MessageCreationTime = message.Message.DateTimeCreated,
                        MessageReceiptTime = message.Message.DateTimeReceived,
                        MessageSentTime = message.Message.DateTimeSent,
                        MessageWasModified = !message.Message.IsUnmodified,
                        MessageWasUnRead = !message.Message.IsRead,
                        MessageSubject = message.Message.Subject,
                        MessageFoundInFolder = GetFolderPath(message.Message.ParentFolderId)
                    };
                    msgInfo.MessageFoundInFolderId = message?.Message?.ParentFolderId?.UniqueId;
                    jobData.AddToMessageInformation(msgInfo);

                    // SetMessageFlags changes only the local IsRead value. The Update below sends
                    // it to the server. In log-only mode flagUpdated is always false, because
                    // SetMessageFlags reports no change there.
                    flagUpdated = SetMessageFlags(message.Message, jobData);
                    if (flagUpdated)
                    {
                        jobData.ActionResult |= ELDADEXJob.ActionResults.MessageFlagsChanged;
                    }

                    if (!jobData.RuleData.LogOnly && flagUpdated)
                    {
                        // AlwaysOverwrite replaces server-side values with the local ones, and the
                        // second argument of this overload suppresses read receipts.
                        message.Message.Update(ConflictResolutionMode.AlwaysOverwrite, true);
                    }

                    // Runs after the flag update, so a moved or deleted message already carries
                    // the new read state.
                    ResultSet moveResult = MoveOrDeleteMessage(jobData, message.Message);
                    result.GetResultValuesOnError(moveResult);
                    // The status is recomputed after every message from the category of the job's
                    // LastResult. The last message processed decides the value left in place.
                    jobData.Status = (ELDADEXJob.JobStatus)ResultSet.GetResultCategory(jobData.LastResult);
                }
                catch (Exception e)
                {
                    // An exception on one message stops the remaining ones. The job ends
                    // DoneWithError and the exception is kept in the result.
                    logger.Error(jobData.JobId, e, $"Function[EWSProcessMessages/{CallerId}] ", null, jobData.RuleData.LogOnly);
                    result.ReturnCode = ResultSet.ReturnCodes.ProcessingError;
                    result.LastException = e;
                    jobData.Status = ELDADEXJob.JobStatus.DoneWithError;
                    return result;
                }
            }

            jobData.Status = (ELDADEXJob.JobStatus)ResultSet.GetResultCategory(jobData.LastResult);

            // Log-only mode turns an OK result into ProcessedWithLogOnly and overrides the status
            // computed above with LogOnly.
            if (result.ReturnCode == ResultSet.ReturnCodes.OK && jobData.RuleData.LogOnly)
            {
                result.ReturnCode = ResultSet.ReturnCodes.ProcessedWithLogOnly;
                jobData.Status = ELDADEXJob.JobStatus.LogOnly;
            }
            return result;
        }

        /// <summary>
        /// Move or delete a message, depending on the rule configuration
        /// </summary>
        /// <param name="jobData">Information about rule handling on the message mailbox</param>
        /// <param name="message">Message to delete or move</param>
        /// <returns></returns>
        private ResultSet MoveOrDeleteMessage(ELDADEXJob jobData, EmailMessage message)
        {
            FolderId folder = null;
            ResultSet ret = new ResultSet(ResultSet.ReturnCodes.OK);

            // Checked before each message. It fails only without a server section, and then
            // returns ConnectionFailureEWS without touching the message.
            if (ConnectIfNot())
            {
                logger.Debug(jobData.JobId, $"Function[EWSMoveOrDeleteMessage/{CallerId}] used rule: {jobData.RuleData.Id}", jobData.RuleData.LogOnly);
                logger.Trace(jobData.JobId, $"Function[EWSMoveOrDeleteMessage/{CallerId}] used rule options: {jobData.RuleData.Action.ToString()}", jobData.RuleData.LogOnly);
            }
            else
            {
                logger.Error(jobData.JobId, $"Function[EWSMoveOrDeleteMessage/{CallerId}] No EWS Connection", jobData.RuleData.LogOnly);
                jobData.ActionResult |= ELDADEXJob.ActionResults.ConnectionFailure;
                ret.ReturnCode = ResultSet.ReturnCodes.ConnectionFailureEWS;
                return ret;
            }

            // ActionResult flags and log lines are written even in log-only mode, so a log-only
            // job records what would have happened. Only the Delete and Move calls are skipped.
            switch (jobData.RuleData.Action)
            {
                case Actions.Delete:
                    if (!jobData.RuleData.LogOnly)
                    {
                        // HardDelete removes the message permanently, without moving it to Deleted
                        // Items.
                        message.Delete(DeleteMode.HardDelete);
                    }
                    jobData.ActionResult |= ELDADEXJob.ActionResults.MessageDeletedHard;
                    logger.Info(jobData.JobId, $"Function[EWSMoveOrDeleteMessage/{CallerId}] Message deleted (hard)", jobData.RuleData.LogOnly);
                    break;

                case Actions.MoveToWellKnownFolderSubfolder:
                case Actions.MoveToWellKnownFolder:
                case Actions.MoveToFolder:
                    // The destination is looked up in the recipient's own mailbox. The configured
                    // well-known folder number is cast to WellKnownFolderName, so it must match a
                    // member of that enum.
                    folder = GetFolderId(jobData.JobId, jobData.EventData.Recipient, jobData.RuleData.UserFolder, GetFolderTypeFromRuleAction(jobData.RuleData.Action), (WellKnownFolderName)jobData.RuleData.UserWellKnownFolder);
                    if (folder != null)
                    {
                        if (!jobData.RuleData.LogOnly)
                        {
                            message.Move(folder);
                        }
                        jobData.ActionResult |= ELDADEXJob.ActionResults.MessageMoved;
                        logger.Info(jobData.JobId, $"Function[EWSMoveOrDeleteMessage/{CallerId}] Message moved", jobData.RuleData.LogOnly);
                    }
                    else
                    {
                        logger.Warn(jobData.JobId, $"Function[EWSMoveOrDeleteMessage/{CallerId}] User folder does not exist.", jobData.RuleData.LogOnly);
                        jobData.ActionResult |= ELDADEXJob.ActionResults.DestinationFolderDoesNotExist;
                        // When the destination can't be resolved, the message is sent to Deleted
                        // Items instead. The result code
                        // FolderDoesNotExistSoftdeletedInsteadOfMovedTo reports the substitution.
                        if (!jobData.RuleData.LogOnly)
                        {
                            message.Delete(DeleteMode.MoveToDeletedItems);
                        }
                        jobData.ActionResult |= ELDADEXJob.ActionResults.MessageMovedToDeletedItems;
                        logger.Info(jobData.JobId, $"Function[EWSMoveOrDeleteMessage/{CallerId}] Message deleted (soft) instead", jobData.RuleData.LogOnly);
                        ret.ReturnCode = ResultSet.ReturnCodes.FolderDoesNotExistSoftdeletedInsteadOfMovedTo;
                    }
                    break;

                case Actions.MoveToWellKnownAdminFolderSubfolder:
                case Actions.MoveToWellKnownAdminFolder:
                case Actions.MoveToAdminFolder:
                    // Same as the user case, but the mailbox name, folder path and well-known
                    // folder come from the rule's admin settings.
                    folder = GetFolderId(jobData.JobId, jobData.RuleData.AdminMailboxName, jobData.RuleData.AdminFolder, GetFolderTypeFromRuleAction(jobData.RuleData.Action), (WellKnownFolderName)jobData.RuleData.AdminWellKnownFolder);
                    if (folder != null)
                    {
                        if (!jobData.RuleData.LogOnly && folder != null)
                        {
                            message.Move(folder);
                        }
                        jobData.ActionResult |= ELDADEXJob.ActionResults.MessageMoved;
                        logger.Info(jobData.JobId, $"Function[EWSMoveOrDeleteMessage/{CallerId}] Message moved", jobData.RuleData.LogOnly);
                    }
                    else
                    {
                        logger.Warn(jobData.JobId, $"Function[EWSMoveOrDeleteMessage/{CallerId}] Admin folder does not exist.", jobData.RuleData.LogOnly);
                        jobData.ActionResult |= ELDADEXJob.ActionResults.DestinationFolderDoesNotExist;
                        if (!jobData.RuleData.LogOnly)
                        {
                            message.Delete(DeleteMode.MoveToDeletedItems);
                        }
                        jobData.ActionResult |= ELDADEXJob.ActionResults.MessageMovedToDeletedItems;
                        logger.Info(jobData.JobId, $"Function[EWSMoveOrDeleteMessage/{CallerId}] Message deleted (soft) instead", jobData.RuleData.LogOnly);
                        ret.ReturnCode = ResultSet.ReturnCodes.FolderDoesNotExistSoftdeletedInsteadOfMovedTo;
                    }
                    break;

                default:
                    // An unsupported action leaves the message where it is and returns
                    // ProcessedWithError, which ProcessMessagesAsync copies into its result.
                    jobData.ActionResult |= ELDADEXJob.ActionResults.UnsupportedAction;
                    ret.Message = $"Function[EWSMoveOrDeleteMessage/{CallerId}] Unsupported action";
                    ret.ReturnCode = ResultSet.ReturnCodes.ProcessedWithError;
                    logger.Warn(jobData.JobId, ret.Message, jobData.RuleData.LogOnly);
                    break;
            }
            return ret;
        }

        /// <summary>
        /// Set message flags after read
        /// </summary>
        /// <param name="message">Message to modify</param>
        /// <param name="jobData">Information about rule handling on the message mailbox</param>
        /// <returns></returns>
        private bool SetMessageFlags(EmailMessage message, ELDADEXJob jobData)
        {
            bool wasChanged = false;
            if (ConnectIfNot())
            {
                // Bit test on the MailSettings flags. SetReadFlag has to be set, whatever other
                // flags are also set.
                bool markAsRead = (jobData.RuleData.MailSettings & MailFlags.SetReadFlag) == MailFlags.SetReadFlag;
                // Already-read messages are left alone and return false, so ProcessMessagesAsync
                // sends no Update for them.
                if (markAsRead && !message.IsRead)
                {
                    if (!jobData.RuleData.LogOnly)
                    {
                        // The change stays on the local object until ProcessMessagesAsync calls
                        // Update.
                        message.IsRead = true;
                        wasChanged = true;
                    }
                    logger.Info(jobData.JobId, $"Function[EWSSetMessageFlags/{CallerId}]", jobData.RuleData.LogOnly);
                }
            }
            else
            {
                logger.Error(jobData.JobId, $"Function[EWSSetMessageFlags/{CallerId}] No EWS Connection", jobData.RuleData.LogOnly);
            }
            return wasChanged;
        }

        #endregion Common Methods

        #region Helper

        /// <summary>
        /// Get a FolderId object for a given path
        /// </summary>
        /// <param name="mailboxName">Name of the Users Mailbox</param>
        /// <param name="folderPath">Path to the folder, starting from user root folder, separated by "/"</param>
        /// <returns>FolderId of the target folder</returns>
        private FolderId GetFolderId(string jobId, string mailboxName, string folderPath, FolderType? folderType, WellKnownFolderName? wellKnownFolder)
        {
            if (string.IsNullOrWhiteSpace(mailboxName))
            {
                logger.Warn(jobId, $"Function[EWSGetFolderId/{CallerId}] Missing mailbox name");
                return null;
            }

            try
            {
                Mailbox targetMailbox = new Mailbox(mailboxName);
                if (targetMailbox == null)
                {
                    logger.Warn(jobId, $"Function[EWSGetFolderId/{CallerId}] MailBox[{mailboxName}] Can't read the users mailbox");
                    return null;
                }

                FolderId rootFolder = null;
                // Only WellKnownFolder and SubFolder start from the configured well-known folder.
                // RootFolder and None start at the message folder root. MoveOrDeleteMessage always
                // passes a value, so the MsgFolderRoot fallback applies only to callers passing
                // null.
                if (folderType.HasValue && folderType.Value > FolderType.None && (folderType.Value == FolderType.WellKnownFolder || folderType.Value == FolderType.SubFolder))
                {
                    if (wellKnownFolder.HasValue)
                    {
                        rootFolder = new FolderId(wellKnownFolder.Value, targetMailbox);
                    }
                    else
                    {
                        rootFolder = new FolderId(WellKnownFolderName.MsgFolderRoot, targetMailbox);
                    }
                }
                else
                {
                    rootFolder = new FolderId(WellKnownFolderName.MsgFolderRoot, targetMailbox);
                }
                if (rootFolder == null)
                {
                    logger.Warn(jobId, $"Function[EWSGetFolderId/{CallerId}] MailBox[{mailboxName}] Can't get the users root folder id");
                    return null;
                }

                // For WellKnownFolder the id is returned without any request, and folderPath is
                // not read.
                if (folderType.HasValue && folderType.Value == FolderType.WellKnownFolder)
                { //parameter folderPath will be ignored at this case, because of undefined usage
                    return rootFolder;
                }

                // Binding confirms the start folder exists. A failed bind throws and is handled by
                // the catch below instead of returning null.
                Folder parentFolder = Folder.Bind(EWSService, rootFolder);
                if (parentFolder == null)
                {
                    logger.Warn(jobId, $"Function[EWSGetFolderId/{CallerId}] MailBox[{mailboxName}] Can't bind the users root folder");
                    return null;
                }

                // Both slash kinds separate segments, and empty segments are dropped:
                // "Archive//Projects\Done" becomes ["Archive","Projects","Done"]. A blank path
                // gives no segments and returns null, which makes the caller fall back to the soft
                // delete.
                string[] pathChain = folderPath.Split(new char[] { '/', '\\' }, StringSplitOptions.RemoveEmptyEntries);
                if (pathChain == null || pathChain.Length == 0)
                {
                    logger.Warn(jobId, $"Function[EWSGetFolderId/{CallerId}] MailBox[{mailboxName}] FolderPath[{folderPath}] At least no valid folder found within the folderPath");
                    return null;
                }

                // Each segment is looked up under the folder bound for the previous one. A missing
                // segment stops the walk and returns null.
                for (int i = 0; i < pathChain.Length; i++)
                {
                    FolderId subFolder = GetSubFolderId(jobId, parentFolder, pathChain[i]);
                    if (subFolder == null)
                    {
                        logger.Warn(jobId, $"Function[EWSGetFolderId/{CallerId}] MailBox[{mailboxName}] FolderPath[{folderPath}] Subfolder {pathChain[i]} not found");
                        return null;
                    }
                    // The last segment's id is returned without binding it. Only intermediate
                    // folders are bound, so that their children can be searched.
                    if (i == pathChain.Length - 1)
                    {
                        return subFolder;
                    }

                    parentFolder = Folder.Bind(EWSService, subFolder);
                    if (parentFolder == null)
                    {
                        logger.Warn(jobId, $"Function[EWSGetFolderId/{CallerId}] MailBox[{mailboxName}] FolderPath[{folderPath}] Can't bind subfolder {pathChain[i]}");
                        return null;
                    }
                }
            }
            catch (Exception ex) when (!(ex is ServiceRequestException))
            {
                logger.Error(jobId, ex, $"Function[EWSGetFolderId/{CallerId}]");
            }
            return null;
        }

        /// <summary>
        /// Try to get the FolderId from a specific subfolder within a given parent folder
        /// </summary>
        /// <param name="folder">Parent folder</param>
        /// <param name="subFolderName">Name of the subfolder</param>
        /// <returns>The FolderId of the subfolder</returns>
        private FolderId GetSubFolderId(string jobId, Folder folder, string subFolderName)
        {
            FolderId ret = null;
            bool invalidParams = false;

            // Both checks run and both problems are logged before null is returned. No request is
            // made in that case.
            if (string.IsNullOrWhiteSpace(subFolderName))
            {
                logger.Warn(jobId, $"Function[EWSGetSubFolderId/{CallerId}] Missing subfolder name");
                invalidParams = true;
            }

            if (folder == null)
            {
                logger.Warn(jobId, $"Function[EWSGetSubFolderId/{CallerId}] Missing parent folder");
                invalidParams = true;
            }

            if (!invalidParams)
            {
                try
                {
                    folder.Load();

                    // Shallow traversal searches only direct children, and at most 300 matches are
                    // returned.
                    FolderView view = new FolderView(300);
                    view.PropertySet = new PropertySet(BasePropertySet.IdOnly, FolderSchema.DisplayName);
                    view.Traversal = FolderTraversal.Shallow;

                    // The server filter is a case-insensitive exact-phrase match on the display
                    // name. The loop below then requires full equality in lower case, for example
                    // "inbox archive" matching "Inbox Archive".
                    SearchFilter.ContainsSubstring filterCont = new SearchFilter.ContainsSubstring(FolderSchema.DisplayName, subFolderName, ContainmentMode.ExactPhrase, ComparisonMode.IgnoreCase);
                    FindFoldersResults results = folder.FindFolders(filterCont, view);

                    foreach (Folder subFolder in results)
                    {
                        // The first equal name wins. Only one id is returned even if several
                        // children share that name.
                        if (subFolder.DisplayName.ToLower() == subFolderName.ToLower())
                        {
                            ret = subFolder.Id;
                            break;
                        }
                    }
                }
                catch (Exception ex) when (!(ex is ServiceRequestException))
                {
                    logger.Error(jobId, ex, $"Function[EWSGetSubFolderId/{CallerId}]");
                }
            }
            return ret;
        }

        /// <summary>
        /// Bool HTTPS Check
        /// </summary>
        /// <param name="redirectionUrl"></param>
        /// <returns></returns>
        private static bool RedirectionUrlValidationCallback(string redirectionUrl)
        {
            // The default for the validation callback is to reject the URL.
            bool result = false;

            Uri redirectionUri = new Uri(redirectionUrl);

            // Validate the contents of the redirection URL. In this simple validation
            // callback, the redirection URL is considered valid if it is using HTTPS
            // to encrypt the authentication credentials. 
            if (redirectionUri.Scheme == "https")
            {
                result = true;
            }
            return result;
        }

        /// <summary>
        /// Get the FolderType from the Rule-Action
        /// </summary>
        /// <param name="action">The Rule-Action</param>
        /// <returns></returns>
        private static FolderType GetFolderTypeFromRuleAction(Actions action)
        {
            // Maps each move action to the way GetFolderId chooses its start folder.
            // MoveToAdminFolder maps to RootFolder, which GetFolderId treats like None and starts
            // at the message folder root with a path walk. Delete and unknown actions give None.
            FolderType ret = FolderType.None;
            switch (action)
            {
                case Actions.Delete:
                default:
                    ret = FolderType.None;
                    break;

                case Actions.MoveToWellKnownFolderSubfolder:
                case Actions.MoveToWellKnownAdminFolderSubfolder:
                    ret = FolderType.SubFolder;
                    break;

                case Actions.MoveToWellKnownFolder:
                case Actions.MoveToWellKnownAdminFolder:
                    ret = FolderType.WellKnownFolder;
                    break;

                case Actions.MoveToFolder:
                case Actions.MoveToAdminFolder:
                    ret = FolderType.RootFolder;
                    break;
            }
            return ret;
        }

        #endregion Helper

        /// <summary>
        /// Sending an email to given address(es), with given subhect, and given body
        /// </summary>
        /// <param name="address">Email Adresses for sending email to</param>
        /// <param name="subject">Subject for send email</param>
        /// <param name="body">Body for send email</param>
        /// <returns></returns>
        public async Task<bool> SendMailAsync(string address, string subject, string body)
        {
            // Wraps the single address in an array and delegates to the overload below.
            return await SendMailAsync(new string[] { address }, subject, body);
        }

        /// <summary>
        /// Sending an email to given address(es), with given subhect, and given body
        /// </summary>
        /// <param name="addresses">Email adresses for sending email to</param>
        /// <param name="subject">Subject for send email</param>
        /// <param name="body">Body for send email</param>
        /// <returns></returns>
        public async Task<bool> SendMailAsync(string[] addresses, string subject, string body)
        {
            // Uses the EWSService left by the last Connect directly, with no ConnectIfNot check
            // first.
            EmailMessage msg = new EmailMessage(EWSService);
            msg.ToRecipients.AddRange(addresses);
            msg.Subject = subject;
            // The body text is sent as HTML.
            msg.Body = new MessageBody(BodyType.HTML, body);
            // Send delivers the message without saving a copy to Sent Items.
            msg.Send();

            // true is returned whenever Send returns. Failures reach the caller as exceptions,
            // never as false.
            return true;
        }

        public string GetFolderPath(FolderId folderId)
        {
            // Declares the string MAPI property tagged 0x66B5, named PR_FULL_FOLDER_PATH here, so
            // that the bind below can load it together with the standard properties.
            ExtendedPropertyDefinition PR_FULL_FOLDER_PATH = new ExtendedPropertyDefinition(0x66B5, MapiPropertyType.String);
            Folder f = Folder.Bind(EWSService, folderId, new PropertySet(BasePropertySet.FirstClassProperties, PR_FULL_FOLDER_PATH));

            object path;
            // The result of TryGetProperty is not checked. If the property is missing, path stays
            // null and the method returns null, which ProcessMessagesAsync stores as
            // MessageFoundInFolder.
            f.TryGetProperty(PR_FULL_FOLDER_PATH, out path);
            // Each occurrence of character 65534 in the stored path is replaced with a backslash,
            // and a null path passes through as null.
            return ((string)path)?.Replace((char)65534, '\\');
        }
    }

}
