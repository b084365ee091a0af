/*
 * Runs a one-shot console scan: it prints a banner, pauses, calls
 * RuntimeFlexDetector.AnalyzeLocalSystem, then prints the returned records. The detector reports
 * failure through the errorReport string passed by ref. An empty string means success and the list
 * is printed; any other text is printed instead of the list. On success the same list is walked
 * three times, split by the IsRemoteProcess and IsWindowsService flags.
 */
using System;
using System.Net.Sockets;
using System.Collections.Generic;
using System.Threading;
using DetectRunningFlexera;

namespace ConsoleAppTest
{
    class Program
    {
        /// <summary>
        /// Only inserted into the banner text; it has no effect on the scan.
        /// </summary>
        static string platform = "x86";
        
        static void Main(string[] args)
        {
            // Starts empty so that, if the detector leaves it untouched, the Length check below
            // reads as success.
            string errorReport = "";
            List<FlexeraProcessInfo> flexeraProcesses = null;

            Console.Out.Write(String.Format("Copyright© 2018 Northwind Instruments Ltd - version 2.3 {0} (Developed by CLM Team)\n\n" +
                "Analyzer tool for discovering Flexera-enabled clients and servers on local machine.\n\n" +
                "Analyzing your system...", platform));

            Thread.Sleep(1000);
            flexeraProcesses = RuntimeFlexDetector.AnalyzeLocalSystem(ref errorReport);
            if (errorReport.Length == 0)
            {
                Console.Out.WriteLine("COMPLETED!\n");
                Console.Out.WriteLine("\nReport from the scanner:\n----------------------------------------------------------------------------------------");
                
                Console.Out.WriteLine("\nProcesses found on this machine:");
                foreach (FlexeraProcessInfo info in flexeraProcesses)
                {
                    string text = null;

                    // Remote and service entries are left out here because each gets its own
                    // section below.
                    if (!info.IsRemoteProcess && !info.IsWindowsService)
                    {
                        // text starts null, and += on a null string just yields the appended part.
                        // For example, IsCLM false and IsServer true gives "Server listening on
                        // port ...".
                        if (info.IsCLM) text = "CLM ";
                        if (info.IsServer) text += "Server"; else text += "Client";
                        Console.Out.WriteLine(String.Format("\t* {0}{1}{2}: {3} - ({4}) pid: {5}", text, info.IsServer ? " listening on port " : " using port ", info.Port, info.ProcessName, info.ProcessPath, info.ProcessId));
                    }
                }

                Console.Out.WriteLine("\nRemote clients found connected on this machine:");
                foreach (FlexeraProcessInfo info in flexeraProcesses)
                    if (info.IsRemoteProcess)
                        Console.Out.WriteLine("\t* " + info.ProcessName + " application is connected to local port " + info.Port + String.Format(" from IP: {0}", info.ProcessPath));

                Console.Out.WriteLine("\nWindows services depending on CLM infrustructure:");
                foreach (FlexeraProcessInfo info in flexeraProcesses)
                    if (info.IsWindowsService)
                        Console.Out.WriteLine(String.Format("\t* {0} depends on \"{1}\" - ({2})", info.ProcessName, info.ServiceDependOn, info.ProcessPath));

                Console.Out.WriteLine("----------------------------------------------------------------------------------------\nCheck completed\n");
            }
            else
            {
                // On error the process list is never printed, even if one was returned.
                Console.Out.WriteLine("ERROR!\n");
                Console.Out.WriteLine(String.Format("Report from the scanner:\n----------------------------------------------------------------------------------------\n{0}", errorReport));
                Console.Out.WriteLine("----------------------------------------------------------------------------------------\n");
            }
        }
    }
}
