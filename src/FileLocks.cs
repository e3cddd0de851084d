using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace Reprise.Launcher
{
    // Finds out which running programs hold a file open, through the Windows Restart Manager.
    // The same mechanism the Windows installer uses when it asks to close a program whose files
    // it needs to replace. Uses the two-step query: first ask how many entries there are, then
    // fetch them.
    internal static class FileLocks
    {
        private const int CchRmMaxAppName = 255;
        private const int CchRmMaxSvcName = 63;
        private const int ErrorMoreData = 234;

        [DllImport("rstrtmgr.dll", CharSet = CharSet.Unicode)]
        private static extern int RmStartSession(out uint pSessionHandle, int dwSessionFlags, string strSessionKey);

        [DllImport("rstrtmgr.dll")]
        private static extern int RmEndSession(uint pSessionHandle);

        [DllImport("rstrtmgr.dll", CharSet = CharSet.Unicode)]
        private static extern int RmRegisterResources(uint pSessionHandle, uint nFiles, string[] rgsFilenames,
            uint nApplications, RmUniqueProcess[] rgApplications, uint nServices, string[] rgsServiceNames);

        [DllImport("rstrtmgr.dll")]
        private static extern int RmGetList(uint dwSessionHandle, out uint pnProcInfoNeeded, ref uint pnProcInfo,
            [In, Out] RmProcessInfo[] rgAffectedApps, ref uint lpdwRebootReasons);

        // The names of the running programs holding this file open, or an empty string if
        // nothing holds it or the Restart Manager is unavailable.
        public static string Holders(string path)
        {
            uint session;
            // A fresh random key makes each call a separate session. Any failure is reported as
            // "no holders".
            if (RmStartSession(out session, 0, Guid.NewGuid().ToString()) != 0)
                return "";

            try
            {
                if (RmRegisterResources(session, 1, new[] { path }, 0, null, 0, null) != 0)
                    return "";

                uint needed = 0, count = 0, reasons = 0;
                // The first call passes no buffer and only learns the count. Any result other than
                // more-data means nothing holds the file, or the query failed.
                int result = RmGetList(session, out needed, ref count, null, ref reasons);
                if (result != ErrorMoreData || needed == 0)
                    return "";

                RmProcessInfo[] apps = new RmProcessInfo[needed];
                // Between the two calls the count can change. The second call then fails, and the
                // result is an empty string.
                count = needed;
                if (RmGetList(session, out needed, ref count, apps, ref reasons) != 0)
                    return "";

                List<string> names = new List<string>();
                for (int i = 0; i < (int)count; i++)
                {
                    string name = apps[i].strAppName;

                    // Prefer the process's own name, which drops the file description in favor
                    // of what taskkill and a process list actually call it.
                    try
                    {
                        // The process may have exited or be off limits. In that case the Restart
                        // Manager's own name is kept.
                        using (Process process = Process.GetProcessById(apps[i].Process.dwProcessId))
                            name = process.ProcessName + ".exe";
                    }
                    catch (Exception) { }

                    // The names are deduplicated, so several windows of one program are listed
                    // once.
                    if (!names.Contains(name)) names.Add(name);
                }

                return string.Join(", ", names.ToArray());
            }
            finally
            {
                // This always runs, so the session is ended on every return after it was started.
                RmEndSession(session);
            }
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct RmUniqueProcess
        {
            public int dwProcessId;
            public System.Runtime.InteropServices.ComTypes.FILETIME ProcessStartTime;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct RmProcessInfo
        {
            public RmUniqueProcess Process;
            /// <summary>
            /// The buffer is one wider than the longest name, leaving room for the terminating null
            /// of the fixed native string.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = CchRmMaxAppName + 1)]
            public string strAppName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = CchRmMaxSvcName + 1)]
            public string strServiceShortName;
            public int ApplicationType;
            public uint AppStatus;
            public uint TSSessionId;
            [MarshalAs(UnmanagedType.Bool)]
            public bool bRestartable;
        }
    }
}
