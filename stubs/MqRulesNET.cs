/*
 * Stand-in for the maker's MqRulesNET library: a project's mail integrations, kept in the data file
 * (integration elements under a project), and the e-mail that becomes a ticket. The Tidy flag of
 * MqEMail.Load (HTML clean-up) is ignored: the body is kept as the message has it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using Chilkat;
using MimeKit;
using MqCenCore;
using MqUtilsNET;

namespace MqRulesNET
{
    /// <summary>
    /// What a POP3 reader needs of an integration.
    /// </summary>
    public interface IMqMailIntegration
    {
        string Hostname { get; }
        int Port { get; }
        string Mailbox { get; }
        string Password { get; }
        bool HasSeenEmail(string uid);
    }

    /// <summary>
    /// One mailbox joined to a project. It remembers the last processed UID and the UIDs seen and
    /// failed (space-separated) in the data file.
    /// </summary>
    public class MqMailIntegration : IMqMailIntegration
    {
        private readonly VNProject _project;
        private readonly XElement _element;

        internal MqMailIntegration(VNProject project, XElement element)
        {
            _project = project;
            _element = element;
        }

        private string this[string name]
        {
            get { return (string)_element.Attribute(name) ?? ""; }
        }

        public int ConfigurationItemID
        {
            get { return MqCenUtils.IfNullL(this["ConfigurationItemID"]); }
        }

        public string Name
        {
            get { return this["Name"]; }
        }

        public string EMailAddress
        {
            get { return this["EMailAddress"]; }
        }

        /// <summary>
        /// The login of the mailbox.
        /// </summary>
        public string Mailbox
        {
            get { return this["Mailbox"]; }
        }

        public string Password
        {
            get { return this["Password"]; }
        }

        public string Hostname
        {
            get { return this["Hostname"]; }
        }

        public int Port
        {
            get { return MqCenUtils.IfNullL(this["Port"]); }
        }

        public bool Enabled
        {
            get { return this["Enabled"] == "true"; }
        }

        /// <summary>
        /// When the integration began (UTC): older e-mails are not taken in.
        /// </summary>
        public DateTime TimeStamp
        {
            get { return DateTime.Parse(this["TimeStamp"], CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal); }
        }

        public string LastProcessedEmailUID
        {
            get { return this["LastProcessedEmailUID"]; }
        }

        public MailIntegrationParameters IntegrationParameters { get; set; }

        /// <summary>
        /// The UIDs of the e-mails that failed.
        /// </summary>
        public ArrayList GetUnprocessedEmails()
        {
            return new ArrayList(List("Failed"));
        }

        public bool HasSeenEmail(string uid)
        {
            return List("Seen").Contains(uid);
        }

        /// <summary>
        /// Makes a ticket of the e-mail in the integration's project.
        /// </summary>
        public bool ProcessMail(MqEMail email, bool enableTimestampLogic, bool keepHistory)
        {
            _project.Records.Add(
                new XAttribute("Subject", email.Subject),
                new XAttribute("Body", email.Body),
                new XAttribute("From", email.From),
                new XAttribute(HDTicket.DtsFields.CreatedFromExtEntity.Name, "EMail:" + ConfigurationItemID + ";;" + email.MessageIDHeader));
            return true;
        }

        public void MarkRecentlySeenEmailAsProcessed(string uid, DateTime messageDate, DateTime utcDate)
        {
            MarkSeen(uid, false);
        }

        public void MarkRecentlySeenEmailAsFailed(string uid, DateTime messageDate, DateTime utcDate)
        {
            MarkSeen(uid, true);
        }

        public void MarkRecentlySeenEmailAsFailed(string uid)
        {
            MarkSeen(uid, true);
        }

        private void MarkSeen(string uid, bool failed)
        {
            AddTo("Seen", uid);
            if (failed)
                AddTo("Failed", uid);
            int number;
            if (int.TryParse(uid, out number))
                _element.SetAttributeValue("LastProcessedEmailUID", uid);
            _project.Session.Save();
        }

        private List<string> List(string name)
        {
            return this[name].Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).ToList();
        }

        private void AddTo(string name, string uid)
        {
            List<string> uids = List(name);
            if (!uids.Contains(uid))
                _element.SetAttributeValue(name, string.Join(" ", uids.Concat(new[] { uid })));
        }
    }

    public class MqMailIntegrationManager
    {
        private readonly VNProject _project;

        public MqMailIntegrationManager(MqCensusSessionCore session, VNProject project)
        {
            _project = project;
        }

        private IEnumerable<MqMailIntegration> All
        {
            get { return _project.Element.Elements("integration").Select(element => new MqMailIntegration(_project, element)); }
        }

        public MqMailIntegrationCollection GetMailIntegrations()
        {
            return new MqMailIntegrationCollection(All);
        }

        /// <summary>
        /// The integration of this address; null when there is none.
        /// </summary>
        public MqMailIntegration GetMailIntegration(string emailAddress)
        {
            return All.FirstOrDefault(integration => integration.EMailAddress == emailAddress);
        }
    }

    /// <summary>
    /// A project's integrations by ConfigurationItemID.
    /// </summary>
    public class MqMailIntegrationCollection
    {
        private readonly SortedDictionary<int, MqMailIntegration> _items = new SortedDictionary<int, MqMailIntegration>();

        internal MqMailIntegrationCollection(IEnumerable<MqMailIntegration> integrations)
        {
            foreach (MqMailIntegration integration in integrations)
                _items[integration.ConfigurationItemID] = integration;
        }

        public Array Keys
        {
            get { return _items.Keys.ToArray(); }
        }

        public object GetItem(int id)
        {
            return _items[id];
        }
    }

    /// <summary>
    /// An e-mail as the helpdesk sees it. Addresses are joined by "; "; both dates are the Date
    /// header's time in UTC.
    /// </summary>
    public class MqEMail
    {
        public string MessageIDHeader { get; private set; }
        public string From { get; private set; }
        /// <summary>
        /// To and Cc.
        /// </summary>
        public string Recipients { get; private set; }
        public string Subject { get; private set; }
        public string Body { get; private set; }
        public DateTime MessageDate { get; private set; }
        public DateTime EmailUTCDate { get; private set; }

        /// <summary>
        /// Reads the fetched message; false when there is none.
        /// </summary>
        public bool Load(Email email, VNProject project, bool isImap, bool useTidy)
        {
            if (email == null)
                return false;
            MimeMessage message = email.Message;
            MessageIDHeader = message.MessageId;
            From = string.Join("; ", message.From.Mailboxes.Select(mailbox => mailbox.Address));
            Recipients = string.Join("; ", message.To.Mailboxes.Concat(message.Cc.Mailboxes).Select(mailbox => mailbox.Address));
            Subject = message.Subject ?? "";
            Body = message.TextBody ?? message.HtmlBody ?? "";
            MessageDate = EmailUTCDate = message.Date.UtcDateTime;
            return true;
        }

        public override string ToString()
        {
            return "\nMessage-ID: " + MessageIDHeader + "\nFrom: " + From + "\nTo: " + Recipients + "\nDate (UTC): " + EmailUTCDate.ToString("yyyy-MM-dd HH:mm:ss") + "\nSubject: " + Subject;
        }
    }
}
