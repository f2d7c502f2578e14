using System;
using System.IO;
using System.Threading;
using System.Xml;
using System.Xml.Linq;
using Xunit;

// ConcordLogger, ConfigurationFile and log4net keep static state, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Concord.SDK.Logging.Tests
{
    /// <summary>
    /// Reads the files that the shipped configurations write, and rewrites the test's own config file.
    /// </summary>
    internal static class TestFiles
    {
        internal static readonly String ConfigPath = AppDomain.CurrentDomain.SetupInformation.ConfigurationFile;

        internal static String NewCode()
        {
            return Guid.NewGuid().ToString("N");
        }

        internal static String ReadLog(String name)
        {
            // The appenders hold their files open.
            using (FileStream stream = new FileStream(Path.Combine(Path.GetDirectoryName(ConfigPath), name), FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (StreamReader reader = new StreamReader(stream))
                return reader.ReadToEnd();
        }

        internal static XElement FindEvent(String log, String text)
        {
            foreach (String line in ReadLog(log).Split('\n'))
                if (line.Contains(text)) return XElement.Parse(line);
            throw new Xunit.Sdk.XunitException("No event with " + text + " in " + log);
        }

        /// <summary>
        /// Writes the config file and waits until the watcher has read that text back and raised
        /// Changed; ConcordLogger's handler, registered at its first use, has run by then.
        /// </summary>
        internal static XmlElementEventArgs WriteConfig(String text)
        {
            XmlDocument expected = new XmlDocument();
            expected.LoadXml(text);
            XmlElementEventArgs read = null;
            using (ManualResetEventSlim changed = new ManualResetEventSlim())
            {
                EventHandler handler = (o, e) =>
                {
                    XmlElementEventArgs args = (XmlElementEventArgs)e;
                    if (args.Element.OuterXml == expected.DocumentElement.OuterXml) { read = args; changed.Set(); }
                };
                ConfigurationFile.Changed += handler;
                try
                {
                    File.WriteAllText(ConfigPath, text);
                    Assert.True(changed.Wait(10000), "Changed was not raised for the new text");
                }
                finally
                {
                    ConfigurationFile.Changed -= handler;
                }
            }
            return read;
        }
    }
}
