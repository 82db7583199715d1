/*
 * Stand-in for the maker's MqPop library: the POP3 reader that lists a mailbox's new messages
 * through a Chilkat MailMan.
 */
using System.Collections.Generic;
using System.Linq;
using Chilkat;
using MqCenCore;
using MqRulesNET;
using MqUtilsNET;

namespace MqPop
{
    public class MqMessageReader
    {
        /// <summary>
        /// Points the mailman at the integration's mailbox (implicit TLS on 995) and returns the
        /// UIDLs that the integration has not yet seen, in mailbox order; an empty list when the
        /// mailbox can't be read.
        /// </summary>
        public List<string> GetMessages(MailMan mailman, IMqMailIntegration integration, VNProject project, MqCensusSessionCore session)
        {
            mailman.MailHost = integration.Hostname;
            mailman.MailPort = integration.Port;
            mailman.PopUsername = integration.Mailbox;
            mailman.PopPassword = integration.Password;
            mailman.PopSsl = integration.Port == 995;
            List<string> uidls = mailman.GetUidls();
            if (uidls == null)
            {
                MqEventLog.LogError("MqMessageReader.GetMessages, could not read the mailbox " + integration.Mailbox + ": " + mailman.LastErrorText);
                return new List<string>();
            }
            return uidls.Where(uidl => !integration.HasSeenEmail(uidl)).ToList();
        }
    }
}
