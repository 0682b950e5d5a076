using System;
using Alarm;
using System.Linq;
using System.ServiceProcess;
using System.Diagnostics;

using ProviderDispatcher;

static class Program
{
  
    /// <summary>
    /// The main entry point for the application.
    /// </summary>
    static void Main(string[] args)
    {
        // Debug mode needs exactly one argument equal to "-d" or "-debug". Any other arguments
        // fall through to ServiceBase.Run.
        if (args.Length == 1 && (args[0] == "-d" || args[0] == "-debug"))
        {
            // Once installed as a .Net Service using installutil.exe, the Service
            // is controlled by the servicebase.run() object. For debugging 
            // purposes, the Service control routines are replaced with
            // a switch to allow the service mainline code to run outside the
            // servicebase.Run() 
            Debug();
            return;
        }

        System.ServiceProcess.ServiceBase[] ServicesToRun = new System.ServiceProcess.ServiceBase[] { new Service1() };

        System.ServiceProcess.ServiceBase.Run(ServicesToRun);
    }

    /// <summary>
    /// service was not installed as a Service, can be called from 
    /// a debugger or as a console/windows app 
    /// with no service parameters
    /// </summary>
    static void Debug()
    {
        SocketDispatch provd = new SocketDispatch();
        Global.WriteLog("DRADEFEN Provider Dispatcher Console (Debug)\n");

        EventLog.WriteEntry("DRADEFEN Provider Dispatcher", "Starting Processes");

        // The service runs until Enter is pressed, then stops.
        Console.ReadLine();
        provd.Stop();

        // The process always exits with code 0 once the stop call returns.
        Environment.Exit(0);
    }
}
