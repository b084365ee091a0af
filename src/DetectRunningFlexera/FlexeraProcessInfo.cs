namespace DetectRunningFlexera
{
    /// <summary>
    /// One license server or client process, remote client or CLM-dependent service found by the scan.
    /// </summary>
    public class FlexeraProcessInfo
    {
        public string ProcessName, ProcessPath, ServiceDependOn;
        public int ProcessId, Port;
        public bool IsServer, IsCLM, IsRemoteProcess, IsWindowsService;
    }
}
