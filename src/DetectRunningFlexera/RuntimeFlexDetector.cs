/*
 * Runs netstat -ano and keeps TCP rows that involve ports 27000 to 27009. Listening rows become
 * servers, established rows to such a foreign port become clients, and established rows on such a
 * local port from another address become remote clients. Each kept row gets its process name and
 * path, and is marked CLM if either contains that text. Registry services that depend on a CLM
 * service are then added. Any exception stops the scan, puts its message in errorReport, and
 * returns what was found so far.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace DetectRunningFlexera
{
    /// <summary>
    /// Finds license servers and clients in netstat's TCP table, and services depending on CLM.
    /// </summary>
    public static class RuntimeFlexDetector
    {
        public static List<FlexeraProcessInfo> AnalyzeLocalSystem(ref string errorReport)
        {
            List<FlexeraProcessInfo> found = new List<FlexeraProcessInfo>();
            try
            {
                ProcessStartInfo start = new ProcessStartInfo("netstat", "-ano");
                start.UseShellExecute = false;
                start.RedirectStandardOutput = true;
                HashSet<string> listed = new HashSet<string>();
                // TCP local:port foreign:port state pid; lmgrd's default ports are 27000 to 27009.
                foreach (Match row in Regex.Matches(Process.Start(start).StandardOutput.ReadToEnd(), @"TCP +(\S+):(\d+) +(\S+):(\d+) +(\w+) +(\d+)"))
                {
                    string local = row.Groups[1].Value, foreign = row.Groups[3].Value, state = row.Groups[5].Value;
                    int localPort = Int32.Parse(row.Groups[2].Value), foreignPort = Int32.Parse(row.Groups[4].Value);
                    FlexeraProcessInfo info = new FlexeraProcessInfo();
                    info.ProcessId = Int32.Parse(row.Groups[6].Value);
                    // Integer division picks out the port range: 27009 / 10 = 2700, but 27010 / 10
                    // = 2701. A client row copies the foreign port into localPort, so a connection
                    // from 51234 to 27000 is recorded with Port 27000.
                    if (state == "LISTENING" && localPort / 10 == 2700) info.IsServer = true;
                    else if (state == "ESTABLISHED" && foreignPort / 10 == 2700) localPort = foreignPort;
                    else if (state == "ESTABLISHED" && localPort / 10 == 2700 && foreign != local) info.IsRemoteProcess = true;
                    else continue;
                    info.Port = localPort;
                    // Listed once, however many rows show it.
                    if (!listed.Add(String.Format("{0} {1} {2} {3}", info.ProcessId, localPort, info.IsServer, info.IsRemoteProcess ? foreign : ""))) continue;

                    // If the process has exited since netstat ran, this throws, and the outer
                    // catch ends the whole scan.
                    Process process = Process.GetProcessById(info.ProcessId);
                    info.ProcessName = process.ProcessName;
                    try
                    {
                        info.ProcessPath = process.MainModule.FileName;
                    }
                    catch (Exception)
                    {
                        info.ProcessPath = ""; // another user's process
                    }
                    // This test must run before the next line replaces the path with the remote
                    // address.
                    info.IsCLM = (info.ProcessName + info.ProcessPath).ToUpper().Contains("CLM");
                    if (info.IsRemoteProcess) info.ProcessPath = foreign;
                    found.Add(info);
                }

                RegistryKey services = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services");
                foreach (string name in services == null ? new string[0] : services.GetSubKeyNames())
                {
                    RegistryKey service = services.OpenSubKey(name);
                    // DependOnService holds a string array. A missing value or a value of another
                    // type counts as no dependencies. Each matching dependency adds its own entry.
                    foreach (string dependency in service.GetValue("DependOnService") as string[] ?? new string[0])
                        if (dependency.ToUpper().Contains("CLM"))
                        {
                            FlexeraProcessInfo info = new FlexeraProcessInfo();
                            info.IsWindowsService = true;
                            info.ProcessName = name;
                            info.ServiceDependOn = dependency;
                            // ImagePath is null when it is missing or is not a string.
                            info.ProcessPath = service.GetValue("ImagePath") as string;
                            found.Add(info);
                        }
                }
            }
            catch (Exception ex)
            {
                errorReport = ex.Message;
            }
            return found;
        }
    }
}
