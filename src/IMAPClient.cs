/*
 * Connects to an IMAP server with Chilkat and returns the UIDs of Inbox messages to work on.
 * GetMessages and QueryEmails both create the Imap object and call Initialize, which sets TLS,
 * peek mode, timeouts and proxy and connects. They then log in, select Inbox and search by UID,
 * handing the connected Imap back through an out parameter so the caller can fetch from the same
 * session. GetMessages picks its start through GetUIDToProcess, which falls back to
 * GetUIDOfTimestamp on a first run, and caps the count at the bundle size; QueryEmails takes an
 * explicit UID range and fetches each message in full.
 */
using System;
using System.Collections.Generic;
using MqRulesNET;
using MqUtilsNET;
using Chilkat;
using MqCenCore;

namespace MqMailCheck
{
    class IMAPClient
    {
        /// <summary>
        /// 993 is the standard IMAP port for implicit TLS.
        /// </summary>
        public const int DEFAULT_PORT = 993;
        /// <summary>
        /// 143 is the standard plain IMAP port, where STARTTLS can upgrade the connection.
        /// </summary>
        public const int UNSECURE_PORT = 143;
        /// <summary>
        /// SASL mechanism under which the value passed as the password to Login is an OAuth2 access
        /// token.
        /// </summary>
        public const string AUTH_METHOD = "XOAUTH2";

        /// <summary>
        /// Supplies BundleSize, Debug and UseTidyDLL to the methods of this class; GetMessages also
        /// receives a parameters object of its own, which it uses only for
        /// TimestampFirstEmailToProcess.
        /// </summary>
        private MailIntegrationParameters _integrParams;

        public IMAPClient(MailIntegrationParameters integrParams)
        {
            _integrParams = integrParams;
        }

        /// <summary>
        /// Get messages from IMAP server.
        /// </summary>
        /// <param name="integration">The MqMailIntegration.</param>
        /// <param name="project">Current project.</param>
        /// <param name="session">Current session.</param>
        /// <param name="imap">The Chilkat IMAP Object.</param>
        /// <returns>List of message id</returns>
        public List<string> GetMessages(MqMailIntegration integration, VNProject project, MqCenCore.MqCensusSessionCore session, out Imap imap, MailIntegrationParameters integrParams)
        {
            // The out Imap is set to null first, so it stays null only if constructing Imap
            // throws; every failure after that is logged, and the list returned holds whatever
            // UIDs were collected.
            imap = null;
            List<string> msgIds = new List<string>();
            int id_ci = integration.ConfigurationItemID;
            // Whether a record exists for this configuration item in the IntegrationHelper project
            // decides the login mode below: OAuth token when present, mailbox password when
            // absent.
            DtsRecord dtsrec = session.Projects.Get(VNProject.ProjTemplate.IntegrationHelper).Records.GetRecord(id_ci);
            try
            {
                  imap = new Imap();
                var success = Initialize(imap, integration, project, session);
                if (!success)
                {
                    MqEventLog.LogError("Error on Iniatilize:" + imap.LastErrorText);
                }

                else
                {
                    if (dtsrec == null)
                    {
                        MqEventLog.LogInformation("NO OAUTH For this Account:" + integration.Name);

                        success = imap.Login(integration.Mailbox, integration.Password);
                    }

                    else
                    {
                        imap.VerboseLogging = true;

                        MqEventLog.LogInformation("Value of AccessToken:" + "***");
                        imap.AuthMethod = AUTH_METHOD;
                        // With AuthMethod set to XOAUTH2, the stored access token is sent in place
                        // of the password.
                        success = imap.Login(integration.Mailbox, dtsrec.GetFieldValueS(ConfigurationItem.DtsFields.AccessToken));

                    }

                    MqEventLog.LogInformation("Connected to :" + imap.ConnectedToHost);
                    if (!success)
                    {
                        MqEventLog.LogError("Error from imap:" + imap.LastErrorText);
                    }
                    else
                    {
                        MqEventLog.LogInformation("IMAPClient.GetMessages, logged in to mailbox: " +
                            integration.Mailbox + ", now opening Inbox.");
                        success = imap.SelectMailbox("Inbox");
                        if (!success)
                        {
                            MqEventLog.LogError(imap.LastErrorText);
                        }
                    }

                    // Taken from the last processed UID plus one, or from the integration's start
                    // timestamp on a first run.
                    int uid_toprocess = GetUIDToProcess(integration, imap);
                     
                    // A start timestamp in the parameters overrides the UID derived from the
                    // database.
                    if (integrParams.TimestampFirstEmailToProcess != DateTime.MinValue)
                    {
                        uid_toprocess = GetUIDOfTimestamp(imap, integrParams.TimestampFirstEmailToProcess);
                    }



                    // "UID n:*" asks for every message from n up to the highest UID, and the true
                    // argument makes the returned set hold UIDs rather than sequence numbers.
                    MessageSet msgset = imap.Search("UID " + uid_toprocess + ":*", true);
                    if (!imap.LastMethodSuccess)
                    {
                        MqEventLog.LogError(imap.LastErrorText);
                    }
                    else if (msgset != null)
                    {
                        int nmsgs = msgset.Count;
                        MqEventLog.LogInformation("IMAPClient.GetMessages, Found " + nmsgs + " new emails to process for mailbox " + integration.Mailbox
                            + " but will process a max of " + _integrParams.BundleSize, MqEventLog.EventLogLevel.Always);
                        // The cap counts messages before the filter below, so with BundleSize 100
                        // and 250 matches the loop looks at the first 100 UIDs and may return 99
                        // of them.
                        if ( nmsgs > _integrParams.BundleSize)
                        {
                            nmsgs = _integrParams.BundleSize;
                        }
                        for (int i = 0; i < nmsgs; ++i)
                        {
                            // Under IMAP, n:* still matches the newest message when n is above
                            // every UID. With last processed UID 120 the search is "UID 121:*"; if
                            // nothing is new it returns 120, which is dropped here so it is not
                            // handled twice.
                            if (msgset.GetId(i) != (uid_toprocess - 1))
                            {
                                msgIds.Add(msgset.GetId(i).ToString());
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Any exception is logged and the UIDs gathered so far are still returned.
                MqEventLog.LogError(e);
            }
            
             
            return msgIds;
        }

         

        /// <summary>
        /// Initiate IMAP object.
        /// </summary>
        /// <param name="imap">The Chilkat IMAP Object.</param>
        /// <param name="integration">The mail integration.</param>
        /// <param name="project">Current project.</param>
        /// <param name="session">Current session.</param>
        /// <returns>True if initiate IMAP success</returns>
        private bool Initialize(Imap imap, MqMailIntegration integration, VNProject project, MqCenCore.MqCensusSessionCore session)
        {
            // Sets up the Imap object and connects to integration.Hostname on integration.Port,
            // trying implicit SSL first and STARTTLS second.
            MqEventLog.LogInformation("Starting Initialize");
            bool success = false;
            try
            {
                imap.UnlockComponent("CHILKAT_UNLOCK_CODE_PLACEHOLDER");
                imap.KeepSessionLog = true;
                imap.Ssl = true;
              
                imap.Port = integration.Port;
                 
                // Set peek emails
                if (_integrParams.Debug ||
                    (session.Settings.GetSettingValueYN(MqCenCore.ConfigurationItemManager.Setting.CensusMailPeekEmails) == MqUtilsNET.YesNo.Values.YES))
                {
                    // In peek mode fetched messages are not marked as seen on the server, so debug
                    // runs or the peek setting leave the mailbox unchanged.
                    imap.PeekMode = true;
                }
                else
                {
                    imap.PeekMode = false;
                }

                int id_ci = integration.ConfigurationItemID;


                // Set oauth2 credentials
                MqCenCore.DtsRecord dtsrec = session.Projects.Get(VNProject.ProjTemplate.IntegrationHelper).Records.GetRecord(id_ci);
                if (dtsrec != null)
                {
                     
                    new MqCenCore.Oauth2(id_ci, session);
                   
                 }

                // A connect timeout that reads as 0 is replaced by 15.
                int connectTimeout = MqCenUtils.IfNullL(session.Settings.GetPropertyValue(MqCenCore.ConfigurationItemManager.Property.ImapConnectTimeout, project));
                if (connectTimeout == 0) // default value
                    connectTimeout = MailboxProcessor.CONNECTION_TIMEOUT_DEFAULT;
                imap.ConnectTimeout = connectTimeout;

                // Same default rule for the read timeout: 0 becomes 15.
                int readTimeout = MqCenUtils.IfNullL(session.Settings.GetPropertyValue(MqCenCore.ConfigurationItemManager.Property.ImapReadTimeout, project));
                if (readTimeout == 0) // default value
                    readTimeout = MailboxProcessor.READ_TIMEOUT_DEFAULT;
                imap.ReadTimeout = readTimeout;

                // Get proxy settings
                MqCenCore.DtsRecord proxyRecord = session.Settings.GetRecord(
                    MqCenCore.ConfigurationItemManager.ConfigurationItemType.Proxy, (int)MqCenCore.ConfigurationItemManager.Proxy.CensusMail);
                if (proxyRecord != null)
                {
                    var proxyFields = proxyRecord.GetFieldValues(
                        ConfigurationItem.DtsFields.Method.ID,
                        ConfigurationItem.DtsFields.Domain.ID,
                        ConfigurationItem.DtsFields.HostName.ID,
                        ConfigurationItem.DtsFields.Port.ID,
                        ConfigurationItem.DtsFields.Username.ID,
                        ConfigurationItem.DtsFields.Password.ID
                    );

                    // The proxy is configured only when the stored auth method is non-empty;
                    // otherwise the host, port and credentials in the record are ignored.
                    imap.HttpProxyAuthMethod = proxyFields.Get(ConfigurationItem.DtsFields.Method).ValueS;
                    if (!string.IsNullOrEmpty(imap.HttpProxyAuthMethod))
                    {
                        imap.HttpProxyDomain = proxyFields.Get(ConfigurationItem.DtsFields.Domain).ValueS;
                        imap.HttpProxyHostname = proxyFields.Get(ConfigurationItem.DtsFields.HostName).ValueS;
                        imap.HttpProxyPort = proxyFields.Get(ConfigurationItem.DtsFields.Port).ValueL;
                        imap.HttpProxyUsername = proxyFields.Get(ConfigurationItem.DtsFields.Username).ValueS;
                        // The stored proxy password is decrypted before use.
                        imap.HttpProxyPassword = MqCenUtils.Decrypt(proxyFields.Get(ConfigurationItem.DtsFields.Password).ValueS);
                    }
                }
                success = imap.Connect(integration.Hostname);
                MqEventLog.LogInformation("ImapConnected to :" + integration.Hostname);
                if (!success)
                {
                    MqEventLog.LogInformation("Failed connecting, trying with StartTls = true ");
                    // AutoFix is turned off so the library does not reset Ssl and StartTls to
                    // match the port number, which would undo this retry's settings.
                    imap.AutoFix = false;
                    // The second attempt connects in plain text on the same port and upgrades it
                    // with STARTTLS.
                    imap.StartTls = true;
                    imap.Ssl = false;
                    success = imap.Connect(integration.Hostname);
                }
                MqEventLog.LogInformation("IMAPClient.Initialize IMAP is using a Connect timeout of '" + connectTimeout + "' as well as a Read timeout of '" + readTimeout + "'.");
            }
            catch (Exception e)
            {
                // An exception here skips the rest of the setup, and success keeps its last
                // assigned value.
                MqEventLog.LogError(e);
            }

            return success;
        }

        /// <summary>
        /// Returns the first UID to search from. Example: a stored last UID of 120 gives 121; no
        /// stored UID (0) triggers a lookup by the integration timestamp.
        /// </summary>
        private int GetUIDToProcess(MqMailIntegration integration, Imap imap)
        {
            // A stored UID that reads as 0 marks a mailbox that has never been processed.
            int uid_toprocess = MqCenUtils.IfNullL(integration.LastProcessedEmailUID);
            MqEventLog.LogInformation("IMAPClient.GetUIDToProcess, From the integration in the db, the last message UID: " +
                uid_toprocess + " for mailbox " + integration.Mailbox, MqEventLog.EventLogLevel.Always);
            if (uid_toprocess == 0)
            {
                MqEventLog.LogInformation("IMAPClient.GetUIDToProcess, No email defined. Since we will start " +
                    "processing emails for the first time, get the message UID of this timestamp (local date): " + integration.TimeStamp.ToLocalTime() +
                    " for mailbox " + integration.Mailbox, MqEventLog.EventLogLevel.Always);
                uid_toprocess = GetUIDOfTimestamp(imap, integration.TimeStamp);
                // When no message on or after the timestamp is found, processing starts from UID
                // 1, meaning the whole Inbox.
                if (uid_toprocess == 0)
                {
                    uid_toprocess = 1;
                }
                MqEventLog.LogInformation("IMAPClient.GetMessages, We will start processing emails for the first time, the first message UID of this timestamp is: " +
                    uid_toprocess + " for mailbox " + integration.Mailbox, MqEventLog.EventLogLevel.Always);
            }
            else
            {
                //get the next uid
                uid_toprocess++;
            }
            return uid_toprocess;
        }

        /*
        Gets the message UID that belongs to a certain date
        */
        private int GetUIDOfTimestamp(Imap imap, DateTime emailTimestamp)
        {
            // IMAP SINCE matches by date only and ignores the time of day, so the loop reads the
            // header of each matching message and returns the first UID whose date is at or after
            // the full timestamp. It returns 0 when the search fails, nothing matches, or an
            // exception is thrown. Example: a timestamp of 14:30 on a given day returns every
            // message from that day onward, and the first one dated 15:00 is chosen over earlier
            // ones from the morning.
            int uid_toprocess = 0;
            try
            {
                // Formats the local date as dd-MMM-yyyy for the SINCE criterion; the true argument
                // makes the set hold UIDs.
                MessageSet msgset = imap.Search("SINCE \"" + emailTimestamp.ToLocalTime().ToString("dd-MMM-yyyy") + "\"", true);
                if (imap.LastMethodSuccess)
                {
                    if (msgset != null)
                    {
                        if (msgset.Count > 0)
                        {
                            for (int i = 0; i < msgset.Count; i++)
                            {
                                int id = msgset.GetId(i);
                                // Only the header is fetched, which is enough to read the date
                                // without downloading the body.
                                Email msg = imap.FetchSingleHeader(id, true);
                                if (msg == null)
                                    continue;
                                DateTime emailDate = msg.EmailDate;
                                // The date from GetDt replaces EmailDate when that call succeeds;
                                // otherwise EmailDate is kept.
                                CkDateTime date = msg.GetDt();
                                if (msg.LastMethodSuccess)
                                {
                                    emailDate = date.GetAsDateTime(false);
                                }
                                
                                if (emailDate >= emailTimestamp)
                                {
                                    // The first match wins, so the result depends on the order the
                                    // search returned the UIDs.
                                    uid_toprocess = id;
                                    break;
                                }
                            }
                        }
                    }
                }
                else
                {
                    MqEventLog.LogError(imap.LastErrorText);
                }

            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
            }

            return uid_toprocess;
        }

        /// <summary>
        /// Reloads the Inbox messages with UIDs from fromUID to toUID, always logging in with the
        /// mailbox password. Each message is fetched in full and loaded into an MqEMail. It returns
        /// the UIDs whose fetch produced a message, so a failed fetch is logged and left out of the
        /// list.
        /// </summary>
        public List<string> QueryEmails(MqMailIntegration integration, VNProject project, out Imap imap, MailIntegrationParameters integrParams, string fromUID, string toUID)
        {
            imap = null;
            List<string> msgIds = new List<string>();
            try
            {
                imap = new Imap();
                var success = Initialize(imap, integration, project, project.Session);
                if (!success)
                {
                    MqEventLog.LogError(imap.LastErrorText);
                }
                else
                { 
                    success = imap.Login(integration.Mailbox, integration.Password);
                    if (!success)
                    {
                        MqEventLog.LogError(imap.LastErrorText);
                    }
                    else
                    {
                        MqEventLog.LogInformation("IMAPClient.GetMessages, logged in to mailbox: " +
                        integration.Mailbox + ", now opening Inbox.");
                        success = imap.SelectMailbox("Inbox");
                        if (!success)
                        {
                            MqEventLog.LogError(imap.LastErrorText);
                        }
                        else
                        {
                            // A fromUID that is not a number makes int.Parse throw; the catch
                            // below logs it and an empty list is returned.
                            int uid_toprocess = int.Parse(fromUID);
                            MqEventLog.LogInformation("Searching for emails from UID " + uid_toprocess + " to " + toUID);
                            // toUID is placed into the criterion as given, so "*" would reach the
                            // newest message; with 100 and 150 the criterion is "UID 100:150".
                            MessageSet msgset = imap.Search("UID " + uid_toprocess + ":" + toUID, true);
                            if (!imap.LastMethodSuccess)
                            {
                                MqEventLog.LogError(imap.LastErrorText);
                            }
                            else if (msgset != null)
                            {
                                int nmsgs = msgset.Count;
                                MqEventLog.LogInformation("IMAPClient.GetMessages, Found " + nmsgs + " emails in the range for the mailbox " + integration.Mailbox, MqEventLog.EventLogLevel.Always);
                                 
                                for (int i = 0; i < nmsgs; ++i)
                                {
                                    int uid = msgset.GetId(i);
                                    // The true argument treats the id as a UID, matching the UID
                                    // search above.
                                    Email msg = imap.FetchSingle(uid, true);
                                    if (!imap.LastMethodSuccess)
                                    {
                                        MqEventLog.LogError(imap.LastErrorText);
                                    }
                                    if (msg != null)
                                    {
                                        // Load message 
                                        MqEMail email = new MqEMail();
                                        email.Load(msg, project, imap != null, _integrParams.UseTidyDLL);
                                        
                                        
                                        msgIds.Add(msgset.GetId(i).ToString());
                                    }
                                }
                            }
                            else
                            {
                                MqEventLog.LogInformation("IMAPClient.GetMessages, The email message returned from the email server is null. Cannot process these emails. ", MqEventLog.EventLogLevel.Always);
                            }
                        }
                    }
                }
               
            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
            }
            
            
            
            return msgIds;
        }
    }
}
