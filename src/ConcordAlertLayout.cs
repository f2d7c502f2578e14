/*
 * Renders each alert event as one XML Event element, followed by the event's rendered message and
 * a line break. Most values come from thread context properties: the keys that ConcordLogger.Alert
 * places in the MDC just before it logs. Sys, SubSys, HostIP and HostName are stored in fields
 * rather than locals, so a key that is absent or null on a later call leaves the earlier value in
 * place. The constructor picks a default HostIP, and HostName falls back to the machine name for
 * each event.
 */
using System;
using System.IO;
using System.Text;
using System.Xml;
using log4net;
using log4net.Layout;
using log4net.Util;
using log4net.Repository.Hierarchy;
using log4net.Core;
using log4net.Appender;
using System.Net;

namespace Concord.SDK.Logging
{
    public class ConcordAlertLayout : LayoutSkeleton
    {
        /// <summary>
        /// These four fields outlive a single Format call, so values from one event can carry over
        /// to the next whenever the context lacks a key.
        /// </summary>
        private System.String m_Sys;
        private System.String m_SubSys;
        private System.String m_hostIP;
        private System.String m_hostName;

        public System.String Sys
        {
            get { return this.m_Sys; }
            set { this.m_Sys = value; }
        }
        public System.String SubSys
        {
            get { return this.m_SubSys; }
            set { this.m_SubSys = value; }
        }
        public System.String HostIP
        {
            get { return this.m_hostIP; }
            set { this.m_hostIP = value; }
        }
        public System.String HostName
        {
            get { return this.m_hostName; }
            set { this.m_hostName = value; }
        }
       
        public ConcordAlertLayout()
        {
            IPAddress[] ips;
            ips = Dns.GetHostAddresses(SystemInfo.HostName);
            HostIP = "";
            foreach (IPAddress ip in ips)
            {
                String tmp=ip.ToString();
                if (tmp.Length >= 7 && tmp.Substring(0, 7) == "192.168")
                {
                    HostIP = ip.ToString();
                    break;
                }
            }
        }
        /// <summary>
        /// Returning true tells log4net that this layout does not render exceptions, so the
        /// appender writes any exception text itself.
        /// </summary>
        public override void ActivateOptions() {}

        public override Boolean IgnoresException
        {
            get { return true; }
        }
		
        override public void Format(System.IO.TextWriter txWriter, LoggingEvent loggingEvent)
        {
            if (null == loggingEvent)
            {
                throw new System.ArgumentNullException("loggingEvent");
            }

            // A context value replaces the field for this and later events. A missing or null key
            // keeps whatever was set before, which may still be null.
            if (ThreadContext.Properties["Sys"] != null) Sys= ThreadContext.Properties["Sys"].ToString();
            if (ThreadContext.Properties["SubSys"] != null) SubSys = ThreadContext.Properties["SubSys"].ToString();
            if (ThreadContext.Properties["HostIP"] != null) HostIP = ThreadContext.Properties["HostIP"].ToString();
            if (ThreadContext.Properties["HostName"] != null) HostName = ThreadContext.Properties["HostName"].ToString();
            else HostName = SystemInfo.HostName.ToString();
            
            // Date and Time can be overridden through the context. Otherwise they come from the
            // event timestamp, for example "2024/03/05" and "14:07:09".
            String date = "";
            if (ThreadContext.Properties["Date"] != null) date = ThreadContext.Properties["Date"].ToString();
            else date = loggingEvent.TimeStamp.ToString("yyyy/MM/dd");

            String time = "";
            if (ThreadContext.Properties["Time"] != null) time = ThreadContext.Properties["Time"].ToString();
            else time = loggingEvent.TimeStamp.ToString("HH:mm:ss");
            String Application = "";
            if (ThreadContext.Properties["Application"] != null) Application = ThreadContext.Properties["Application"].ToString();
            String Line = "";
            if (ThreadContext.Properties["Line"] != null) Line = ThreadContext.Properties["Line"].ToString();
            String ErrorCode = "";
            if (ThreadContext.Properties["ErrorCode"] != null) ErrorCode = ThreadContext.Properties["ErrorCode"].ToString();
            String Description = "";
            if (ThreadContext.Properties["Description"] != null) Description = ThreadContext.Properties["Description"].ToString();

            String APMessage = "";
            if (ThreadContext.Properties["APMessage"] != null) APMessage = ThreadContext.Properties["APMessage"].ToString();

            // The XML is built in a separate buffer and written to txWriter only after the writer
            // is closed. This keeps the XmlTextWriter from closing or owning txWriter.
            StringBuilder buf = new StringBuilder();
            using (StringWriter writer = new StringWriter(buf))
            using (XmlTextWriter xmlWriter = new XmlTextWriter(writer))
            {
                xmlWriter.WriteStartElement("Event");

                xmlWriter.WriteAttributeString("Level", loggingEvent.Level.ToString());
                xmlWriter.WriteAttributeString("HostIP", HostIP);
                xmlWriter.WriteAttributeString("HostName", HostName);
                xmlWriter.WriteAttributeString("Date", date);
                xmlWriter.WriteAttributeString("Time", time);
                xmlWriter.WriteAttributeString("Application", Application);
                xmlWriter.WriteAttributeString("Line", Line);

                xmlWriter.WriteStartElement("Message");

                xmlWriter.WriteStartElement("SysInfo");
                xmlWriter.WriteAttributeString("Sys", Sys);
                xmlWriter.WriteAttributeString("SubSys", SubSys);
                xmlWriter.WriteFullEndElement();
                // The Error element appears only when an error code is present. Description is
                // added only inside it, so a description without a code is dropped.
                if (ErrorCode != "")
                {
                    xmlWriter.WriteStartElement("Error");
                    xmlWriter.WriteAttributeString("Code", ErrorCode);

                    if (Description != "")
                    {
                        xmlWriter.WriteAttributeString("Description", Description);
                    }

                    xmlWriter.WriteFullEndElement();
                }
                xmlWriter.WriteStartElement("APMessage");
                xmlWriter.WriteString(APMessage);
                xmlWriter.WriteFullEndElement();

                xmlWriter.WriteFullEndElement();
                xmlWriter.WriteFullEndElement();

                xmlWriter.Flush();
                xmlWriter.Close();
                // The event's own message is appended after the XML. ConcordLogger logs an empty
                // string, so normally nothing follows the Event element.
                txWriter.Write(buf.ToString());

                loggingEvent.WriteRenderedMessage(txWriter);

                txWriter.WriteLine();
            }
        }
    }
}
