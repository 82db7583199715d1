/*
 * Runs one pass of the incoming-mail check. Start logs the process's private memory around
 * ProcessMailForAllProjects, which opens a service session and reads the global parameters. For
 * every project with the X2XNoLPD feature it then runs a MailboxProcessor for each enabled
 * integration and deletes the project's temporary attachment folder. ParentThread.Running is
 * checked between projects and between integrations so that a stopping thread ends the pass early.
 * QueryEmails is a separate path that reprocesses a UID range for one mailbox named in the
 * parameters. Exceptions are caught and logged at each level, so one failing project or mailbox
 * does not stop the others.
 */
using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using MqUtilsNET;
using MqRulesNET;
using Chilkat;
using MqCenCore;

namespace MqMailCheck
{
    /// <summary>
    /// This is the service that handles incoming e-mails and dispatches them to the right project for processing of the email variants.
    /// It will do it for each project that has the feature X2X description.
    /// </summary>
    public class IncomingMailMonitor
    {
        /// <summary>
        /// TimeSpan(0, 2, 0) is hours, minutes, seconds, so two minutes.
        /// </summary>
        private TimeSpan serviceFrequency = new TimeSpan(0, 2, 0);

        public IncomingMailMonitor()
        {
         }

        //
        // summary:
        //     Allows an object to try to free resources and perform other cleanup operations
        //     before it is reclaimed by garbage collection.
        ~IncomingMailMonitor()
        {
        }

        #region Properties

        /// <summary>
        /// When null the loops run to the end; when set, a Running value of false makes them stop
        /// before the next project or integration.
        /// </summary>
        public IMqServiceThread ParentThread { get; set; }

        #endregion

        #region Methods

        public void Start()
        {
            try
            {
                Process proc = Process.GetCurrentProcess(); 
                long privateMemory = proc.PrivateMemorySize64;
                MqEventLog.LogInformation("Memory-1:" + privateMemory + "," + proc.Id);
                
                ProcessMailForAllProjects();
                privateMemory = proc.PrivateMemorySize64;
                MqEventLog.LogInformation("Memory-1 after all projects :" + privateMemory + "," + proc.Id);
            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
            }
        }

        private void ProcessMailForAllProjects()
        {
            MqCenCore.MqCensusSessionCore session = null;
            try
            {
                MqEventLog.LogInformation("IncomingMailMonitor.ProcessMailForAllProjects, Process all projects ");
                session = new MqCenCore.MqCensusSessionCore();
                var vlif = new MqCenCore.VNLogonInfoFile(MqCenCore.VNLogonInfoFile.GetServiceLogonInfoFile());
                // If the trusted session does not open, no project is processed, but the integrity
                // checker still runs and the session is still closed.
                if (session.OpenTrustedSession(vlif.User, vlif.CenSessionFile, "TRUSTED_SESSION_KEY_PLACEHOLDER"))
                {
                    MailIntegrationParameters integrParams = GetGlobalMailIntegParams(session);

                    foreach (VNProject project in session.Projects)
                    {
                        // Checked before each project is opened, so a shutdown never leaves a
                        // project half-started here.
                        if (ParentThread != null && !ParentThread.Running)
                            break;

                        session.OpenProject(project.ID);
                        if (project.SupportsFeature(VNProject.ProjectFeature.X2XNoLPD))
                        {
                            ProcessIntegrationsForProject(project, session, integrParams);

                            // The attachment temp folder is removed only after all of the
                            // project's mailboxes have been handled.
                            DeleteTempAttachDir(project);
                        }
                    }
                }

                MqEventLog.LogInformation("starting IncomingEmailIntegrityChecker");
                IncomingEmailIntegrityChecker integrityChecker = new IncomingEmailIntegrityChecker();
                integrityChecker.Start();
                session.CloseSession();
                // The session is disposed only when its type implements IDisposable.
                if (session is IDisposable)
                {
                    (session as IDisposable).Dispose();
                    session = null;
                }

                // The second collection reclaims the objects whose finalizers ran during
                // WaitForPendingFinalizers.
                GC.Collect();
                GC.WaitForPendingFinalizers();
                GC.Collect();
            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
                // A pass that fails after the session opened still closes it.
                if (session != null)
                    session.CloseSession();
            }
        }

        // Public so it can be called from the tests
        public void ProcessIntegrationsForProject(VNProject project, MqCenCore.MqCensusSessionCore session, MailIntegrationParameters integrParams)
        {
            // Builds the project's integration collection and walks its keys, converting each key
            // to int to fetch the integration. An inner try/catch means one failing mailbox is
            // logged and the loop moves on to the next.
            try
            {
                MqEventLog.LogInformation("IncomingMailMonitor.ProcessIntegrationsForProject, Processing project: " + project.Name);
                MqMailIntegrationCollection emailIntCol = new MqMailIntegrationManager(session, project).GetMailIntegrations();
                MqMailIntegration emailInt;
                Array iEmailIntArr = emailIntCol.Keys;
               


                MqEventLog.LogInformation("now at:integration starting:"+iEmailIntArr);
                for (int index = 0; index < iEmailIntArr.Length; index++)

                {
                    // Thread is shutting down
                    if (ParentThread != null && !ParentThread.Running)
                        break;
                    try
                    {
                        emailInt = (MqMailIntegration)emailIntCol.GetItem(Convert.ToInt32(iEmailIntArr.GetValue(index)));

                        if (emailInt.Enabled)
                        {
                            // An empty OnlyProcessMailbox means every enabled mailbox; otherwise
                            // only an integration whose address equals it exactly (a
                            // case-sensitive string comparison) is processed.
                            if (string.IsNullOrEmpty(integrParams.OnlyProcessMailbox) ||
                                integrParams.OnlyProcessMailbox == emailInt.EMailAddress)
                            {
                                MailboxProcessor mp = new MailboxProcessor(emailInt, project, integrParams);
                                MqEventLog.LogInformation("now at:mailbox starting");
                                mp.ProcessIncoming();

                            }
                        }
                        else
                        {
                            MqEventLog.LogInformation("Integration for email " + emailInt.EMailAddress + " is not enabled");
                        }
                    }
                    catch (Exception e)
                    {
                        MqEventLog.LogError(e);
                    }
                  
                }
            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
            }
        }

        /// <summary>
        /// Deletes the temporary directory with attachment files of a project
        /// </summary>
        /// <param name="project"></param>
        void DeleteTempAttachDir(VNProject project)
        {
            // Deletes the folder recursively; a failure such as a locked file is logged and not
            // rethrown.
            try
            {
                string path = project.DataFilesTempLocation;
                if (Directory.Exists(path))
                    Directory.Delete(path, true);
            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
            }
        }

        /// <summary>
        /// Reads the global settings needed for running the incoming email service.
        /// </summary>
        /// <returns></returns>
        MailIntegrationParameters GetGlobalMailIntegParams(MqCenCore.MqCensusSessionCore session)
        {
            // Builds a fresh parameters object for the pass; only UseTidyDLL is read from the
            // session settings here.
            MailIntegrationParameters integrParams = new MailIntegrationParameters();
            int connectTimeOut = 0;
                if (connectTimeOut > 0)
                {
                    integrParams.BundleSize = connectTimeOut;
                }
              
                // Get Tidy implementation.
                if (MqCenUtils.IfNullL(session.Settings.GetSettingValue(ConfigurationItemManager.Setting.CensusMailUseTidyDll)) == 1)
                {
                    // True only when the setting reads exactly 1; any other value leaves it false.
                    integrParams.UseTidyDLL = true;
                }
                else
                {
                    integrParams.UseTidyDLL = false;
                }
            return integrParams;
        }

        /// <summary>
        /// Processes the e-mails within a UID range of the mailbox named in the parameters.
        /// </summary>
        public void QueryEmails(VNProject project, MailIntegrationParameters integrParams, string fromUID, string toUID)
        {
            // Looks up the integration by the OnlyProcessMailbox address; when none matches,
            // nothing is processed and nothing is logged.
            try
            {
                var integr = new MqMailIntegrationManager(project.Session, project).GetMailIntegration(integrParams.OnlyProcessMailbox);
                if (integr != null)
                {
                    MailboxProcessor mp = new MailboxProcessor(integr, project, integrParams);
                    mp.QueryEmails(fromUID, toUID);
                }
            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
            }
        }
        #endregion
    }
}
