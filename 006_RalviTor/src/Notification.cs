/*
 * Sends or queues notifications for one processed job according to the flags on its rule. The
 * recipient mail and the administrator case are tested independently, so one call may handle both.
 * For administrators, the job gets either an immediate mail or a copy of its file for the daily
 * digest. The digest copy goes to DigestPath/<rule id>/<recipient>/, the two-level layout that
 * ProcessDailyDigest scans. Notify is async void, so callers cannot wait for the sends or see
 * their results, and outcomes appear only in the log.
 */
using System;
using System.IO;
using ELDADEXRealTimeResponseData;
using ELDADEXRealTimeResponseData.Config;
using QuavaNia;
using Logger;

namespace RalviTor
{
    class Notification
    {
        private static Logger.Logger _logger = Logger.Logger.GetLog();

        public static async void Notify(BaseConfig config, ELDADEXJob job, IMicrosoftExchangeApi exchange)
        {
            if (job.RuleData != null)
            {
                NotificationBuilder notification = null;

                // Each flag is tested separately, so a rule with both the recipient and
                // administrator flags sends the recipient mail first and then handles the
                // administrator branch.
                if (job.RuleData.Notification.HasFlag(Notifications.NotifyRecipient))
                {
                    notification = new NotificationBuilder(exchange, config, job, MessageTypes.Users);

                    _logger.Info(
                        job.JobId,
                        "Function[ServiceNotification] Send Notification to recipient."
                        );

                    // A false result is only logged as a warning and does not stop the
                    // administrator branches below.
                    if (await notification.SendMailAsync())
                    {
                        _logger.Trace(
                                job.JobId,
                                String.Format("Function[ServiceNotification] Send notification to recipient: {0}",
                                    notification.MailAddress)
                                );
                    }

                    else
                    {
                        _logger.Warn(
                            job.JobId,
                            "Function[ServiceNotification] Notification can't be sent to recipient."
                            );
                    }
                }

                if (job.RuleData.Notification.HasFlag(Notifications.NotifyAdministrator) && job.RuleData.AdminNotificationType == NotificationTypes.SingleMailForEveryEvent)
                {
                    notification = new NotificationBuilder(exchange, config, job, MessageTypes.Admin);

                    _logger.Info(
                        job.JobId,
                        "Function[ServiceNotification] Send notification to additional recipient."
                        );

                    if (await notification.SendMailAsync())
                    {
                        _logger.Trace(
                                job.JobId,
                                String.Format("Function[ServiceNotification] Send notification to additional recipient: {0}",
                                    notification.MailAddress)
                                );
                    }

                    else
                    {
                        _logger.Warn(
                            job.JobId,
                            "Function[ServiceNotification] Notification can't be sent to additional recipient."
                            );
                    }
                }

                // Instead of mailing now, the job file is parked for ProcessDailyDigest, which
                // later reads every *.json file in each recipient folder.
                if (job.RuleData.Notification.HasFlag(Notifications.NotifyAdministrator) && job.RuleData.AdminNotificationType == NotificationTypes.DailyDigest)
                {
                    // A blank or whitespace AdminNotificationAddress falls back to the decrypted
                    // id of the configured server credential. For example, rule id R1 with no
                    // address stores the file under DigestPath/R1/<that id>/, and the digest logs
                    // that folder name as its recipient.
                    string recipient = String.IsNullOrWhiteSpace(job.RuleData.AdminNotificationAddress) ?
                        config.ELDADEXConfiguration.ExchangeServer.Credential.DecryptedId : job.RuleData.AdminNotificationAddress;

                    string targetpath = Path.Combine(config.DigestPath, job.RuleData.Id, recipient);

                    // CreateDirectory builds every missing level, the rule folder included.
                    if (!Directory.Exists(targetpath))
                        Directory.CreateDirectory(targetpath);

                    FileInfo finfo = new FileInfo(job.FileName);

                    // A job queued again (a retried job keeps its id and file name) replaces its
                    // earlier copy, so it is reported once.
                    File.Copy(job.FileName, Path.Combine(targetpath, finfo.Name), true);

                    _logger.Info(
                            job.JobId,
                            "Function[ServiceNotification] Information stored for digest."
                            );

                    _logger.Trace(
                            job.JobId,
                            String.Format("Function[ServiceNotification] Information stored for recipient: {0}",
                                recipient)
                            );
                }
            }

            else
            {
                // Without rule data no flag can be read, so nothing is sent or stored for this
                // job.
                _logger.Error(
                    job.JobId,
                    "Function[ServiceNotification] Missing rule."
                    );
            }
        }
    }
}
