/*
 * Builds a notice mail and sends it through IMicrosoftExchangeApi. The short constructor reads the
 * template chosen by message type from config.TemplatePath and fills in the job before the main
 * constructor picks the subject and address. SendMailAsync then sends once and turns every failure
 * into false, logging any exception. DoTextReplacements lets the daily digest fill its own
 * template with the same placeholders.
 */
using System;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using ELDADEXRealTimeResponseData;
using ELDADEXRealTimeResponseData.Config;
using RalviTor;

namespace QuavaNia
{
    /// <summary>
    /// The values are used as indexes into TemplateNames, so each value needs its template name at
    /// the same position there.
    /// </summary>
    public enum MessageTypes
    {
        Users,
        Admin,
        AdminDigest
    }

    /// <summary>
    /// One notice mail. Users go to the event's recipient; admin mails to the rule's admin address,
    /// else (and without a job) to the config's NotificationMailAddress. The body is the type's
    /// template with the job filled in, the subject its &lt;title&gt;, unless both are given.
    /// </summary>
    internal class NotificationBuilder
    {
        private static readonly string[] TemplateNames = { "ELDADEXRealTimeResponse_User.html", "ELDADEXRealTimeResponse_Admin.html", "ELDADEXRealTimeResponse_Admin_Digest.html" };

        private readonly IMicrosoftExchangeApi _exchange;
        private readonly string _callerId;

        public string MailAddress { get; }
        public string Subject { get; }
        public string Body { get; }

        public NotificationBuilder(IMicrosoftExchangeApi exchange, BaseConfig config, ELDADEXJob job, MessageTypes messageType)
            : this(exchange, config, job, messageType, "Notification", null, ReadTemplate(config, job, messageType))
        {
        }

        public NotificationBuilder(IMicrosoftExchangeApi exchange, BaseConfig config, ELDADEXJob job, MessageTypes messageType, string callerId, string subject, string body)
        {
            _exchange = exchange;
            _callerId = callerId;
            Body = body;
            // A body without a <title> element, or a null body, gives a null subject here.
            Subject = string.IsNullOrWhiteSpace(subject) ? ToolBox.ParseHTMLElement(body, "title") : subject;
            // For Users, a job without event data leaves MailAddress null, and SendMailAsync then
            // returns false. Admin mails need config to be non-null because they may fall back to
            // its address.
            if (messageType == MessageTypes.Users)
                MailAddress = job?.EventData?.Recipient;
            else
                MailAddress = string.IsNullOrWhiteSpace(job?.RuleData?.AdminNotificationAddress) ? config.ELDADEXConfiguration.NotificationMailAddress : job.RuleData.AdminNotificationAddress;
        }

        /// <summary>
        /// False without a body (template missing) or address, or when the mail system fails.
        /// </summary>
        public async Task<bool> SendMailAsync()
        {
            if (Body == null || string.IsNullOrWhiteSpace(MailAddress))
                return false;
            try
            {
                // The task is awaited inside the try, so an exception from the mail call is caught
                // and logged, not thrown.
                return await _exchange.SendMailAsync(MailAddress, Subject, Body);
            }
            catch (Exception e)
            {
                Logger.Logger.GetLog().Error(e, $"Function[NotificationBuilder/{_callerId}] Mail to {MailAddress} failed.");
                return false;
            }
        }

        private static string ReadTemplate(BaseConfig config, ELDADEXJob job, MessageTypes messageType)
        {
            string file = Path.Combine(config.TemplatePath, TemplateNames[(int)messageType]);
            // A missing template file gives a null body, which SendMailAsync refuses to send.
            return File.Exists(file) ? Fill(job, File.ReadAllText(file)) : null;
        }

        internal static string DoTextReplacements(ProcessDailyDigest digest, string template)
        {
            // Uses the digest's Job, so a digest template gets the same single-job values; the
            // loop markers are only removed, not repeated.
            return Fill(digest.Job, template);
        }

        /// <summary>
        /// Replaces each {{NAME}} by the job's value, HTML-encoded, and drops the loop markers.
        /// </summary>
        private static string Fill(ELDADEXJob job, string template)
        {
            ELDADEXEvent e = job?.EventData;
            InternalMessageInformation m = job?.MessageInformation;
            // TIMESTAMP is converted to local time before formatting, while RECEIVED is formatted
            // as stored.
            string[,] values = {
                { "JOBID", job?.JobId }, { "TIMESTAMP", job?.TimeStamp?.ToLocalTime().ToString() },
                { "STATUS", job?.Status.ToString() }, { "ACTIONRESULT", job?.ActionResult.ToString() },
                { "RULEID", job?.RuleData?.Id }, { "RULEDESCRIPTION", job?.RuleData?.Description }, { "ACTION", job?.RuleData?.Action.ToString() },
                { "RECIPIENT", e?.Recipient }, { "SENDER", e?.Sender }, { "SOURCEIP", e?.SourceIp }, { "MIMEID", e?.MimeId }, { "RMXID", e?.RMXId },
                { "THREATTYPE", e?.MetaData?.ThreatType }, { "DETAILS", e?.MetaData?.Details },
                { "SUBJECT", m?.MessageSubject }, { "FOLDER", m?.MessageFoundInFolder }, { "RECEIVED", m?.MessageReceiptTime?.ToString() } };
            // String.Replace is case-sensitive, so "{{jobid}}" is left as it is, as is any name
            // not in the table. For example, sender a<b>@x becomes a&lt;b&gt;@x, and a null value
            // becomes empty text.
            for (int i = 0; i < values.GetLength(0); i++)
                template = template.Replace("{{" + values[i, 0] + "}}", WebUtility.HtmlEncode(values[i, 1] ?? ""));
            return template.Replace("{{LOOP}}", "").Replace("{{/LOOP}}", "");
        }
    }
}
