/*
 * Stand-in for the maker's VNDBUtils library: the statement builder that finds records in the data
 * file, and the SMTP sender, which hands on to System.Net.Mail.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Mail;
using System.Text.RegularExpressions;
using MqCenCore;
using MqUtilsNET;

namespace VNDBUtils
{
    public class SQLStatementBuilder
    {
        private readonly List<Func<DtsRecord, bool>> _conditions = new List<Func<DtsRecord, bool>>();

        /// <summary>
        /// The field's value is LIKE the pattern, where % stands for any run of characters (NOT LIKE
        /// when negate is true). Case is ignored.
        /// </summary>
        public void AddLikeCondition(DtsField field, string pattern, bool negate)
        {
            var like = new Regex("^" + string.Join(".*", pattern.Split('%').Select(Regex.Escape)) + "$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            _conditions.Add(record => like.IsMatch(record.GetFieldValueS(field)) != negate);
        }

        internal bool Matches(DtsRecord record)
        {
            return _conditions.All(condition => condition(record));
        }
    }

    public class VNEmail
    {
        internal MailMessage Message { get; } = new MailMessage();

        public string Subject
        {
            get { return Message.Subject; }
            set { Message.Subject = value; }
        }

        public string Body
        {
            get { return Message.Body; }
            set { Message.Body = value; }
        }

        public void AddTo(string name, string address)
        {
            Message.To.Add(new MailAddress(address, name));
        }

        public void SetFrom(string name, string address)
        {
            Message.From = new MailAddress(address, name);
        }
    }

    public class VNSmtpSender
    {
        public string Host { get; set; }
        public int Port { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        public string LoginDomain { get; set; }
        public bool EnableSsl { get; set; }

        /// <summary>
        /// Whether the server accepted the e-mail; the reason of a failure is logged.
        /// </summary>
        public bool Send(VNEmail email)
        {
            try
            {
                using (var client = new SmtpClient(Host, Port) { EnableSsl = EnableSsl })
                {
                    if (!string.IsNullOrEmpty(Username))
                        client.Credentials = new NetworkCredential(Username, Password, LoginDomain);
                    client.Send(email.Message);
                }
                return true;
            }
            catch (Exception e)
            {
                MqEventLog.LogWarning("VNSmtpSender.Send, the e-mail was not sent: " + e.Message);
                return false;
            }
        }
    }
}
