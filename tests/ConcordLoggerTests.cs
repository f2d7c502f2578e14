/*
 * Checks ConcordLogger by sending events tagged with a fresh code from TestFiles.NewCode, then
 * reading the log file back and parsing the line that holds that code as XML. Each test creates a
 * StackFrame on the same line as the logging call, so the event's Application and Line attributes
 * can be compared with the caller's file and line. Any test that changes the logger's context
 * restores it in a finally block, because the next test would otherwise see those values.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using System.Xml.Linq;
using log4net;
using Xunit;

namespace Concord.SDK.Logging.Tests
{
    public class ConcordLoggerTests
    {
        [Fact]
        public void StartUpLogNamesBothFilesInTheConfigFolder()
        {
            Assert.NotNull(ConcordLogger.Logger);
            // The folder gets a trailing separator, and all forward slashes become backslashes to
            // match the log text. For example, "C:\app\bin" becomes "C:\app\bin/" and then
            // "C:\app\bin\".
            String folder = (Path.GetDirectoryName(TestFiles.ConfigPath) + "/").Replace("/", @"\");
            String log = TestFiles.ReadLog("ConcordLog.log");
            Assert.Contains(" ConcordLogger is using file(" + folder + "Clog4net.config).", log);
            Assert.Contains(" ConcordLogger is using EMS config file(" + folder + "CEMS.config).", log);
        }

        [Fact]
        public void AliveWritesHeartBeatEvents()
        {
            String code = TestFiles.NewCode();
            // The StackFrame and the call must stay on one line, so the frame's line number equals
            // the line the event reports; splitting them makes the Line check fail.
            StackFrame here = new StackFrame(0, true); ConcordLogger.Alive(code);
            ConcordLogger.Alive(code + "-ap", "ap message");

            // The closing quote is part of the search. Code="abc" then cannot match the line
            // holding Code="abc-ap".
            XElement plain = TestFiles.FindEvent("ConcordHeartBeat.log", "Code=\"" + code + "\"");
            Assert.Equal("ALIVE", (String)plain.Attribute("Level"));
            Assert.Equal(here.GetFileName(), (String)plain.Attribute("Application"));
            Assert.Equal(here.GetFileLineNumber().ToString(), (String)plain.Attribute("Line"));
            // Alive called with no interval is expected to report an Interval of 60.
            Assert.Equal("60", (String)plain.Element("Message").Element("Alive").Attribute("Interval"));
            // With no AP message the APMessage element is still written, just empty.
            Assert.Equal("", plain.Element("Message").Element("APMessage").Value);

            XElement withMessage = TestFiles.FindEvent("ConcordHeartBeat.log", "Code=\"" + code + "-ap\"");
            Assert.Equal("ap message", withMessage.Element("Message").Element("APMessage").Value);
        }

        [Fact]
        public void AlertWritesErrorEvents()
        {
            String code = TestFiles.NewCode();
            // The call shares the frame's line so the reported Line can be checked.
            StackFrame here = new StackFrame(0, true); ConcordLogger.Alert(code, "plain alert");
            ConcordLogger.Alert(code + "-ap", "alert with message", "ap message");

            XElement plain = TestFiles.FindEvent("ConcordAlert.log", "Code=\"" + code + "\"");
            Assert.Equal("ERROR", (String)plain.Attribute("Level"));
            Assert.Equal(here.GetFileLineNumber().ToString(), (String)plain.Attribute("Line"));
            Assert.Equal("plain alert", (String)plain.Element("Message").Element("Error").Attribute("Description"));

            XElement withMessage = TestFiles.FindEvent("ConcordAlert.log", "Code=\"" + code + "-ap\"");
            Assert.Equal("alert with message", (String)withMessage.Element("Message").Element("Error").Attribute("Description"));
            Assert.Equal("ap message", withMessage.Element("Message").Element("APMessage").Value);
        }

        [Fact]
        public void ContextSettersChangeTheFollowingEvents()
        {
            String code = TestFiles.NewCode();
            StackFrame here;
            ConcordLogger.SetSysInfo("ContextSys", "ContextSubSys");
            ConcordLogger.SetHostIP("127.0.0.1");
            ConcordLogger.SetHostName("context-host");
            ConcordLogger.SetStackFrameLevel(3);
            try
            {
                here = new StackFrame(0, true); AlertThroughWrapper(code);
            }
            finally
            {
                // These put back level 2 and cleared context values, so later tests report their
                // own frames and no host or SysInfo overrides.
                ConcordLogger.SetStackFrameLevel(2);
                ConcordLogger.SetSysInfo(null, null);
                ConcordLogger.SetHostIP(null);
                ConcordLogger.SetHostName(null);
            }

            XElement e = TestFiles.FindEvent("ConcordAlert.log", "Code=\"" + code + "\"");
            Assert.Equal("127.0.0.1", (String)e.Attribute("HostIP"));
            Assert.Equal("context-host", (String)e.Attribute("HostName"));
            Assert.Equal(here.GetFileName(), (String)e.Attribute("Application"));
            Assert.Equal(here.GetFileLineNumber().ToString(), (String)e.Attribute("Line"));
            Assert.Equal("ContextSys", (String)e.Element("Message").Element("SysInfo").Attribute("Sys"));
            Assert.Equal("ContextSubSys", (String)e.Element("Message").Element("SysInfo").Attribute("SubSys"));
        }

        /// <summary>
        /// NoInlining keeps the wrapper as a real stack frame. If it were inlined, level 3 would
        /// point one frame too high and the Line check would fail.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void AlertThroughWrapper(String code)
        {
            ConcordLogger.Alert(code, "through a wrapper");
        }

        [Fact]
        public void GeneralLoggersWriteToTheGeneralLog()
        {
            String id = TestFiles.NewCode();
            ConcordLogger.Logger.Info("general " + id);
            ConcordLogger.GetLogger("Some.Name").Info("named " + id);

            String log = TestFiles.ReadLog("ConcordGeneral.log");
            // General events are expected as "logger name - message"; ConcordLogger.Logger writes
            // under the name ConcordGeneralLogger.
            Assert.Contains("ConcordGeneralLogger - general " + id, log);
            Assert.Contains("Some.Name - named " + id, log);
        }

        [Fact]
        public void AlertLayoutRules()
        {
            // An empty code writes no Error element, and the description goes with it.
            String id = TestFiles.NewCode();
            // The id goes in as the AP message, so the event can still be found although it
            // carries no code.
            ConcordLogger.Alert("", "dropped", id);
            XElement noCode = TestFiles.FindEvent("ConcordAlert.log", id);
            Assert.Null(noCode.Element("Message").Element("Error"));

            // Date and Time set in the thread context replace the event's own time stamp.
            id = TestFiles.NewCode();
            try
            {
                // These log4net thread context properties feed the alert layout directly,
                // bypassing ConcordLogger.Alert.
                ThreadContext.Properties["Date"] = "1999/01/02";
                ThreadContext.Properties["Time"] = "03:04:05";
                ThreadContext.Properties["ErrorCode"] = id;
                ConcordLogger.GetLogger("ConcordAlertLogger").Error("");
            }
            finally
            {
                // Clear removes every thread property, so later events on this thread carry
                // neither the fixed date nor this code.
                ThreadContext.Properties.Clear();
            }
            XElement dated = TestFiles.FindEvent("ConcordAlert.log", id);
            Assert.Equal("1999/01/02", (String)dated.Attribute("Date"));
            Assert.Equal("03:04:05", (String)dated.Attribute("Time"));
        }
    }
}
