/*
 * Offers static entry points for heartbeat and alert events that are routed to fixed log4net
 * logger names. On first use, the static constructor configures log4net from two XML files whose
 * paths come from app settings. It then re-runs that setup whenever ConfigurationFile reports a
 * reread. Each Alive or Alert call records the caller's source file and line and clears the MDC.
 * It then loads the MDC with its arguments and with the process-wide Sys, SubSys, HostIP and
 * HostName set through the setters, and logs an empty message. The layouts read those MDC keys
 * back to build the XML.
 */
using System;
using System.IO;

using log4net;
using log4net.Core;
using log4net.Appender;
using log4net.Layout;
using log4net.Repository.Hierarchy;
using System.Diagnostics;

namespace Concord.SDK.Logging
{
     public class ConcordLogger
     {
         /// <summary>
         /// The log4net logger names that the XML configuration files must define for heartbeat,
         /// alert and general output.
         /// </summary>
         private const String ConcordHBLogger = "ConcordHeartBeatLogger";
         private const String ConcordALogger = "ConcordAlertLogger";
         private const String ConcordGLogger = "ConcordGeneralLogger";

         /// <summary>
         /// These start as bare file names and are replaced by resolved paths after DoConfig runs.
         /// </summary>
         private static String DefaultConfigFile = "Clog4net.config";
         private static String DefaultEMSConfigFile = "CEMS.config";
         private static readonly ILog HBLogger = LogManager.GetLogger(ConcordHBLogger);
         private static readonly ILog ALogger = LogManager.GetLogger(ConcordALogger);
         public static readonly ILog Logger = LogManager.GetLogger(ConcordGLogger);
         
            
         /// <summary>
         /// This is a frame index counted from setStackFrameInfo. Frame 0 is setStackFrameInfo, 1
         /// is Alive or Alert, and 2 is their caller. A wrapper around these methods needs a larger
         /// value.
         /// </summary>
         private static int stackFrameLevel = 2;

         /// <summary>
         /// These are shared by all threads and copied into each thread's MDC on every call. A null
         /// value is passed through as is.
         /// </summary>
         private static String sys = null;
         private static String subSys = null;
         private static String hostIP = null;
         private static String hostName = null;

         /// <summary>
         /// Each thread keeps its own file and line until they are copied into its MDC.
         /// </summary>
         [ThreadStatic]
         private static StackFrame sf;
         /// <summary>
         /// Being per thread, concurrent callers cannot overwrite each other's file and line
         /// between setStackFrameInfo and the MDC.Set calls.
         /// </summary>
         [ThreadStatic]
         private static String app;
         [ThreadStatic]
         private static String line;

         /// <summary>
         /// Configuring here ensures log4net is set up before any of the static loggers is used
         /// through this class. Subscribing afterwards means later rereads of the app config also
         /// reconfigure.
         /// </summary>
         static ConcordLogger()
         {
  
             DoConfig();
             ConfigurationFile.Changed += new EventHandler(AppConfigChanged);
         }

         /// <summary>
         /// The comparison is against the paths DoConfig stored last. A setting given without a
         /// drive differs from its stored, directory-prefixed form and so triggers DoConfig.
         /// </summary>
         private static void AppConfigChanged(Object o, EventArgs e)
         {
             if (ConfigurationFile.AppSettings["EMSConfigFile"] != DefaultEMSConfigFile ||
                 ConfigurationFile.AppSettings["log4netConfigFile"] != DefaultConfigFile)
                 DoConfig();
         }

         /// <summary>
         /// Resolves both configuration paths, writes a short status log, and configures log4net
         /// from each file that exists. Any exception is written to the Windows Application event
         /// log rather than thrown.
         /// </summary>
         private static void DoConfig()
         {
             String BasePath = "";
             FileInfo fi;
             StreamWriter sw =null;

             try
             {
                 if (ConfigurationFile.AppSettings["log4netConfigFile"] != null)
                     DefaultConfigFile = ConfigurationFile.AppSettings["log4netConfigFile"].ToString();
                 // A path with no ":" is treated as relative to the application's config file
                 // directory. For example, "C:/app/app.exe.config" becomes "C:\app\", giving
                 // "C:\app\Clog4net.config".
                 if (DefaultConfigFile.IndexOf(":") == -1)
                 {
                     BasePath = AppDomain.CurrentDomain.SetupInformation.ConfigurationFile;
                     BasePath = BasePath.Replace("/", @"\");
                     BasePath = BasePath.Substring(0, BasePath.LastIndexOf(@"\") + 1);
                     DefaultConfigFile = BasePath + DefaultConfigFile;
                 }

                 if (ConfigurationFile.AppSettings["EMSConfigFile"] != null)
                     DefaultEMSConfigFile = ConfigurationFile.AppSettings["EMSConfigFile"].ToString();

                 if (DefaultEMSConfigFile.IndexOf(":") == -1)
                 {
                     BasePath = AppDomain.CurrentDomain.SetupInformation.ConfigurationFile;
                     BasePath = BasePath.Replace("/", @"\");
                     BasePath = BasePath.Substring(0, BasePath.LastIndexOf(@"\") + 1);
                     DefaultEMSConfigFile = BasePath + DefaultEMSConfigFile;
                 }

                 // BasePath is still "" when both paths contain ":", and then the status file
                 // lands in the current directory. CreateText replaces any earlier log each time
                 // this runs.
                 fi = new FileInfo(BasePath + "ConcordLog.log");
                 sw = fi.CreateText();

                 if (File.Exists(DefaultConfigFile))
                 {
                     sw.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")+" ConcordLogger is using file(" + DefaultConfigFile + ").", EventLogEntryType.Information);
                     // ConfigureAndWatch also makes log4net reload this file on its own when it
                     // changes.
                     log4net.Config.XmlConfigurator.ConfigureAndWatch(new FileInfo(DefaultConfigFile));
                 }
                 else
                     sw.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + DefaultConfigFile + " doesn't exist in current directory!");

                 if (File.Exists(DefaultEMSConfigFile))
                 {

                     if (sw != null)
                         sw.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " ConcordLogger is using EMS config file(" + DefaultEMSConfigFile + ").");
                     // The EMS file is applied after the main one, on the same repository, so its
                     // settings are added on top of the main configuration.
                     log4net.Config.XmlConfigurator.ConfigureAndWatch(new FileInfo(DefaultEMSConfigFile));
                 }
                 else
                     if (sw != null)
                     sw.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + DefaultEMSConfigFile + " doesn't exist in current directory!");
             }
             catch (Exception e)
             {
                 EventLog.WriteEntry("Application", e.ToString(), EventLogEntryType.Warning);
             }
             finally
             {
                 if (sw != null)
                {
                     sw.Close();
                 }
             }
         }

         /// <summary>
         /// Without debug symbols the file name is null and becomes "". The line number is then 0,
         /// which is stored as "0".
         /// </summary>
         private static void setStackFrameInfo()
         {
             sf = new StackFrame(stackFrameLevel, true);
             app = sf.GetFileName();
             if (app == null) app = "";
             line = sf.GetFileLineNumber().ToString();
         }

         /// <summary>
         /// These setters change values seen by every thread's next Alive or Alert call. They do
         /// not affect events already logged.
         /// </summary>
         public static void SetSysInfo(String s1, String s2)
         {
             sys = s1; subSys = s2;
         }

         public static void SetHostIP(String IP)
         {
             hostIP = IP;
         }

         public static void SetHostName(String HostName)
         {
             hostName = HostName;
         }

         public static void SetStackFrameLevel(int i)
         {
             stackFrameLevel = i;
         }
         
         /// <summary>
         /// The MDC is cleared first so that keys from an earlier Alert on this thread, such as
         /// ErrorCode, cannot show up in the heartbeat. This overload therefore leaves APMessage
         /// unset.
         /// </summary>
         public static void Alive(String aliveCode)
         {
             setStackFrameInfo();
             MDC.Clear();
             MDC.Set("AliveCode", aliveCode);
             MDC.Set("Application", app);
             MDC.Set("Line", line);
             MDC.Set("Sys", sys);
             MDC.Set("SubSys", subSys);
             MDC.Set("HostIP", hostIP);
             MDC.Set("HostName", hostName);

             // An empty message is logged on purpose: all content travels in the MDC, and the
             // layout appends the rendered message after its XML.
             if (HBLogger.IsInfoEnabled) HBLogger.Info("");
         }
         public static void Alive(String aliveCode, String apmsg)
         {
             setStackFrameInfo();
             MDC.Clear();
             MDC.Set("AliveCode", aliveCode);
             MDC.Set("Application", app);
             MDC.Set("Line", line);
             MDC.Set("Sys", sys);
             MDC.Set("SubSys", subSys);
             MDC.Set("HostIP", hostIP);
             MDC.Set("HostName", hostName);
             MDC.Set("APMessage", apmsg);

             if (HBLogger.IsInfoEnabled) HBLogger.Info("");
         }

         /// <summary>
         /// This follows the same steps as Alive, but sets ErrorCode and Description and logs at
         /// Error on the alert logger. Clearing the MDC removes any APMessage left from a previous
         /// call.
         /// </summary>
         public static void Alert(String errorCode, String desc)
         {
             setStackFrameInfo();
             MDC.Clear();
             MDC.Set("ErrorCode", errorCode);
             MDC.Set("Description", desc);
             MDC.Set("Application", app);
             MDC.Set("Line", line);
             MDC.Set("Sys", sys);
             MDC.Set("SubSys", subSys);
             MDC.Set("HostIP", hostIP);
             MDC.Set("HostName", hostName);

             if (ALogger.IsErrorEnabled) ALogger.Error("");
         }

         public static void Alert(String errorCode,String desc, String apmsg)
         {
             setStackFrameInfo();
             MDC.Clear();
             MDC.Set("ErrorCode", errorCode);
             MDC.Set("Description", desc);
             MDC.Set("APMessage", apmsg);
             MDC.Set("Application", app);
             MDC.Set("Line", line);
             MDC.Set("Sys", sys);
             MDC.Set("SubSys", subSys);
             MDC.Set("HostIP", hostIP);
             MDC.Set("HostName", hostName);
             if (ALogger.IsErrorEnabled) ALogger.Error("");
         }

         /// <summary>
         /// Calling this runs the static constructor first, so a logger obtained here uses the
         /// repository that DoConfig configured.
         /// </summary>
         public static ILog GetLogger(String LoggerName)
         {
             return LogManager.GetLogger(LoggerName);
         }

     }
}
