/*
 * Gathers the PC's driver state through WMI, and searches for and installs driver updates through
 * the Windows Update Agent COM API. Installed merges two WMI queries into DriverInfo rows. Search
 * and Install work on DriverUpdate objects that keep the live COM update. The static session is
 * created by Search and reused by Install, so Search must run before Install, and the updates
 * passed to Install should come from that search. CreateRestorePoint stands apart and runs
 * PowerShell.
 */
using System;
using System.Collections.Generic;
using System.Management;

namespace OptiCare
{
    // Pilotes : matériel déjà installé ET mises à jour officielles Windows Update.
    static class DriverEngine
    {
        /// <summary>
        /// Shared by Search and Install. It stays null until Search runs and is replaced on every
        /// Search call.
        /// </summary>
        static dynamic session;

        // Pilotes actuellement installés (+ erreurs signalées par Windows).
        public static List<DriverInfo> Installed()
        {
            var list = new List<DriverInfo>();
            // Holds devices that Windows reports with a nonzero error code, keyed by DeviceID
            // without regard to case. A missing ID becomes the empty string, and a later device
            // with the same key overwrites an earlier one.
            var problems = new Dictionary<string, KeyValuePair<string, int>>(StringComparer.OrdinalIgnoreCase);
            using (var pr = new ManagementObjectSearcher("SELECT DeviceID, Name, ConfigManagerErrorCode FROM Win32_PnPEntity WHERE ConfigManagerErrorCode <> 0"))
                foreach (ManagementObject o in pr.Get())
                    problems[o["DeviceID"] as string ?? ""] = new KeyValuePair<string, int>(
                        o["Name"] as string ?? "Périphérique inconnu", Convert.ToInt32(o["ConfigManagerErrorCode"]));

            // Remembers "name|version" pairs so that repeated driver rows without a problem are
            // listed once.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            using (var e = new ManagementObjectSearcher("SELECT DeviceID, DeviceName, Manufacturer, DriverVersion, DriverDate, DeviceClass, InfName FROM Win32_PnPSignedDriver"))
                foreach (ManagementObject o in e.Get())
                {
                    string name = o["DeviceName"] as string;
                    if (string.IsNullOrEmpty(name)) continue;
                    string id = o["DeviceID"] as string ?? "";
                    var d = new DriverInfo {
                        Device = name, Maker = o["Manufacturer"] as string ?? "",
                        Version = o["DriverVersion"] as string ?? "", Class = o["DeviceClass"] as string ?? "",
                        Inf = o["InfName"] as string ?? "" };
                    // A DriverDate that fails to convert leaves Date at its default value.
                    try { d.Date = ManagementDateTimeConverter.ToDateTime((string)o["DriverDate"]); } catch {}
                    KeyValuePair<string, int> prob;
                    // A matched problem is removed, so only devices with no signed-driver row
                    // remain for the loop after this one.
                    if (problems.TryGetValue(id, out prob)) { d.Problem = prob.Value; problems.Remove(id); }
                    // Rows with a problem are always kept. Others are kept once per device name
                    // and version: two "USB Hub" rows at version 10.0 give one entry.
                    if (d.Problem != 0 || seen.Add(d.Device + "|" + d.Version)) list.Add(d);
                }
            // périphériques sans aucun pilote installé
            foreach (var pr in problems.Values)
                list.Add(new DriverInfo { Device = pr.Key, Maker = "", Version = "(aucun pilote)", Class = "", Inf = "", Problem = pr.Value });
            return list;
        }

        /// <summary>
        /// Turns a ConfigManagerErrorCode into a French label. 0 gives an empty string, and an
        /// unlisted code such as 19 gives "Erreur (code 19)".
        /// </summary>
        public static string ProblemText(int code)
        {
            switch (code)
            {
                case 0: return "";
                case 28: return "Pilote non installé";
                case 31: return "Ne fonctionne pas correctement";
                case 43: return "Arrêté (erreur signalée)";
                case 45: return "Non connecté";
                case 10: return "Ne peut pas démarrer";
                case 22: return "Désactivé";
                case 1: return "Mal configuré";
                default: return "Erreur (code " + code + ")";
            }
        }

        // Windows Update : uniquement les mises à jour de pilote officielles, non installées.
        public static List<DriverUpdate> Search()
        {
            session = Activator.CreateInstance(Type.GetTypeFromProgID("Microsoft.Update.Session"));
            session.ClientApplicationID = "OptiCare PC";
            dynamic searcher = session.CreateUpdateSearcher();
            searcher.ServerSelection = 2;                       // ssWindowsUpdate : pas uniquement WSUS => drivers Microsoft
            dynamic result = searcher.Search("IsInstalled=0 and Type='Driver' and IsHidden=0");

            var list = new List<DriverUpdate>();
            int count = (int)result.Updates.Count;
            for (int i = 0; i < count; i++)
            {
                // The COM update object is kept in Com so Install can pass it back to the same
                // API.
                dynamic u = result.Updates.Item(i);
                var d = new DriverUpdate { Com = u, Title = (string)u.Title };
                // Each driver property is read in its own try, so one failing read leaves only
                // that field at its default.
                try { d.Model = (string)u.DriverModel; } catch {} // fabricant / catégorie / date / taille :
                try { d.Maker = (string)u.DriverManufacturer; } catch {} // propriétés du pilote, pas du wrapper
                try { d.Class = (string)u.DriverClass; } catch {}
                try { d.Date = (DateTime)u.DriverVerDate; } catch {}
                try { d.Size = Convert.ToInt64(u.MaxDownloadSize); } catch {}
                list.Add(d);
            }
            return list;
        }

        public static int Install(List<DriverUpdate> ups, IProgress<string> prog, out bool reboot)
        {
            // Updates are added in the order of ups, so result index i below refers to ups[i].
            dynamic coll = Activator.CreateInstance(Type.GetTypeFromProgID("Microsoft.Update.UpdateColl"));
            foreach (var u in ups)
            {
                dynamic c = u.Com;
                // Updates whose licence terms are not yet accepted get them accepted before they
                // join the collection.
                if (!(bool)c.EulaAccepted) c.AcceptEula();
                coll.Add(c);
            }
            prog.Report("Pilotes : téléchargement de " + ups.Count + " mise(s) à jour…");
            // Uses the session from the last Search. The download completes before the installer
            // is given the same collection.
            dynamic dl = session.CreateUpdateDownloader();
            dl.Updates = coll;
            dl.Download();
            prog.Report("Pilotes : installation…");
            dynamic inst = session.CreateUpdateInstaller();
            inst.Updates = coll;
            dynamic res = inst.Install();
            reboot = (bool)res.RebootRequired;
            // Counts only successful results. With three updates returning 2, 4 and 3, the method
            // returns 2.
            int ok = 0;
            for (int i = 0; i < ups.Count; i++)
            {
                int code = Convert.ToInt32(res.GetUpdateResult(i).ResultCode);
                if (code == 2 || code == 3) ok++;   // orcSucceeded / orcSucceededWithErrors
            }
            return ok;
        }

        // Point de restauration avant toute installation de pilotes.
        public static bool CreateRestorePoint()
        {
            // Returns true only when PowerShell exits with 0. An exception while launching it also
            // gives false.
            try { return Sys.RunHidden("powershell.exe",
                "-NoProfile -Command \"Checkpoint-Computer -Description 'OptiCare - avant pilotes' -RestorePointType DEVICE_DRIVER_INSTALL\"") == 0; }
            catch { return false; }
        }
    }

    internal class DriverInfo
    {
        public string Device, Maker, Version, Class, Inf;
        public DateTime Date;
        public int Problem;
    }

    /// <summary>
    /// Com holds the Windows Update object that Install reads back as dynamic. The other fields
    /// copy its driver properties.
    /// </summary>
    internal class DriverUpdate
    {
        public string Title, Model, Maker, Class;
        public DateTime Date;
        public long Size;
        public object Com;
    }
}
