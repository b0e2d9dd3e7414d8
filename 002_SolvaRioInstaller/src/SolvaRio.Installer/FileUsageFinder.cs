/*
 * Asks the Windows Restart Manager which running processes hold any of the given files open, and
 * returns them as Process objects. FindProcesses opens a session under a fresh GUID key and
 * registers the paths of the files that exist. It then calls RmGetList once with an empty buffer
 * to learn the count, and a second time with an array of that size. Each returned process id is
 * mapped through Process.GetProcessById. The session is ended in a finally block, whether the
 * query succeeds or throws.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace SolvaRio.Installer;

public class FileUsageFinder
{
    /// <summary>
    /// RmGetList returns this when the supplied array is too small. The first call below passes
    /// zero slots, so any non-empty result comes back with this code.
    /// </summary>
    private const int ERROR_MORE_DATA = 234;

    /// <summary>
    /// Values must match the native enum because the field is marshalled as an integer.
    /// FindProcesses never reads it.
    /// </summary>
    private enum RM_APP_TYPE
    {
        RmUnknownApp = 0,
        RmMainWindow = 1,
        RmOtherWindow = 2,
        RmService = 3,
        RmExplorer = 4,
        RmConsole = 5,
        RmCritical = 1000
    }

    private const int RmRebootReasonNone = 0;
    /// <summary>
    /// Buffer lengths in characters. The struct adds one for the terminating null, so the inline
    /// strings take the size the native layout expects.
    /// </summary>
    private const int CCH_RM_MAX_APP_NAME = 255;
    private const int CCH_RM_MAX_SVC_NAME = 63;

    /// <summary>
    /// CharSet.Auto matches the Auto imports below, so the inline strings are marshalled as wide
    /// characters on Windows and the field offsets line up with the native structure.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
    private struct RM_PROCESS_INFO
    {
        public RM_UNIQUE_PROCESS Process;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = CCH_RM_MAX_APP_NAME + 1)]
        public string strAppName;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = CCH_RM_MAX_SVC_NAME + 1)]
        public string strServiceShortName;

        public RM_APP_TYPE ApplicationType;
        public uint AppStatus;
        public uint TSSessionId;

        [MarshalAs(UnmanagedType.Bool)]
        public bool bRestartable;
    }

    /// <summary>
    /// The process id and start time together identify one process instance even if ids are reused.
    /// Only the id is read here.
    /// </summary>
    private struct RM_UNIQUE_PROCESS
    {
        public int dwProcessId;
        public System.Runtime.InteropServices.ComTypes.FILETIME ProcessStartTime;
    }

    [DllImport("rstrtmgr.dll", CharSet = CharSet.Auto, SetLastError = true)]
    private static extern int RmStartSession(out uint pSessionHandle, int dwSessionFlags, string strSessionKey);
    [DllImport("rstrtmgr.dll", CharSet = CharSet.Auto, SetLastError = true)]
    private static extern int RmEndSession(uint pSessionHandle);

    [DllImport("rstrtmgr.dll", CharSet = CharSet.Auto, SetLastError = true)]
    private static extern int RmRegisterResources(uint pSessionHandle, uint nFiles, string[] rgsFilenames, uint nApplications, [In] RM_UNIQUE_PROCESS[] rgApplications, uint nServices, string[] rgsServiceNames);
    [DllImport("rstrtmgr.dll", CharSet = CharSet.Auto, SetLastError = true)]
    private static extern int RmGetList(uint dwSessionHandle, out uint pnProcInfoNeeded, ref uint pnProcInfo, [In, Out] RM_PROCESS_INFO[] rgAffectedApps, ref uint lpdwRebootReasons);


    /// <summary>
    /// Returns an empty list when nothing holds the files. Throws FileUsageFinderException if
    /// starting the session, registering, or either list call returns nonzero.
    /// </summary>
    public static List<Process> FindProcesses(IEnumerable<FileInfo> files)
    {
        // Each call uses a new random session key, so separate calls never share a session.
        string key = Guid.NewGuid().ToString();
        var processes = new List<Process>();
        
        int res = RmStartSession(out uint handle, 0, key);
        if (res != 0)
            throw new FileUsageFinderException("Could not begin restart session");
        try
        {
            // Missing files are dropped before registration. If none exist, an empty array is
            // registered.
            string[] resources = files.Where(a => a.Exists).Select(a => a.FullName).ToArray();
            res = RmRegisterResources(handle, (uint)resources.Length, resources, 0, null, 0, null);
            if (res != 0)
                throw new FileUsageFinderException("Could not register resource.");

            uint pnProcInfo = 0;
            uint lpdwRebootReasons = RmRebootReasonNone;
            // The probe call uses a null buffer and zero capacity. It returns 0 when no process
            // holds the files; otherwise it returns ERROR_MORE_DATA with the required count in
            // pnProcInfoNeeded.
            res = RmGetList(handle, out var pnProcInfoNeeded, ref pnProcInfo, null, ref lpdwRebootReasons);
            if (res == 0)
                return processes;
            if (res != ERROR_MORE_DATA)
                throw new FileUsageFinderException("Could not get size of list processes locking resource.");

            pnProcInfo = pnProcInfoNeeded;
            var processInfo = new RM_PROCESS_INFO[pnProcInfo];
            // pnProcInfo is in/out: on return it holds the number of entries actually filled,
            // which bounds the loop below. Any nonzero result here, including another
            // ERROR_MORE_DATA, throws instead of retrying.
            if (RmGetList(handle, out _, ref pnProcInfo, processInfo, ref lpdwRebootReasons) != 0)
                throw new FileUsageFinderException("Could not get list processes locking resource.");

            processes.Capacity = (int)pnProcInfo;
            for (int i = 0; i < pnProcInfo; i++)
            {
                // A process that exited after the list was taken makes GetProcessById throw
                // ArgumentException. Such entries are skipped, so the result can be shorter than
                // pnProcInfo.
                try
                {
                    processes.Add(Process.GetProcessById(processInfo[i].Process.dwProcessId));
                }
                catch (ArgumentException)
                {
                    // ignored
                }
            }
        }
        finally
        {
            // Runs on every exit path, including the early empty return and thrown exceptions. The
            // result of RmEndSession is ignored.
            RmEndSession(handle);
        }

        return processes;
    }
}
