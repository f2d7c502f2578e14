using System;
using Concord.SDK.Logging;

namespace Example
{
    /// <summary>
    /// Sends one of each kind of event through ConcordLogger and says where the logs are.
    /// </summary>
    public class Program
    {
        public static void Main()
        {
            ConcordLogger.SetSysInfo("EXAMPLE", "MAIN");
            ConcordLogger.Alive("A001");
            ConcordLogger.Alive("A002", "example is running");
            ConcordLogger.Alert("E001", "example alert");
            ConcordLogger.Alert("E002", "example alert", "with an AP message");
            ConcordLogger.Logger.Info("example general message");

            Console.WriteLine("Logs are in " + AppDomain.CurrentDomain.BaseDirectory +
                ": ConcordLog.log, ConcordHeartBeat.log, ConcordAlert.log and ConcordGeneral.log");
        }
    }
}
