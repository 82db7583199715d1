using System;
using System.Collections;
using System.Collections.Generic;
using MqCenCore;
using MqPop;
using MqRulesNET;
using MqUtilsNET;
using Chilkat;
using VNDBUtils;
using MqCenCore.VIZORServices;

namespace MqMailCheck
{
    /// <summary>
    /// Used to process emails that are explicitly added
    /// to the queue via API
    /// </summary>
    public class MailboxProcessor
    {
        private MqRulesNET.MqMailIntegration _mailIntegration;
        private MqCenCore.VNProject _project;
        private MqCenCore.MailIntegrationParameters _integrParams;
        public const int CONNECTION_TIMEOUT_DEFAULT = 15;           // IMAP Default
        public const int READ_TIMEOUT_DEFAULT = 15;                 // IMAP Default
        public const string TEST_EMAIL_ADDRESS = "support@mailtest.example";

        
        // Initialize
        public MailboxProcessor(MqRulesNET.MqMailIntegration integration, MqCenCore.VNProject project, MqCenCore.MailIntegrationParameters integrParams)
        {
            _mailIntegration = integration;
            _mailIntegration.IntegrationParameters = integrParams;      // Store in Mail Integration object, for reference throughout IMAPClient
            _project = project;
            _integrParams = integrParams;
        }

        /// <summary>
        /// Read email folder.  (Checks for new emails and passes to ProcessIncomingList)
        /// </summary>
        public void ProcessIncoming()
        {
            try
            {
                bool useIMAP = false;
                if (this._mailIntegration.Port == IMAPClient.DEFAULT_PORT || this._mailIntegration.Port == IMAPClient.UNSECURE_PORT)    // Port numbers going forward
                {
                    useIMAP = true;   // false = Defaults to POP
                }

                MqEventLog.LogInformation("Running E-mail Integration process for e-mail [" + this._mailIntegration.EMailAddress + "], which is part of project [" + this._project.Name + "]. Using IMAP:" + useIMAP.ToString());

                int msgCount;
                List<string> messageUIDList = null;
                Imap imap = null;
                Chilkat.MailMan mailman = null;

                if (!useIMAP) // Use POP
                {
                    MqMessageReader mr = new MqMessageReader();
                    mailman = InitializeChilkatManager();

                    // Get emails that have not previously been integrated
                    messageUIDList = mr.GetMessages(mailman, this._mailIntegration, this._project, this._project.Session);
                }
                else // Use IMAP
                {
                    // Get emails that have not previously been integrated
                    IMAPClient imapClient = new IMAPClient(this._integrParams);
                    messageUIDList = imapClient.GetMessages(this._mailIntegration, this._project, this._project.Session, out imap, this._integrParams);
                }
                if (messageUIDList != null)
                {
                    this.ProcessIncomingList(messageUIDList, mailman, imap, useIMAP);
                }

                if (imap != null)
                {
                    imap.Disconnect();
                }
                ArrayList unprocessedEmails = this._mailIntegration.GetUnprocessedEmails();

                // ReProcess emails that need to be reprocessed (most likely, or unprocessed emails detected via Integrity Service)
                msgCount = 1;
                if (unprocessedEmails.Count > 0)
                {
                    MqEventLog.LogInformation("Integrating '" + unprocessedEmails.Count.ToString() + "' e-mail(s) that were marked as 'unprocessed' by the Integrity process.");

                    foreach (string messageUID in unprocessedEmails)
                    {
                        MqEventLog.LogInformation("Processing message " + msgCount.ToString() + " of " + unprocessedEmails.Count.ToString() + " with UID '" + messageUID + "'. (ProcessIntegration - Integrating e-mails marked as unprocessed)");
                        msgCount++;
                    }
                }
                else
                {
                    MqEventLog.LogInformation("Did not find any e-mails that were marked as 'unprocessed' by the Integrity process.", MqEventLog.EventLogLevel.Verbose);
                }
            }
            catch (MqException mqEx)
            {
                MqEventLog.LogError(mqEx);
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }


        /// <summary>
        /// Loop through emails and process
        /// </summary>
        private void ProcessIncomingList(List<string> messageUIDList, Chilkat.MailMan chilkatMailManager, Chilkat.Imap imap, bool useIMAP)
        {
            MqEventLog.LogInformation("MailboxProcessor.ProcessIncomingList, Processing Integration: " + this._mailIntegration.Name + "\nFound " + messageUIDList.Count.ToString() + " new emails to process");

            int msgCount = 1;
            foreach (string messageUID in messageUIDList)
            {
                MqEventLog.LogInformation("MailboxProcessor.ProcessIncomingList, Processing message " + msgCount.ToString() + " of " + messageUIDList.Count.ToString() + " with UID: " + messageUID);
                this.PrepareEmailAndProcess(messageUID, !useIMAP, true, chilkatMailManager, imap);
                msgCount++;
            }
        }


        /// <summary>
        /// Fetch the e-mail via Chilkat and convert it into an MqEmail class.
        /// </summary>
        private void PrepareEmailAndProcess(string messageUID, bool blnEnableTimestampLogic, bool keepHistoryOfEachEmailProcessed, Chilkat.MailMan chilkatMailManager, Chilkat.Imap imap)
        {
            bool blnFailed = false;

            try
            {
                Email chilkatEmail = null;
                if (imap != null)
                {
                    // Pass the parameter in was the Servers UID
                    int imapUID;
                    if (int.TryParse(messageUID, out imapUID))
                    {
                        chilkatEmail = imap.FetchSingle(imapUID, true);  // *** Must use '...,true'. If false, it won't process (no errors or exception)
                        if (!imap.LastMethodSuccess)
                            MqEventLog.LogError(imap.LastErrorText);

                    }
                }
                else // POP Syntax
                {
                    chilkatEmail = chilkatMailManager.FetchEmail(messageUID); // Fetch the actual email via Chilkat  ** Use for POP only
                }

                if (chilkatEmail != null)
                {
                    // Load the email into our classes
                    MqEMail mqEmail = new MqEMail();

                    if (mqEmail.Load(chilkatEmail, this._project, (imap != null), _integrParams.UseTidyDLL))
                    {
                        if (ShouldProcessEmail(mqEmail, blnEnableTimestampLogic))
                        {
                            if (!this._mailIntegration.ProcessMail(mqEmail, blnEnableTimestampLogic, keepHistoryOfEachEmailProcessed))  // Main processor
                                blnFailed = true;
                            else
                                MqEventLog.LogInformation("MailboxProcessor.PrepareEmailAndProcess, message with UID " + messageUID + " in mailbox " + this._mailIntegration.Mailbox + "\nMail:\n" + mqEmail.ToString(), MqEventLog.EventLogLevel.Verbose);
                        }
                        else
                        {
                            blnFailed = true; // Mark as failed, it will be marked as processed when blnFailed == true.
                        }

                        if (!blnFailed && !_integrParams.Debug)
                        {
                            // Keep track of what we processed
                            this._mailIntegration.MarkRecentlySeenEmailAsProcessed(messageUID, mqEmail.MessageDate, mqEmail.EmailUTCDate);
                        }
                    }
                    else
                    {
                        MqEventLog.LogWarning("MailboxProcessor.PrepareEmailAndProcess, Message is NOT eligible for integration - The MqEmail representation of the message was null. (PrepareEmailAndProcess)", MqEventLog.EventLogLevel.Debugging);
                        blnFailed = true;
                    }

                    if (blnFailed != false && this._mailIntegration != null)
                    {
                        // Keep track of what we processed (fail)
                        // If this fails, we'll come back and get this e-mail again, because we can't resolve a MqEMail Object, which is where we get The messageUID.
                        // So to make sure we can attempt to get this one next time, I am passing it in, because it's likely to be there afterall...

                        if (!_integrParams.Debug)
                        {
                            if (mqEmail != null)
                                this._mailIntegration.MarkRecentlySeenEmailAsFailed(messageUID, mqEmail.MessageDate, mqEmail.EmailUTCDate);
                            else
                                this._mailIntegration.MarkRecentlySeenEmailAsFailed(messageUID);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError("MailboxProcessor.PrepareEmailAndProcess, Failed to process message with UID " + messageUID + " in mailbox " + this._mailIntegration.Mailbox + ". Error: " + ex.Message);
            }
        }


        /// <summary>
        /// Initialize a Chilkat MailManager component
        /// </summary>
        private Chilkat.MailMan InitializeChilkatManager()
        {
            Chilkat.MailMan mailman = null;

            try
            {
                mailman = new Chilkat.MailMan();
                mailman.UnlockComponent("CHILKAT_UNLOCK_CODE_PLACEHOLDER");
            }
            catch (Exception ex)
            {
                MqEventLog.LogError("Problem creating & unlocking Chilkat Mailmanager component." + Environment.NewLine + "Additional Info: " + ex.Message);
            }

            return mailman;
        }


        /// <summary>
        /// SMTP Send Test to configured Ql Login.
        /// </summary>
        /// <param name="sendToEmail">The email address to send to.  If this is empty, the default email address to test is sent</param>
        /// <param name="settings">The SMTP settings to use</param>
        public void TestOutgoing(string sendToEmail, SMTPSettings settings)
        {
            try
            {
                if (String.IsNullOrEmpty(sendToEmail))
                    sendToEmail = TEST_EMAIL_ADDRESS;

                if (_project.Session.Settings.GetSettingValueL(ConfigurationItemManager.Setting.SMTPSettingsUsesNet) == 1)
                {
                    MqEventLog.LogInformation("\nSending test outgoing email to " + sendToEmail + " via SMTP .Net ");
                    VNSmtpSender sender = this.InitializeSMTPSender(settings, this._project.Session);

                    VNEmail email = new VNEmail();
                    email.AddTo("", sendToEmail);
                    email.Subject = "Test Email via SMTP";
                    email.Body = "Test Email via SMTP";

                    string emailLogin = _project.Session.Settings.GetSettingValue(ConfigurationItemManager.Setting.AlertsFromEmailAddress);
                    if (String.IsNullOrWhiteSpace(emailLogin))
                    {
                        emailLogin = settings.Username;
                    }
                    email.SetFrom("", emailLogin);

                    if (sender.Send(email))
                        MqEventLog.LogInformation("The test was completed successfuly and the email sent to " + sendToEmail + " was accepted by the email server " + sender.Host);
                    else
                        MqEventLog.LogInformation("The email to " + sendToEmail + " was NOT SENT successfuly.");
                }
                else
                {
                    MqEventLog.LogInformation("Test not supported via SMTP Chilkat");
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }


        /// <summary>
        /// Initialize via smtp
        /// </summary>
        private VNSmtpSender InitializeSMTPSender(SMTPSettings settings, MqCenCore.MqCensusSessionCore session)
        {
            VNSmtpSender sender = new VNSmtpSender();

            try
            {
                settings.LoadFromDB(session, testConnection: true);
                sender.Host = settings.Host;
                sender.Port = settings.Port;
                sender.Username = settings.Username;
                sender.Password = settings.Password;
                sender.LoginDomain = settings.LoginDomain;
                sender.EnableSsl = settings.EnableSsl;

                MqEventLog.LogInformation("** SMTP CONFIG **\nHost: " + sender.Host + ", \nPort: " + sender.Port + ", \nUsername: " + sender.Username + ", \nSSL: " + sender.EnableSsl.ToString() + ", \nLogin Domain: " + sender.LoginDomain, MqEventLog.EventLogLevel.Medium);
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }

            return sender;
        }


        /// <summary>
        /// GetEmails using IMAP (Query Test)
        /// </summary>
        public void QueryEmails(string fromUID, string toUID)
        {
            try
            {
                Imap imap = null;
                IMAPClient imapClient = new IMAPClient(this._integrParams);
                imapClient.QueryEmails(this._mailIntegration, this._project, out imap, this._integrParams, fromUID, toUID);
                if (imap != null)
                {
                    imap.Disconnect();
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }


        /// <summary>
        /// 1. Email is unique and there are not duplicates already in Ql for this entity...
        /// </summary>
        private bool ShouldProcessEmail(MqEMail mqEmail, bool blnEnableTimestampLogic)
        {
            bool result = true;
            try
            {

                if (!String.IsNullOrEmpty(mqEmail.MessageIDHeader))
                {
                    SQLStatementBuilder builder = new SQLStatementBuilder();
                    builder.AddLikeCondition(HDTicket.DtsFields.CreatedFromExtEntity, "%;;" + mqEmail.MessageIDHeader, false);
                    int objidOfTicketAlreadyCreated = this._project.Records.GetFirstID(builder);
                    if (objidOfTicketAlreadyCreated != -5555)
                    {
                        result = false;
                        MqEventLog.LogWarning("Email is unique but it is a duplicate on the email server of another email already processed, which created the record:" + objidOfTicketAlreadyCreated + ". Will not process this email: " + mqEmail.ToString(), MqEventLog.EventLogLevel.Medium);
                    }
                }

                // ** 2. Is the message's date/time UTC greater than the email integration's timestamp.
                if (result)
                {
                    if (mqEmail.MessageDate >= this._mailIntegration.TimeStamp)
                    {
                        // Continue logic...
                        MqEventLog.LogInformation("Message will be processed as expected. The message date UTC '" + mqEmail.MessageDate.ToString("yyyy-MM-dd HH:mm:ss") + "' is newer than the integration timestamp UTC '" + this._mailIntegration.TimeStamp.ToString("yyyy-MM-dd HH:mm:ss"));
                    }
                    else
                    {
                        // Log it a warning. This could be a test or it could be that the timestamp is not working right.
                        string message = "Message is earlier than the integration timestamp. If IMAP, this may indicate a problem or that you are testing with old emails.";
                        message += "\nMessage Date: " + mqEmail.MessageDate.ToString() + "\nIntegration timestamp UTC '" + this._mailIntegration.TimeStamp.ToString("yyyy-MM-dd HH:mm:ss") + mqEmail.ToString();
                        if (blnEnableTimestampLogic)
                        {
                            result = false;
                            MqEventLog.LogWarning(message, MqEventLog.EventLogLevel.Verbose);
                        }
                        else
                            MqEventLog.LogWarning(message);
                    }
                }

                // ** 3. Record can be created (has a customer and a from email address (most we have seen, but not everything)
                if (result && String.IsNullOrEmpty(mqEmail.From) | String.IsNullOrEmpty(mqEmail.Recipients))
                {
                    result = false;
                    MqEventLog.LogWarning("Message is NOT eligible for integration - Either the TO or the FROM is blank. (PrepareEmailAndProcess)" + Environment.NewLine + "Message Date: " + mqEmail.MessageDate.ToString() + Environment.NewLine + mqEmail.ToString(), MqEventLog.EventLogLevel.Verbose);
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
                // An e-mail whose checks could not run is marked as failed, to be tried again.
                result = false;
            }

            return result;
        }
    }
}
