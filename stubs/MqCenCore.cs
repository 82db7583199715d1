/*
 * Stand-in for the maker's MqCenCore library: the session, its projects, records, settings and
 * service types that src/ calls. One plain XML data file is the database (sample/data.xml shows its
 * form); the service logon info file names it. Every change is written back to that file.
 * OpenTrustedSession is the licence connection: it makes no key and always refuses. Oauth2 stands in
 * for the token refresh at a sign-in service and does nothing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using MqUtilsNET;
using VNDBUtils;

namespace MqCenCore
{
    public interface IMqServiceThread
    {
        bool Running { get; set; }
    }

    /// <summary>
    /// The service's logon info file: lines "User=..." and "CenSessionFile=..." (the data file,
    /// relative to the logon info file).
    /// </summary>
    public class VNLogonInfoFile
    {
        /// <summary>
        /// The environment variable that names the logon info file.
        /// </summary>
        public const string PathVariable = "MQ_LOGON_INFO_FILE";

        public VNLogonInfoFile(string path)
        {
            foreach (string line in File.ReadAllLines(path))
            {
                int split = line.IndexOf('=');
                string key = split < 0 ? "" : line.Substring(0, split).Trim();
                string value = line.Substring(split + 1).Trim();
                if (key == "User")
                    User = value;
                else if (key == "CenSessionFile")
                    CenSessionFile = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(path)), value);
            }
        }

        public string User { get; }
        public string CenSessionFile { get; }

        /// <summary>
        /// The path in MQ_LOGON_INFO_FILE, else MqMailCheck.logon beside the program.
        /// </summary>
        public static string GetServiceLogonInfoFile()
        {
            string path = Environment.GetEnvironmentVariable(PathVariable);
            return string.IsNullOrEmpty(path) ? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "MqMailCheck.logon") : path;
        }
    }

    public class MqCensusSessionCore
    {
        private readonly string _dataFile;

        /// <summary>
        /// Reads the data file that the service logon info file names.
        /// </summary>
        public MqCensusSessionCore()
        {
            _dataFile = new VNLogonInfoFile(VNLogonInfoFile.GetServiceLogonInfoFile()).CenSessionFile;
            Data = XDocument.Load(_dataFile).Root;
            Settings = new MqSettings(Data);
            Projects = new VNProjectList(Data.Elements("project").Select(element => new VNProject(this, element)));
        }

        internal XElement Data { get; }

        public MqSettings Settings { get; }
        public VNProjectList Projects { get; }

        /// <summary>
        /// The licence connection. This stand-in makes no key and refuses it, always.
        /// </summary>
        public bool OpenTrustedSession(string user, string cenSessionFile, string key)
        {
            MqEventLog.LogWarning("The licence connection for user " + user + " is refused: this stand-in holds no licence.");
            return false;
        }

        /// <summary>
        /// Projects are read with the data file; nothing more is opened.
        /// </summary>
        public void OpenProject(int id)
        {
        }

        /// <summary>
        /// Every change is already written to the data file; nothing is held open.
        /// </summary>
        public void CloseSession()
        {
        }

        internal void Save()
        {
            Data.Document.Save(_dataFile);
        }
    }

    public class VNProjectList : List<VNProject>
    {
        internal VNProjectList(IEnumerable<VNProject> projects) : base(projects)
        {
        }

        public VNProject Get(VNProject.ProjTemplate template)
        {
            return this.FirstOrDefault(project => (string)project.Element.Attribute("Template") == template.ToString());
        }
    }

    public class VNProject
    {
        public enum ProjTemplate { HelpDesk, IntegrationHelper }
        public enum ProjectFeature { X2XNoLPD }

        internal VNProject(MqCensusSessionCore session, XElement element)
        {
            Session = session;
            Element = element;
            Records = new VNRecords(this);
        }

        internal XElement Element { get; }

        public MqCensusSessionCore Session { get; }
        public VNRecords Records { get; }

        public int ID
        {
            get { return (int)Element.Attribute("ID"); }
        }

        public string Name
        {
            get { return (string)Element.Attribute("Name"); }
        }

        /// <summary>
        /// The project's folder for attachment files, under the temporary folder.
        /// </summary>
        public string DataFilesTempLocation
        {
            get { return Path.Combine(Path.GetTempPath(), (string)Element.Attribute("DataFilesTempLocation") ?? "MqMailCheck" + ID); }
        }

        public bool SupportsFeature(ProjectFeature feature)
        {
            return ((string)Element.Attribute("Features") ?? "").Split(' ', ',').Contains(feature.ToString());
        }
    }

    public class VNRecords
    {
        private readonly VNProject _project;

        internal VNRecords(VNProject project)
        {
            _project = project;
        }

        private IEnumerable<DtsRecord> All
        {
            get { return _project.Element.Elements("record").Select(element => new DtsRecord(element)); }
        }

        public DtsRecord GetRecord(int id)
        {
            return All.FirstOrDefault(record => record.ID == id);
        }

        /// <summary>
        /// The ID of the first record that meets the builder's conditions, -5555 when none does.
        /// </summary>
        public int GetFirstID(SQLStatementBuilder builder)
        {
            return All.FirstOrDefault(builder.Matches)?.ID ?? -5555;
        }

        /// <summary>
        /// A new record with the next ID and these fields, written to the data file.
        /// </summary>
        internal DtsRecord Add(params XAttribute[] fields)
        {
            var element = new XElement("record", new XAttribute("ID", All.Select(record => record.ID).DefaultIfEmpty(0).Max() + 1), fields);
            _project.Element.Add(element);
            _project.Session.Save();
            return new DtsRecord(element);
        }
    }

    public class DtsField
    {
        internal DtsField(int id, string name)
        {
            ID = id;
            Name = name;
        }

        public int ID { get; }
        internal string Name { get; }
    }

    public class DtsRecord
    {
        private readonly XElement _element;

        internal DtsRecord(XElement element)
        {
            _element = element;
        }

        public int ID
        {
            get { return (int)_element.Attribute("ID"); }
        }

        public string GetFieldValueS(DtsField field)
        {
            return (string)_element.Attribute(field.Name) ?? "";
        }

        public DtsFieldValues GetFieldValues(params int[] fieldIds)
        {
            return new DtsFieldValues(this, fieldIds);
        }
    }

    public class DtsFieldValues
    {
        private readonly DtsRecord _record;
        private readonly int[] _fieldIds;

        internal DtsFieldValues(DtsRecord record, int[] fieldIds)
        {
            _record = record;
            _fieldIds = fieldIds;
        }

        public DtsFieldValue Get(DtsField field)
        {
            if (!_fieldIds.Contains(field.ID))
                throw new ArgumentException("The field " + field.Name + " was not read.");
            return new DtsFieldValue(_record.GetFieldValueS(field));
        }
    }

    public class DtsFieldValue
    {
        internal DtsFieldValue(string value)
        {
            ValueS = value;
        }

        public string ValueS { get; }

        public int ValueL
        {
            get { return MqCenUtils.IfNullL(ValueS); }
        }
    }

    public static class ConfigurationItem
    {
        public static class DtsFields
        {
            public static readonly DtsField AccessToken = new DtsField(1, "AccessToken");
            public static readonly DtsField Method = new DtsField(2, "Method");
            public static readonly DtsField Domain = new DtsField(3, "Domain");
            public static readonly DtsField HostName = new DtsField(4, "HostName");
            public static readonly DtsField Port = new DtsField(5, "Port");
            public static readonly DtsField Username = new DtsField(6, "Username");
            public static readonly DtsField Password = new DtsField(7, "Password");
        }
    }

    public static class HDTicket
    {
        public static class DtsFields
        {
            public static readonly DtsField CreatedFromExtEntity = new DtsField(101, "CreatedFromExtEntity");
        }
    }

    public static class ConfigurationItemManager
    {
        public enum Setting { SystemMailCheckTimer, CensusMailPeekEmails, CensusMailUseTidyDll, SMTPSettingsUsesNet, AlertsFromEmailAddress }
        public enum Property { ImapConnectTimeout, ImapReadTimeout }
        public enum ConfigurationItemType { Proxy }
        public enum Proxy { CensusMail }
    }

    /// <summary>
    /// The data file's global settings (setting elements), properties (property elements, one may
    /// name a project) and configuration items (item elements).
    /// </summary>
    public class MqSettings
    {
        private readonly XElement _data;

        internal MqSettings(XElement data)
        {
            _data = data;
        }

        public string GetSettingValue(ConfigurationItemManager.Setting setting)
        {
            return GetSettingValue(setting.ToString());
        }

        internal string GetSettingValue(string name)
        {
            return (string)_data.Elements("setting").FirstOrDefault(element => (string)element.Attribute("name") == name) ?? "";
        }

        public int GetSettingValueL(ConfigurationItemManager.Setting setting)
        {
            return MqCenUtils.IfNullL(GetSettingValue(setting));
        }

        public YesNo.Values GetSettingValueYN(ConfigurationItemManager.Setting setting)
        {
            return GetSettingValue(setting).StartsWith("Y", StringComparison.OrdinalIgnoreCase) ? YesNo.Values.YES : YesNo.Values.NO;
        }

        /// <summary>
        /// The project's own value of the property, else the global one; null when neither is set.
        /// </summary>
        public object GetPropertyValue(ConfigurationItemManager.Property property, VNProject project)
        {
            var values = _data.Elements("property").Where(element => (string)element.Attribute("name") == property.ToString());
            return (string)(values.FirstOrDefault(element => (int?)element.Attribute("project") == project.ID)
                ?? values.FirstOrDefault(element => element.Attribute("project") == null));
        }

        public DtsRecord GetRecord(ConfigurationItemManager.ConfigurationItemType type, int id)
        {
            XElement item = _data.Elements("item").FirstOrDefault(element => (string)element.Attribute("type") == type.ToString() && (int)element.Attribute("ID") == id);
            return item == null ? null : new DtsRecord(item);
        }
    }

    public class MailIntegrationParameters
    {
        public int BundleSize { get; set; } = 100;
        public bool Debug { get; set; }
        public bool UseTidyDLL { get; set; }
        /// <summary>
        /// DateTime.MinValue when unset.
        /// </summary>
        public DateTime TimestampFirstEmailToProcess { get; set; } = DateTime.MinValue;
        public string OnlyProcessMailbox { get; set; }
    }

    /// <summary>
    /// Plain stand-in for the refresh of an integration's access token at a sign-in service: the
    /// token is used as the IntegrationHelper record holds it.
    /// </summary>
    public class Oauth2
    {
        public Oauth2(int configurationItemId, MqCensusSessionCore session)
        {
        }
    }

    /// <summary>
    /// The outgoing mail server, from the data file's settings SMTPHost, SMTPPort, SMTPUsername,
    /// SMTPPassword, SMTPLoginDomain and SMTPEnableSsl (1 is on).
    /// </summary>
    public class SMTPSettings
    {
        public string Host { get; set; }
        public int Port { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        public string LoginDomain { get; set; }
        public bool EnableSsl { get; set; }

        /// <summary>
        /// Reads the settings; the connection is tested by the send that follows.
        /// </summary>
        public void LoadFromDB(MqCensusSessionCore session, bool testConnection)
        {
            MqSettings settings = session.Settings;
            Host = settings.GetSettingValue("SMTPHost");
            Port = MqCenUtils.IfNullL(settings.GetSettingValue("SMTPPort"));
            Username = settings.GetSettingValue("SMTPUsername");
            Password = settings.GetSettingValue("SMTPPassword");
            LoginDomain = settings.GetSettingValue("SMTPLoginDomain");
            EnableSsl = settings.GetSettingValue("SMTPEnableSsl") == "1";
        }
    }
}

namespace MqCenCore.VIZORServices
{
    public interface IMqServiceControl
    {
        void StopService();
    }

    public static class MqMailCheckService
    {
        public const string ServiceName = "MqMailCheck";
        public const string DisplayName = "MqMailCheck e-mail to ticket service";
    }
}
