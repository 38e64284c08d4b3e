/*
 * Wraps Windows system queries and process launching: memory and CPU readings, uptime, an
 * elevation check, OS and CPU names from the registry, working-set trimming, and helpers that run
 * child programs hidden or through the shell. CPU usage is stateful: Cpu keeps the previous
 * counters in static fields, so each reading covers the interval since the last call. DataDir
 * picks where app data lives. It prefers a writable folder beside the executable when the
 * executable name contains "portable".
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Windows.Forms;
using Microsoft.Win32;

namespace OptiCare
{
    static class Sys
    {
        /// <summary>
        /// Previous GetSystemTimes totals in 100-ns units, shared by successive Cpu calls. They are
        /// zero before the first call, so the first reading averages over the time since boot.
        /// </summary>
        static long pIdle, pKernel, pUser;

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct MEMORYSTATUSEX
        {
            public uint dwLength;
            public uint dwMemoryLoad;
            public ulong ullTotalPhys, ullAvailPhys, ullTotalPageFile, ullAvailPageFile;
            public ulong ullTotalVirtual, ullAvailVirtual, ullAvailExtendedVirtual;
        }

        [DllImport("kernel32.dll")] static extern bool GlobalMemoryStatusEx(ref MEMORYSTATUSEX m);
        [DllImport("kernel32.dll")] static extern bool GetSystemTimes(out long idle, out long kernel, out long user);
        [DllImport("kernel32.dll")] static extern ulong GetTickCount64();
        [DllImport("kernel32.dll")] static extern IntPtr OpenProcess(int access, bool inherit, int pid);
        [DllImport("kernel32.dll")] static extern bool CloseHandle(IntPtr h);
        [DllImport("psapi.dll")]    static extern bool EmptyWorkingSet(IntPtr h);

        public static bool IsAdmin
        {
            get
            {
                using (WindowsIdentity id = WindowsIdentity.GetCurrent())
                    return new WindowsPrincipal(id).IsInRole(WindowsBuiltInRole.Administrator);
            }
        }

        public static void Memory(out ulong total, out ulong avail, out int load)
        {
            MEMORYSTATUSEX m = new MEMORYSTATUSEX();
            // dwLength must hold the struct size before the call.
            m.dwLength = (uint)Marshal.SizeOf(typeof(MEMORYSTATUSEX));
            GlobalMemoryStatusEx(ref m);
            total = m.ullTotalPhys; avail = m.ullAvailPhys; load = (int)m.dwMemoryLoad;
        }

        public static float Cpu()
        {
            long i, k, u;
            if (!GetSystemTimes(out i, out k, out u)) return 0;
            // Kernel time from GetSystemTimes includes idle time, so busy time is total minus
            // idle. Example: idle delta 600, kernel 800 and user 200 give a total of 1000 and 40
            // percent. Results are clamped to 0–100, and a zero interval returns 0.
            long idle = i - pIdle, total = k - pKernel + (u - pUser);
            pIdle = i; pKernel = k; pUser = u;
            return total <= 0 ? 0 : Math.Max(0f, Math.Min(100f, 100f * (total - idle) / total));
        }

        /// <summary>
        /// GetTickCount64 counts milliseconds since boot.
        /// </summary>
        public static TimeSpan Uptime { get { return TimeSpan.FromMilliseconds(GetTickCount64()); } }

        /// <summary>Trims the working set of every process we own rights over and returns the RAM freed.</summary>
        public static long FreeRam()
        {
            ulong total, avail0, avail1;
            int load;
            Memory(out total, out avail0, out load);
            foreach (Process p in Process.GetProcesses())
            {
                try
                {
                    // Processes that can't be opened with these rights yield a zero handle and are
                    // skipped. Any handle opened is closed straight after trimming.
                    IntPtr h = OpenProcess(0x0400 | 0x0100, false, p.Id);   // QUERY_INFORMATION | SET_QUOTA
                    if (h != IntPtr.Zero) { EmptyWorkingSet(h); CloseHandle(h); }
                }
                catch { }
                finally { p.Dispose(); }
            }
            // The pause lets available memory update before the second reading. The result is the
            // growth in available physical memory across the whole system, clamped to zero if
            // other activity used memory meanwhile.
            System.Threading.Thread.Sleep(400);
            Memory(out total, out avail1, out load);
            return Math.Max(0L, (long)avail1 - (long)avail0);
        }

        public static string OsName()
        {
            try
            {
                using (RegistryKey k = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
                {
                    string name = k.GetValue("ProductName", "Windows") as string;
                    string disp = k.GetValue("DisplayVersion", "") as string;
                    string build = k.GetValue("CurrentBuild", "0") as string;
                    int b; int.TryParse(build, out b);
                    // Example: CurrentBuild "22631" parses as at least 22000, so "Windows 10 Pro"
                    // becomes "Windows 11 Pro". An unparsable build leaves b at 0 and the name
                    // unchanged. Any exception, including a missing key, falls back to
                    // Environment.OSVersion.
                    if (b >= 22000) name = name.Replace("Windows 10", "Windows 11");   // Win 11 reports as 10.0
                    return name + " " + disp + " (build " + build + ")";
                }
            }
            catch { return Environment.OSVersion.ToString(); }
        }

        public static string CpuName()
        {
            try
            {
                // Processor 0's name stands for the whole CPU. The thread count is the logical
                // processor count.
                using (RegistryKey k = Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\CentralProcessor\0"))
                    return ((string)k.GetValue("ProcessorNameString", "?")).Trim() + " — " + Environment.ProcessorCount + " threads";
            }
            catch { return "?"; }
        }

        /// <summary>Runs a program and returns its stdout followed by its stderr. No window is shown.</summary>
        public static string RunCapture(string file, string args)
        {
            ProcessStartInfo psi = new ProcessStartInfo(file, args);
            psi.UseShellExecute = false; psi.CreateNoWindow = true;
            psi.RedirectStandardOutput = true; psi.RedirectStandardError = true;
            using (Process p = Process.Start(psi))
            {
                // Stderr is read in the background while stdout is read here, so a child that
                // fills its stderr buffer before closing stdout does not block.
                var err = p.StandardError.ReadToEndAsync();
                string outp = p.StandardOutput.ReadToEnd();
                outp += err.Result;
                // ReadToEnd already blocks until the child closes stdout, so the 60-second limit
                // only covers the time after that. The captured text is returned even if the child
                // hasn't exited.
                p.WaitForExit(60000);
                return outp;
            }
        }

        public static int RunHidden(string file, string args)
        {
            ProcessStartInfo psi = new ProcessStartInfo(file, args);
            psi.UseShellExecute = false; psi.CreateNoWindow = true;
            using (Process p = Process.Start(psi))
            // A program still running after 60 s has no exit code yet: -1 reports it as failed.
            { return p.WaitForExit(60000) ? p.ExitCode : -1; }
        }

        /// <summary>Launches a program or opens a document with its associated app.</summary>
        public static bool Launch(string file, string args = null, bool admin = false)
        {
            try
            {
                ProcessStartInfo psi = new ProcessStartInfo(file, args ?? "");
                psi.UseShellExecute = true;
                // The "runas" verb requests elevation through UAC only when not already admin.
                // Verbs and opening documents by association both need UseShellExecute.
                if (admin && !IsAdmin) psi.Verb = "runas";
                // Only Win32Exception turns into false; other exceptions reach the caller.
                Process.Start(psi);
                return true;
            }
            catch (System.ComponentModel.Win32Exception) { return false; }   // UAC cancelled
        }

        public static string DataDir
        {
            get
            {
                if (IsPortable)
                {
                    try
                    {
                        // The probe file is written and deleted to confirm the folder is writable.
                        // Any failure falls through to the per-user LocalApplicationData folder.
                        string d = Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), "OptiCare-donnees");
                        Directory.CreateDirectory(d);
                        string probe = Path.Combine(d, ".ecriture"); File.WriteAllText(probe, ""); File.Delete(probe);
                        return d;
                    }
                    catch { }
                }
                // CreateDirectory does nothing if the folder exists, so this can run on every
                // access.
                string ad = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "OptiCare");
                Directory.CreateDirectory(ad);
                return ad;
            }
        }

        public static bool IsPortable
        {
            // Any executable name containing "portable", in any case (for example
            // "OptiCare-Portable.exe"), selects portable mode.
            get { return Path.GetFileNameWithoutExtension(Application.ExecutablePath).IndexOf("portable", StringComparison.OrdinalIgnoreCase) >= 0; }
        }
    }
}
