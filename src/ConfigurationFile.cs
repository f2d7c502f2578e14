/*
 * Holds the application's configuration file as both a key/value collection and an XmlDocument,
 * and keeps them current by watching the file. A FileSystemWatcher restarts a one-shot timer on
 * each change. When the timer fires, the file is reopened with retries, appSettings is re-parsed
 * into a new collection, and the Changed event is raised. Update runs the reverse path: it reloads
 * the document, merges the in-memory settings into its appSettings add elements and saves the
 * file, which the watcher can then pick up. Every open re-applies the Watch setting, so turning
 * watching on or off takes effect after the next read.
 */
using System;
using System.Collections.Specialized;
using System.Configuration;
using System.Threading;
using System.IO;
using System.Xml;
using System.Diagnostics;


namespace Concord.SDK.Logging
{
    /// <summary>
    /// This carries the root element of the freshly loaded document to Changed handlers.
    /// </summary>
    public class XmlElementEventArgs : EventArgs
    {
        public XmlElementEventArgs(XmlElement element)
        {
            this.element = element;
        }
        private XmlElement element;
        public XmlElement Element
        {
            get { return this.element; }
        }
    }

    public class ConfigurationFile
    {
        private enum XmlProcessMode
        {
            ReadAppSettings = 0,
            WriteAppSettings = 1
        };

        /// <summary>
        /// This is raised with a null sender after every successful read-mode load, even when
        /// appSettings was missing or duplicated.
        /// </summary>
        public static event EventHandler Changed = null;

        /// <summary>
        /// Each change event pushes the reread 500 ms later, so a burst of writes produces one
        /// reread after the last event.
        /// </summary>
        private const int TimoutMillis = 500;

        private static string m_ConfigurationFile = AppDomain.CurrentDomain.SetupInformation.ConfigurationFile;
        private static NameValueCollection m_AppSettings;
        private static FileSystemWatcher m_watcher = null;
        private static FileInfo m_configFile;
        private static Timer m_timer;
        private static XmlDocument m_ConfigurationDocument = null;
        private static bool m_IsWatcher = false;

        /// <summary>
        /// The first settings come from ConfigurationManager. A malformed file surfaces as an
        /// exception that includes the file path. Rereads later replace the collection with one
        /// parsed directly from the XML.
        /// </summary>
        static ConfigurationFile()
        {
            m_configFile = new FileInfo(m_ConfigurationFile);
            try
            {
                m_AppSettings = ConfigurationManager.AppSettings;
             
            }
            catch (ConfigurationException ex)
            {
                throw new Exception(m_ConfigurationFile + "檔案格式有誤\r\n錯誤原因 : " + ex.Message, ex);
            }

            if (!m_IsWatcher)
                AddFileSystemWatcher();
        }

        public static NameValueCollection AppSettings
        {
            get { return m_AppSettings; }
        }

        /// <summary>
        /// The document is loaded on first access and is replaced by every later open, whether in
        /// read or write mode.
        /// </summary>
        public static XmlDocument ConfigurationDocument
        {
            get
            {
                if (m_ConfigurationDocument == null)
                    OpenConfigurationFile(XmlProcessMode.ReadAppSettings);
                return m_ConfigurationDocument;
            }
        }

        /// <summary>
        /// Returns the only element with this tag anywhere in the document. Both zero and several
        /// matches give null, so a caller cannot tell the two apart.
        /// </summary>
        public static XmlElement GetConfig(string sectionName)
        {
            XmlNodeList xnl = ConfigurationDocument.GetElementsByTagName(sectionName);
            if (xnl.Count == 0)
                return null;
            else if (xnl.Count > 1)
                return null;
            else
                return xnl[0] as XmlElement;
        }

        public static void ReadConfigurationFile()
        {
            OpenConfigurationFile(XmlProcessMode.ReadAppSettings);
        }

        public static void Update()
        {
            OpenConfigurationFile(XmlProcessMode.WriteAppSettings);
        }

        public static bool IsWatcher
        {
            get { return m_IsWatcher; }
        }

        /// <summary>
        /// Watching is on unless Watch is exactly "false". The watcher and timer are created once,
        /// and later calls only switch EnableRaisingEvents.
        /// </summary>
        private static void AddFileSystemWatcher()
        {
            if (AppSettings["Watch"] == null || AppSettings["Watch"].ToString() != "false")
            {
                if (m_watcher == null)
                {
                    m_watcher = new FileSystemWatcher();
                    m_watcher.Path = m_configFile.DirectoryName;
                    m_watcher.Filter = m_configFile.Name;
                    m_watcher.NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite | NotifyFilters.CreationTime;

                    m_watcher.Changed += new FileSystemEventHandler(ConfigureAndWatchHandler_OnChanged);
                    m_watcher.Created += new FileSystemEventHandler(ConfigureAndWatchHandler_OnChanged);

                    // The timer is created idle with both times infinite, so it fires only after a
                    // change event arms it.
                    m_timer = new Timer(new TimerCallback(OnWhatchedFileChange), null, Timeout.Infinite, Timeout.Infinite);      
                }
                m_watcher.EnableRaisingEvents = true;
                m_IsWatcher = true;
            }
            else
            {
                if (m_watcher != null)
                    m_watcher.EnableRaisingEvents = false;
                m_IsWatcher = false;
            }
        }

        /// <summary>
        /// Created events are handled like Changed events, so a file replaced by delete-and-create
        /// is reread too.
        /// </summary>
        private static void ConfigureAndWatchHandler_OnChanged(object source, FileSystemEventArgs e)
        {
            //delay for "TimoutMillis" before proccessing... "Last one change win"
            m_timer.Change(TimoutMillis, Timeout.Infinite);
        }

        private static void OnWhatchedFileChange(object state)
        {
            // Nothing above this timer thread can catch, so a file that can't be read yet, such
            // as one still being written, is left for its next change.
            try
            {
                OpenConfigurationFile(XmlProcessMode.ReadAppSettings);
            }
            catch (Exception ex)
            {
                Debug.WriteLine(ex.Message);
            }
        }

        /// <summary>
        /// A missing file skips reading but still reaches AddFileSystemWatcher. If every open
        /// attempt fails, nothing is read and the previous settings and document stay in place.
        /// </summary>
        private static void OpenConfigurationFile(XmlProcessMode xmlProcessMode)
        {
            if (File.Exists(m_ConfigurationFile))
            {
                FileStream configStream = null;
                int attemptsLeft = 5;

                // attemptsLeft counts down 4, 3, 2, 1, 0, giving five open attempts with 250 ms
                // between failures. After the fifth failure the loop ends with configStream null.
                while (--attemptsLeft >= 0)
                {
                    try
                    {
                        // Opening with read-only sharing lets other readers in but fails while a
                        // writer holds the file, which is what the retries wait out.
                        configStream = m_configFile.Open(FileMode.Open, FileAccess.Read, FileShare.Read);
                    }
                    catch (IOException)
                    {
                        if (attemptsLeft == 0)
                        {
                            configStream = null;
                        }
                        System.Threading.Thread.Sleep(250);
                        continue;
                    }
                    break;
                }

                if (configStream != null)
                {
                    try
                    {
                        ReadConfigurationFile(xmlProcessMode, configStream);
                    }
                    finally
                    {
                        configStream.Close();
                    }
                }
            }
            AddFileSystemWatcher();
        }

        private static void ReadConfigurationFile(XmlProcessMode xmlProecessMode, Stream configStream)
        {
            if (configStream != null)
            {
                XmlDocument xmlDoc = new XmlDocument();

                // Only XmlException is wrapped with the file path. Other errors from Load
                // propagate unchanged.
                XmlReader xmlReader = XmlReader.Create(configStream);

                try
                {
                    xmlDoc.Load(xmlReader);
                }
                catch (XmlException ex)
                {
                    throw new Exception(m_ConfigurationFile + "檔案格式有誤\r\n錯誤原因 : " + ex.Message, ex);
                }

                if (xmlDoc != null)
                {
                    m_ConfigurationDocument = xmlDoc;
                    if (xmlProecessMode == XmlProcessMode.ReadAppSettings)
                    {
                        // Only a file with exactly one appSettings element updates the settings.
                        // Zero or several are reported to the debug output, and the old collection
                        // is kept.
                        XmlNodeList Nodelist = xmlDoc.GetElementsByTagName("appSettings");

                        if (Nodelist.Count == 0)
                        {
                            Debug.WriteLine("Configuration file does not contain a <appSettings> element.");
                        }
                        else if (Nodelist.Count > 1)
                        {
                            Debug.WriteLine("Configuration file does not contains [" + Nodelist.Count + "] <appSettings> element. Only one is allowed.");
                        }
                        else
                        {
                            ConfigureFromXML(Nodelist[0] as XmlElement);
                        }
                        if (Changed != null)
                            Changed(null, new XmlElementEventArgs(xmlDoc.DocumentElement));
                    }
                    else if (xmlProecessMode == XmlProcessMode.WriteAppSettings)
                    {
                        // The read stream is closed before saving so that the file is not held
                        // open while it is rewritten. The caller's finally block closes it again.
                        configStream.Close();

                        WriteConfigurationFile();

                    }
                }
            }
        }

        /// <summary>
        /// Every child element carrying both key and value attributes is taken, whatever its name.
        /// Because Add appends, two entries for key "a" with values "1" and "2" read back as "1,2".
        /// </summary>
        private static void ConfigureFromXML(System.Xml.XmlElement element)
        {
            NameValueCollection nvc = new NameValueCollection();
            foreach (XmlNode child in element.ChildNodes)
            {
                if (child.NodeType == XmlNodeType.Element)
                {
                    XmlElement childElement = (XmlElement)child;

                    if (childElement.Attributes["key"] != null && childElement.Attributes["value"] != null)
                        nvc.Add(childElement.Attributes["key"].Value, childElement.Attributes["value"].Value);
                }
            }
            m_AppSettings = nvc;
        }

        /// <summary>
        /// Merges the current AppSettings into the loaded document and saves it. Keys found only in
        /// the file are left untouched.
        /// </summary>
        private static void WriteConfigurationFile()
        {
            XmlNode root;
            XmlNodeList keylist;
            XmlAttribute key, value, attr;
           
            NameValueCollection nvc = new NameValueCollection(AppSettings);
            
            // Each existing add element takes the in-memory value when it differs. Its key is then
            // removed from the copy, so that only new keys remain for appending.
            keylist=m_ConfigurationDocument.SelectNodes("/configuration/appSettings/add");
            foreach (XmlElement node in keylist)
            {
                key = node.Attributes["key"];
                value = node.Attributes["value"];

                if (nvc[key.Value] != null)
                {
                    if (nvc[key.Value].ToString() != value.Value) value.Value = nvc[key.Value];
                    nvc.Remove(key.Value);
                }
            }

            root = m_ConfigurationDocument.SelectSingleNode("/configuration/appSettings");

            // Keys left over are appended as new add elements at the end of the single appSettings
            // node.
            foreach (String ki in nvc.AllKeys)
            {
                if (ki != null)
                {
                    XmlElement childElement = m_ConfigurationDocument.CreateElement("add");
                    attr = m_ConfigurationDocument.CreateAttribute("key");
                    attr.Value = ki;
                    childElement.Attributes.Append(attr);
                    attr = m_ConfigurationDocument.CreateAttribute("value");
                    attr.Value = nvc[ki].ToString();
                    childElement.Attributes.Append(attr);
                    root.AppendChild(childElement);
                }
            }

            // Saving rewrites the watched file. When watching is on, this triggers a reread 500 ms
            // later and raises Changed.
            m_ConfigurationDocument.Save(m_ConfigurationFile);

            
        }
    }
}
