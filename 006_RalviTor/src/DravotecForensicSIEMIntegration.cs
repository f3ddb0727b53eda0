/*
 * Runs a WebSocket client that receives event messages from the configured Dravotec web service
 * and writes each valid one as a JSON file into the queue folder, where ProcessForensicSIEMFiles
 * watches for *.json files. Run checks the configuration and then blocks on Connect. Connect
 * loops: it opens a new socket with a bearer token and an optional proxy, awaits Receive until the
 * socket leaves the Open state, and then connects again. Failed tries in a row are counted and
 * spaced by RETRYWAIT, and once the count passes MAXTRYCOUNT an admin mail is sent and the Aborted
 * event is raised. Clearing KeepAlive from another thread aborts the live socket, and the loop
 * then stops.
 */
using Logger;
using MicrosoftEWSIntegration;
using MicrosoftGraphIntegration;

using ELDADEXRealTimeResponseData;
using ELDADEXRealTimeResponseData.Config;

using QuavaNia;

using System;
using System.Configuration.Install;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace RalviTor
{
    internal class DravotecForensicSIEMIntegration
    {
        /// <summary>
        /// Counts failed tries in a row, not tries in total, because the counter is reset after
        /// each good connect. A failure that sees counter k logs, sets k+1 and waits, so failures
        /// one to ten each wait 10 s and the eleventh gives up.
        /// </summary>
        private const int MAXTRYCOUNT = 10;
        /// <summary>
        /// Milliseconds (10 s). The wait is Thread.Sleep, so it blocks the thread that Run was
        /// called on.
        /// </summary>
        private const int RETRYWAIT = 10000;

        private Logger.Logger _logger;
        private ClientWebSocket _socket;
        /// <summary>
        /// A default CancellationToken can never be cancelled, so a pending connect or receive ends
        /// only through Abort, a server close or an error.
        /// </summary>
        private CancellationToken _cancellationToken;
        private const int _defaultBufferSize = 8192;
        private bool _keepAlive;
        private bool _isAborted;
        private bool _connected;
        private BaseConfig _config;

        /// <summary>
        /// Raised only from the give-up branch in Connect, after KeepAlive has been cleared and
        /// IsAborted set.
        /// </summary>
        public event EventHandler<EventArgs> Aborted;
        protected virtual void OnAborted(EventArgs e)
        {
            EventHandler<EventArgs> raiseEvent = Aborted;
            raiseEvent?.Invoke(this, e);
        }

        public bool IsAborted => _isAborted;
        /// <summary>
        /// Clearing the flag aborts a socket that is open or still connecting, so a pending
        /// ConnectAsync or ReceiveAsync throws and the loop in Connect can see the cleared flag.
        /// Setting it to true touches no socket.
        /// </summary>
        public bool KeepAlive
        {
            get => _keepAlive;
            set
            {
                if (!value)
                {
                    if (_socket != null)
                    {
                        if (_socket.State == WebSocketState.Open ||
                            _socket.State == WebSocketState.Connecting)
                        {
                            _socket.Abort();
                        }
                    }
                }
                _keepAlive = value;
            }
        }

        public bool Connected => _connected;

        /// <summary>
        /// Blocks the calling thread until Connect returns, which happens only after KeepAlive is
        /// cleared or the retries run out.
        /// </summary>
        internal void Run(object config)
        {
            _logger = Logger.Logger.GetLog();

            // The exact type must match, so an instance of a class derived from BaseConfig is
            // rejected as well.
            if (config != null && config.GetType() == typeof(BaseConfig))
            {
                _config = (BaseConfig)config;
            }
            else
            {
                // Reports to the Windows event log under MainService's log and source names; any
                // error in writing there is rethrown to the caller.
                using (EventLog eventLog = new EventLog(MainService.EventLogName))
                {
                    try
                    {
                        eventLog.Source = MainService.EventSourceName;
                        eventLog.WriteEntry("[DravotecForensicSIEMIntegration] Configuration is missing or has an incorrect format.", EventLogEntryType.Error);
                    }
                    catch (System.Exception)
                    {
                        throw;
                    }
                }

                return;
            }


            _logger.Info("[DravotecForensicSIEMIntegration] Starting...");
            // Both flags are reset, so the loop in Connect can run again after an earlier stop on
            // the same instance.
            _keepAlive = true;
            _isAborted = false;

            _logger.Trace("[DravotecForensicSIEMIntegration] Awaiting connection...");

            // Wait rethrows an exception from Connect wrapped in an AggregateException.
            Connect().Wait();
            _logger.Info("[DravotecForensicSIEMIntegration] Stopped.");
        }

        private async Task Connect()
        {
            int _tryCount = 0;
            _socket = null;
            _cancellationToken = new CancellationToken();

            // Each pass makes one connection and receives on it until it ends. Because _connected
            // is set back to false after Receive returns, the loop connects again while KeepAlive
            // holds and IsAborted is unset.
            while (!_connected && KeepAlive && !IsAborted)
            {
                try
                {
                    // A new ClientWebSocket is made on each pass because one instance cannot
                    // connect a second time; the finally block disposes the old one.
                    _socket = new ClientWebSocket();
                    _socket.Options.SetRequestHeader("Authorization", $"Bearer {_config.ELDADEXConfiguration.DravotecWebService.Credential.DecryptedSecret}");
                    // The client sends a keep-alive ping every 60 seconds.
                    _socket.Options.KeepAliveInterval = new TimeSpan(0, 0, 60);

                    _logger.Trace($"[DravotecForensicSIEMIntegration] Try to connect to {_config.ELDADEXConfiguration.DravotecWebService.Url}");

                    var wsUrl = new Uri(_config.ELDADEXConfiguration.DravotecWebService.Url);
                    var proxySettings = new ProxySettings();
                    // GetProxy replaces proxySettings through its out parameter, so the object
                    // made on the line above is not what gets tested. When proxySettings is null,
                    // only the proxy details are not logged.
                    _socket.Options.Proxy = _config.ELDADEXConfiguration.GetProxy(ProxyType.DravotecProxy, out proxySettings);
                    if (proxySettings != null)
                    {
                        _logger.Debug($"[DravotecForensicSIEMIntegration] Using proxy (address:port): {proxySettings.Url}:{proxySettings.Port}");
                        if(proxySettings.Credential != null && !proxySettings.Credential.IsEmpty)
                        {
                            _logger.Trace($"[DravotecForensicSIEMIntegration] Using proxy with user credential: {proxySettings.Credential.DecryptedId}");
                        }
                    }

                    await _socket.ConnectAsync(wsUrl, _cancellationToken);

                    _connected = true;
                    // Resets the count, so only failures since the last good connect lead toward
                    // giving up.
                    _tryCount = 0;
                    _logger.Info($"[DravotecForensicSIEMIntegration] Connected to {_config.ELDADEXConfiguration.DravotecWebService.Url}");
                    _logger.Trace("[DravotecForensicSIEMIntegration] Awaiting events");
                    // Task.WhenAll around one task simply awaits Receive, and an exception from
                    // Receive lands in the catch blocks below.
                    await Task.WhenAll(Receive(_socket, _config, _logger));
                    // Receive ends when the server closes the connection: connect again.
                    _connected = false;
                }
                catch (ThreadAbortException)
                {
                    _connected = false;
                    _logger.Info("[DravotecForensicSIEMIntegration] Termination request received");
                }
                // A failure before the connection stands (a bad URL, a proxy error) counts as a
                // failed try as well.
                catch (Exception e) when (e is WebSocketException || !_connected)
                {
                    _connected = false;
                    // Clearing KeepAlive aborts the socket, and that surfaces here as a
                    // WebSocketException; the loop ends without counting a try.
                    if (!KeepAlive)
                    {
                        if (_socket != null)
                        {
                            _socket.Dispose();
                        }
                        break;
                    }

                    if (_tryCount < MAXTRYCOUNT)
                    {
                        // The post-increment writes the count from before this failure into the
                        // message and then raises it.
                        _logger.Error(e.InnerException, $"[DravotecForensicSIEMIntegration] Possible SIEM connection failure, {_tryCount++} try to reconnect.");
                        Thread.Sleep(RETRYWAIT);

                        // Checked again because KeepAlive may have been cleared during the 10 s
                        // wait.
                        if (!KeepAlive)
                        {
                            break;
                        }

                        if (_socket != null)
                        {
                            _socket.Dispose();
                        }
                    }
                    else
                    {
                        string subject = "Possible SIEM connection failure";
                        // {0} is the try limit, {1} the service URL, {2} an HTML line break and
                        // {3} a non-breaking space, so the URL stands on its own line behind four
                        // spaces.
                        string content = string.Format("The RalviTor could not connect to the Dravotec SIEM Service at:{2}{3}{3}{3}{3}{1}" +
                            "{2}The maximum number ({0}) of connection tries are reached. The service application will shut down immediately." +
                            "{2}Please solve the connection problem and restart the service application.",
                            MAXTRYCOUNT,
                            _config.ELDADEXConfiguration.DravotecWebService.Url,
                            "<br/>", "&nbsp;");
                        // The call is async void, so it returns at its first await, and the rest
                        // of this branch can run while the mail is still on its way.
                        SendMailUsingConnectedMailSystem(_config, subject, content);

                        // Done through the property, so a socket still open is aborted, and the
                        // loop condition is false on the next check.
                        KeepAlive = false;
                        _isAborted = true;
                        OnAborted(new EventArgs());
                    }

                }
                catch (Exception e)
                {
                    _connected = false;
                    _logger.Error(e, "[DravotecForensicSIEMIntegration] SIEM connection exception");
                    if (KeepAlive)
                    {
                        Thread.Sleep(RETRYWAIT);
                    }
                }
                finally
                {
                    // Runs after each pass, including one where the server closed the connection
                    // normally.
                    if (_socket != null)
                    {
                        _socket.Dispose();
                    }
                    _logger.Trace("[DravotecForensicSIEMIntegration] SIEM socket closed");
                }
            }
        }

        /// <summary>
        /// Reads whole messages while the socket is Open. Each one becomes an ELDADEXEvent, and a
        /// valid one is written to the queue folder named after its RMXId.
        /// </summary>
        private static async Task Receive(ClientWebSocket socket, BaseConfig config,
            Logger.Logger logger)
        {
            while (socket.State == WebSocketState.Open)
            {
                // Each message gets a fresh buffer sized from the configuration.
                CancellationToken cancellationToken = new CancellationToken();
                // A size of 0 means the default of 8192 bytes. A message larger than the buffer,
                // or split into frames, arrives in pieces, which are joined up to its end.
                byte[] buffer = new byte[(config.ELDADEXConfiguration.DravotecWebService.ReceiveBufferSize == 0 ?
                    _defaultBufferSize : config.ELDADEXConfiguration.DravotecWebService.ReceiveBufferSize)];

                var message = new MemoryStream();
                WebSocketReceiveResult result;
                do
                {
                    result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), cancellationToken);
                    // Only result.Count bytes are valid in the buffer; the rest may hold data from
                    // an earlier piece.
                    message.Write(buffer, 0, result.Count);
                } while (!result.EndOfMessage);
                // The bytes are decoded only after the last piece, so a multi-byte UTF-8 character
                // split between pieces still decodes correctly.
                var triggered = Encoding.UTF8.GetString(message.ToArray());

                var eldadexEvent = new ELDADEXEvent(triggered);
                if (eldadexEvent.LastResult.IsOK)
                {
                    // A blank id would leave only ".json" as the file name, so a fixed placeholder
                    // is used.
                    if (string.IsNullOrWhiteSpace(eldadexEvent.RMXId))
                    {
                        eldadexEvent.RMXId = "missing_rmxid";
                    }
                    // The name is {RMXId}.json with invalid characters replaced, passed through
                    // ToolBox.GetFilenameWithCounter inside QueuePath.
                    eldadexEvent.Write(ToolBox.GetFilenameWithCounter(Path.Combine(config.QueuePath,
                        $"{ToFileName(eldadexEvent.RMXId)}.json")));
                }
                else
                {
                    // The message is dropped after this log entry and the loop goes on to the next
                    // one.
                    logger.Error($"[DravotecForensicSIEMIntegration] {eldadexEvent.JobData.LastResult.GetFullResultInformation()}");
                }
            }
        }

        /// <summary>
        /// Replaces each character that Path.GetInvalidFileNameChars reports with '_' and keeps the
        /// length. On Windows, "a/b:c" becomes "a_b_c".
        /// </summary>
        private static string ToFileName(string id)
        {
            var invalid = Path.GetInvalidFileNameChars();
            var chars = id.ToCharArray();
            for (int i = 0; i < chars.Length; i++)
            {
                if (Array.IndexOf(invalid, chars[i]) >= 0)
                {
                    chars[i] = '_';
                }
            }
            return new string(chars);
        }

        /// <summary>
        /// Sends the admin notification through GraphApi when that is the configured version and
        /// through EWS otherwise. If no connection is established, or anything throws, it logs a
        /// Fatal entry holding a plain-text form of the content instead.
        /// </summary>
        private async void SendMailUsingConnectedMailSystem(BaseConfig config, string subject, string content)
        {
            if (config == null ||
                config.ELDADEXConfiguration == null)
            {
                _logger.Error((string)null, $"[DravotecForensicSIEMIntegration/SendMail] Configuration not found or corrupt.");
                return;
            }

            // Turns the HTML into one line of text: each &nbsp; becomes a space, and <br>, <br/>
            // and newlines become "; ". For example "at:<br/>&nbsp;&nbsp;&nbsp;&nbsp;URL" becomes
            // "at:;     URL".
            string _errorContent = $"[DravotecForensicSIEMIntegration/SendMail] EMail-Error Message could not be sent. Message: {content.Replace("&nbsp;", " ").Replace("<br>", "; ").Replace("<br/>", "; ").Replace(Environment.NewLine, "; ")}";
            try
            {
                _logger.Info($"[DravotecForensicSIEMIntegration/SendMail] Trying to send error notification to Admin.");

                IMicrosoftExchangeApi _exchange = null;
                var callerId = "DravotecForensicSIEMIntegration";
                // The version is read from ExchangeServer, the single server setting, not from the
                // ExchangeServers list.
                if (config.ELDADEXConfiguration.ExchangeServer.Version == ExchangeVersion.GraphApi)
                {
                    _exchange = new MessageHandler(config, callerId);
                }
                else
                {
                    _exchange = new EWS(config, callerId);
                }
                if (_exchange.ConnectionEstablished)
                {
                    var notification = new NotificationBuilder(_exchange, config, null, QuavaNia.MessageTypes.Admin, callerId, subject, content);
                    await notification.SendMailAsync();
                    _logger.Debug($"[DravotecForensicSIEMIntegration/SendMail] Sent mail to Admin.");
                    _logger.Trace($"[DravotecForensicSIEMIntegration/SendMail] Sent mail to Admin: {notification.MailAddress}");
                    return;
                }
                else
                {
                    _logger.Fatal(null, _errorContent);
                }
            }
            catch (Exception ex)
            {
                _logger.Fatal(null, ex, _errorContent);
            }
        }
    }
}
