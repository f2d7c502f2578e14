/*
 * Renders heartbeat events as an XML Event element with Level fixed to "ALIVE", followed by the
 * rendered message and a newline. Values come from the thread context keys that
 * ConcordLogger.Alive sets in the MDC. Sys, SubSys, HostIP and HostName live in fields that keep
 * their previous value when a key is absent or null. Interval is read only from the layout's own
 * property and is never taken from the context.
 */
using System;
using System.IO;
using System.Text;
using System.Xml;
using System.Net;
using log4net.Layout;
using log4net.Util;
using log4net.Core;
using log4net;

namespace Concord.SDK.Logging
{
    public class ConcordHeartBeatLayout : LayoutSkeleton
    {
        private System.String m_Sys;
        private System.String m_SubSys;
        /// <summary>
        /// Interval is never assigned in this class, so it holds whatever value the layout was
        /// configured with, if any.
        /// </summary>
        private System.String m_Interval;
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
        public System.String Interval
        {
            get { return this.m_Interval; }
            set { this.m_Interval = value; }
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
        /// <summary>
        /// The default HostIP is simply the first address returned for the host name, or "" when
        /// none is returned, with no filtering by prefix.
        /// </summary>
        public ConcordHeartBeatLayout()
        {
            IPAddress[] ips;
            ips = Dns.GetHostAddresses(SystemInfo.HostName);
            if (ips.Length == 0) HostIP = "";
            else HostIP = ips[0].ToString();
        }
        public override void ActivateOptions() { }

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

            // Values present in the context overwrite the stored fields. HostName falls back to
            // the machine name for every event that lacks the key.
            if (ThreadContext.Properties["Sys"] != null) Sys = ThreadContext.Properties["Sys"].ToString();
            if (ThreadContext.Properties["SubSys"] != null) SubSys = ThreadContext.Properties["SubSys"].ToString();
            if (ThreadContext.Properties["HostIP"] != null) HostIP = ThreadContext.Properties["HostIP"].ToString();
            if (ThreadContext.Properties["HostName"] != null) HostName = ThreadContext.Properties["HostName"].ToString();
            else HostName = SystemInfo.HostName.ToString();
            StringBuilder buf = new StringBuilder();
            using (StringWriter writer = new StringWriter(buf))
            using (XmlTextWriter xmlWriter = new XmlTextWriter(writer))
            {
                xmlWriter.WriteStartElement("Event");

                // Level is written as "ALIVE" regardless of the level the event was logged at.
                // ConcordLogger logs heartbeats at Info.
                xmlWriter.WriteAttributeString("Level", "ALIVE");
                xmlWriter.WriteAttributeString("HostIP", HostIP);
                xmlWriter.WriteAttributeString("HostName", HostName);
                // Unlike the alert layout, Date and Time always come from the event timestamp and
                // cannot be overridden from the context.
                xmlWriter.WriteAttributeString("Date", loggingEvent.TimeStamp.ToString("yyyy/MM/dd"));
                xmlWriter.WriteAttributeString("Time", loggingEvent.TimeStamp.ToString("HH:mm:ss"));
                xmlWriter.WriteAttributeString("Application", ThreadContext.Properties["Application"].ToString());
                xmlWriter.WriteAttributeString("Line", ThreadContext.Properties["Line"].ToString());

                xmlWriter.WriteStartElement("Message");

                xmlWriter.WriteStartElement("SysInfo");
                xmlWriter.WriteAttributeString("Sys", Sys);
                xmlWriter.WriteAttributeString("SubSys", SubSys);
                xmlWriter.WriteFullEndElement();
                // The Alive element, with its code and the configured Interval, is written only
                // when the context carries an AliveCode.
                if (ThreadContext.Properties["AliveCode"] != null)
                {
                    xmlWriter.WriteStartElement("Alive");
                    xmlWriter.WriteAttributeString("Code", ThreadContext.Properties["AliveCode"].ToString());
                    xmlWriter.WriteAttributeString("Interval", Interval);
                    xmlWriter.WriteFullEndElement();
                }
                xmlWriter.WriteStartElement("APMessage");
                // A missing APMessage yields an empty APMessage element, not an omitted one.
                xmlWriter.WriteString(ThreadContext.Properties["APMessage"] != null ? ThreadContext.Properties["APMessage"].ToString() : "");
                xmlWriter.WriteFullEndElement();

                xmlWriter.WriteFullEndElement();
                xmlWriter.WriteFullEndElement();

                xmlWriter.Flush();
                xmlWriter.Close();
                txWriter.Write(buf.ToString());

                // The rendered message follows the XML. Heartbeats are logged with "", so this
                // normally adds nothing before the newline.
                loggingEvent.WriteRenderedMessage(txWriter);

                txWriter.WriteLine();
            }
        }
    }
}
