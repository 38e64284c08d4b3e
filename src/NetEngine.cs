/*
 * Diagnoses the machine's internet connection and returns a list of Threat findings, some carrying
 * a Fix delegate that changes a setting. Analyse runs the phases in order, reporting progress
 * before each one: it picks the active adapter with ActiveLink, reads TCP global settings from
 * netsh output, checks the user proxy value and any running adapters with VPN-like names, and
 * reads the certificate issuer of the speed-test host. It then hands off to AnalyseDns, which
 * times the current resolver against fixed public providers using raw UDP queries. Netsh output is
 * parsed by matching both French and English labels. Fixes that change system settings go through
 * netsh or PowerShell and need administrator rights.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Security;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace OptiCare
{
    // ════════════════ Moteur Internet ════════════════
    internal static class NetEngine
    {
        /// <summary>
        /// Matched case-insensitively against adapter description plus name; a match counts as
        /// virtual for link selection and flags the adapter as an active VPN.
        /// </summary>
        static readonly Regex VpnName = new Regex("vpn|tap-|wireguard|tun|cyberghost|kaspersky|nord|proton|openvpn|fortinet|cisco anyconnect|wintun|zerotier|tailscale|hamachi", RegexOptions.IgnoreCase);
        /// <summary>
        /// Formats a rate given in Mbit/s using the current culture's decimal separator, e.g. 54.3
        /// gives "54.3 Mbit/s", 250 gives "250 Mbit/s", 1500 gives "1.5 Gbit/s" and 12000 gives "12
        /// Gbit/s".
        /// </summary>
        public static string Rate(double mbps)
        {
            if (mbps >= 1000) return (mbps/1000).ToString(mbps >= 10000 ? "0" : "0.0#") + " Gbit/s";
            return mbps.ToString(mbps >= 100 ? "0" : "0.0") + " Mbit/s";
        }

        // ── Connexion active ──
        static string Netsh(string args)
        {
            // Any failure to start or read netsh yields an empty string, so callers see empty
            // fields rather than an exception.
            try {
                var psi = new ProcessStartInfo("netsh.exe", args) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true };
                // Reading all of stdout before WaitForExit keeps a full pipe from stalling the
                // child; the wait is capped at 15 s.
                byte[] raw; using (var p = Process.Start(psi)) { using (var ms = new MemoryStream()) { p.StandardOutput.BaseStream.CopyTo(ms); p.WaitForExit(15000); raw = ms.ToArray(); } }
                // Strict UTF-8 decoding without throwing turns invalid bytes into U+FFFD, which is
                // used below as the signal that the output was not UTF-8.
                string t = new UTF8Encoding(false, false).GetString(raw);
                // On any replacement character the same bytes are decoded again with the current
                // culture's OEM code page.
                if (t.Contains('\uFFFD')) t = Encoding.GetEncoding(CultureInfo.CurrentCulture.TextInfo.OEMCodePage).GetString(raw);
                // No-break and narrow no-break spaces become plain spaces, so the values returned
                // and later prefix checks such as the Band test see ordinary spaces.
                return t.Replace('\u00A0', ' ').Replace('\u202F', ' ');
            } catch { return ""; }
        }
        /// <summary>
        /// Returns the value after the colon on the first line whose label matches the pattern (an
        /// alternation of localized labels), or "" if none matches.
        /// </summary>
        static string Field(string text, string pattern)
        {
            foreach (string line in text.Split('\n'))
            {
                var m = Regex.Match(line, @"^\s*(" + pattern + @")\s*:\s*(.+?)\s*$", RegexOptions.IgnoreCase);
                // Lines containing BSSID are skipped, so a label match never takes its value from
                // the access point hardware address line.
                if (m.Success && !line.Contains("BSSID")) return m.Groups[2].Value;
            }
            return "";
        }
        public static LinkInfo ActiveLink()
        {
            var li = new LinkInfo();
            // Candidates are up, not loopback or tunnel, and have at least one gateway that is not
            // the unspecified address; virtual or VPN-like adapters sort after physical ones, and
            // otherwise enumeration order decides.
            var up = NetworkInterface.GetAllNetworkInterfaces().Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback && n.NetworkInterfaceType != NetworkInterfaceType.Tunnel)
                .Where(n => { try { return n.GetIPProperties().GatewayAddresses.Any(g => !g.Address.Equals(IPAddress.Any) && !g.Address.Equals(IPAddress.IPv6Any)); } catch { return false; } })
                .OrderBy(n => IsVirtual(n) ? 1 : 0).FirstOrDefault();
            // With no candidate the LinkInfo is returned as constructed; Analyse treats an empty
            // Name as no connection.
            if (up == null) return li;
            // Speed is in bit/s, so integer division gives whole Mbit/s, e.g. 1000000000 becomes
            // 1000.
            li.Name = up.Name; li.Description = up.Description; li.SpeedMbps = up.Speed / 1000000;
            li.Wifi = up.NetworkInterfaceType == NetworkInterfaceType.Wireless80211;
            li.Kind = li.Wifi ? "Wi-Fi" : up.NetworkInterfaceType == NetworkInterfaceType.Ethernet ? "Ethernet" : up.NetworkInterfaceType.ToString();
            // IfIndex is the IPv4 interface index, later passed to Set-DnsClientServerAddress; if
            // the adapter has no IPv4 properties it keeps its default.
            try { li.IfIndex = up.GetIPProperties().GetIPv4Properties().Index; } catch { }
            try { li.Dns = up.GetIPProperties().DnsAddresses.ToList(); } catch { }
            if (li.Wifi)
            {
                string w = Netsh("wlan show interfaces");
                li.Band = Field(w, "Bande|Band");
                // The raw 802.11 standard string is rewritten to include its Wi-Fi generation
                // label.
                li.Radio = Field(w, "Type de radio|Radio type").Replace("802.11be", "Wi-Fi 7 (802.11be)").Replace("802.11ax", "Wi-Fi 6 (802.11ax)").Replace("802.11ac", "Wi-Fi 5 (802.11ac)").Replace("802.11n", "Wi-Fi 4 (802.11n)");
                li.Ssid = Field(w, "SSID");
                // A value such as "87 %" is trimmed to 87; if parsing fails Signal keeps its
                // default.
                if (int.TryParse(Field(w, "Signal").TrimEnd('%', ' '), out int s)) li.Signal = s;
                double rx;
                // The receive rate replaces the adapter speed when positive; a comma decimal such
                // as "866,7" becomes 866.7 and is truncated to 866.
                if (double.TryParse(Field(w, @"Réception \(Mbits/s\)|Receive rate \(Mbps\)").Replace(",", "."), NumberStyles.Float, CultureInfo.InvariantCulture, out rx) && rx > 0)
                    li.SpeedMbps = (long)rx;
            }
            return li;
        }
        static bool IsVirtual(NetworkInterface n)
        {
            // Also counts adapters whose description mentions Virtual or Hyper-V, not only the VPN
            // name pattern.
            return VpnName.IsMatch(n.Description + " " + n.Name) || n.Description.IndexOf("Virtual", StringComparison.OrdinalIgnoreCase) >= 0 || n.Description.IndexOf("Hyper-V", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        // ── Comparaison des DNS (tests amont, 10 domaines, médiane) ──
        public class DnsProvider { public string Name; public string[] V4; public string[] V6; public double Ms = double.MaxValue; }
        /// <summary>
        /// Builds a fresh list on each call, so benchmark results stored in Ms never carry over
        /// between analyses.
        /// </summary>
        public static List<DnsProvider> Providers()
        {
            var l = new List<DnsProvider>
            {
                new DnsProvider{Name="Cloudflare",V4=new[]{"1.1.1.1","1.0.0.1"},V6=new[]{"2606:4700:4700::1111","2606:4700:4700::1001"}},
                new DnsProvider{Name="Google",    V4=new[]{"8.8.8.8","8.8.4.4"},  V6=new[]{"2001:4860:4860::8888","2001:4860:4860::8844"}},
                new DnsProvider{Name="Quad9",     V4=new[]{"9.9.9.9","149.112.112.112"},V6=new[]{"2620:fe::fe","2620:fe::9"}},
                new DnsProvider{Name="OpenDNS",   V4=new[]{"208.67.222.222","208.67.220.220"},V6=new[]{"2620:119:35::35","2620:119:53::53"}},
            };
            // OPTICARE_DNS replaces the IPv4 addresses, one ';'-separated group of ','-separated
            // addresses a provider, in this order.
            string v = Environment.GetEnvironmentVariable("OPTICARE_DNS");
            // Groups beyond the provider count are ignored and providers without a group keep
            // their defaults, e.g. "a,b;c" sets the first provider's V4 to [a,b] and the second's
            // to [c].
            if (v != null) { string[] g = v.Split(';'); for (int i = 0; i < l.Count && i < g.Length; i++) l[i].V4 = g[i].Split(','); }
            return l;
        }
        /// <summary>
        /// Each benchmark queries every one of these names twice.
        /// </summary>
        static readonly string[] Domains = { "google.fr", "youtube.com", "amazon.fr", "leboncoin.fr", "wikipedia.org", "facebook.com", "orange.fr", "netflix.com", "lemonde.fr", "microsoft.com" };
        /// <summary>
        /// Returns the round-trip time in ms of one query; a timeout or mismatched reply throws,
        /// and Bench counts that as a failure.
        /// </summary>
        static double Query(IPAddress server, string domain)
        {
            // paquet DNS minimal, requête UDP
            var q = new List<byte>();
            // Next has an exclusive upper bound, so the transaction ID is 1 to 65534; the reply is
            // matched on it below.
            int id = new Random().Next(1, 65535);
            // Header with the two-byte ID first, the recursion-desired flag and a question count
            // of one, all other counts zero.
            q.AddRange(new byte[] { (byte)(id >> 8), (byte)id, 0x01, 0x00, 0, 1, 0, 0, 0, 0, 0, 0 });
            // Each label is length-prefixed, e.g. "google.fr" becomes 6 "google" 2 "fr" followed
            // by the terminating zero below.
            foreach (string part in domain.Split('.'))
            {
                q.Add((byte)part.Length); q.AddRange(Encoding.ASCII.GetBytes(part));
            }
            // The zero ends the name, then query type 1 and class 1.
            q.AddRange(new byte[] { 0, 0, 1, 0, 1 });
            using (var udp = new UdpClient(server.AddressFamily))
            {
                // After 1.5 s without a reply, Receive throws a SocketException.
                udp.Client.ReceiveTimeout = 1500;
                var ep = new IPEndPoint(server, 53);
                // Timing covers only send through receive, not packet construction or socket
                // creation.
                var sw = Stopwatch.StartNew();
                udp.Send(q.ToArray(), q.Count, ep);
                IPEndPoint from = null; byte[] resp = udp.Receive(ref from);
                sw.Stop();
                // Only the ID bytes are checked; the answer section is not read.
                if (resp.Length < 4 || resp[0] != (byte)(id >> 8) || resp[1] != (byte)id) throw new Exception("réponse invalide");
                return sw.Elapsed.TotalMilliseconds;
            }
        }
        /// <summary>
        /// Runs 20 queries and returns the median time, or double.MaxValue when the server is
        /// unusable.
        /// </summary>
        public static double Bench(IPAddress server)
        {
            var times = new List<double>(); int fails = 0;
            for (int rep = 0; rep < 2; rep++)
                foreach (string d in Domains)
                    try { times.Add(Query(server, d)); } catch { if (++fails > 4) return double.MaxValue; }
            if (times.Count == 0) return double.MaxValue;
            times.Sort();
            // Index Count/2 takes the upper median: with 20 times it is the 11th smallest, with 17
            // the 9th.
            return times[times.Count / 2];
        }
        /// <summary>
        /// Reports true when the registry interface key matching the active adapter, under either
        /// IPv4 or IPv6 TCP/IP parameters, has a non-blank NameServer value.
        /// </summary>
        public static bool DnsIsStatic(LinkInfo li)
        {
            try {
                foreach (string fam in new[] { @"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters\Interfaces", @"SYSTEM\CurrentControlSet\Services\Tcpip6\Parameters\Interfaces" })
                using (var key = Registry.LocalMachine.OpenSubKey(fam))
                {
                    if (key == null) continue;
                    foreach (string guid in key.GetSubKeyNames())
                    using (var ifc = key.OpenSubKey(guid))
                        if (ifc != null && !string.IsNullOrWhiteSpace(ifc.GetValue("NameServer") as string) && NicGuidMatches(li, guid)) return true;
                }
            } catch { }
            return false;
        }
        static bool NicGuidMatches(LinkInfo li, string guid)
        {
            // Adapters are enumerated again for every subkey tested and matched by name against
            // the link.
            var nic = NetworkInterface.GetAllNetworkInterfaces().FirstOrDefault(n => n.Name == li.Name);
            return nic != null && string.Equals(nic.Id, guid, StringComparison.OrdinalIgnoreCase);
        }
        static void RunPs(string script)
        {
            // Refuses before launching anything, so a missing elevation surfaces as an exception
            // in the caller's Fix.
            if (!Sys.IsAdmin) throw new Exception("droits administrateur requis");
            // Double quotes in the script are backslash-escaped so it stays inside the single
            // quoted -Command argument.
            var psi = new ProcessStartInfo("powershell.exe", "-NoProfile -ExecutionPolicy Bypass -Command \"" + script.Replace("\"", "\\\"") + "\"") { UseShellExecute = false, CreateNoWindow = true, RedirectStandardError = true };
            using (var p = Process.Start(psi))
            {
                // Stderr is read to the end before waiting; a non-zero exit throws with the first
                // stderr line as the message.
                string err = p.StandardError.ReadToEnd(); p.WaitForExit(30000);
                if (p.ExitCode != 0) throw new Exception(err.Trim().Split('\n')[0]);
            }
        }
        public static void SetDns(LinkInfo li, DnsProvider d)
        {
            // Set-DnsClientServerAddress est la commande native Windows 8+ : fiable, sans netsh
            var all = d.V4.Concat(d.V6).Select(a => "'" + a + "'");
            // Addresses are single-quoted and comma-joined into one PowerShell array, IPv4 first
            // and then IPv6; the client cache is cleared so new lookups use the new servers.
            RunPs("Set-DnsClientServerAddress -InterfaceIndex " + li.IfIndex + " -ServerAddresses " + string.Join(",", all) + "; Clear-DnsClientCache");
        }
        public static void ResetDns(LinkInfo li)
        {
            // Returns the adapter to automatic DNS and clears the cache in the same PowerShell
            // call.
            RunPs("Set-DnsClientServerAddress -InterfaceIndex " + li.IfIndex + " -ResetServerAddresses; Clear-DnsClientCache");
        }

        // ── Réglages TCP Windows ──
        static string TcpAutotuning()
        {
            // Each of these two readers runs netsh on its own, so the global settings are queried
            // twice per analysis.
            string t = Netsh("int tcp show global");
            var m = Regex.Match(t, @"(Réglage auto fenêtre de réception|Receive Window Auto-Tuning Level)\s*:\s*(\S+)", RegexOptions.IgnoreCase);
            // Returns the lowercased first word of the value, or "" when the label is absent or
            // netsh failed.
            return m.Success ? m.Groups[2].Value.ToLowerInvariant() : "";
        }
        static string TcpRss()
        {
            string t = Netsh("int tcp show global");
            var m = Regex.Match(t, @"(mise à l.échelle côté réception|Receive-Side Scaling State)\s*:\s*(\S+)", RegexOptions.IgnoreCase);
            return m.Success ? m.Groups[2].Value.ToLowerInvariant() : "";
        }

        // ── Analyse ──
        public static List<Threat> Analyse(IProgress<string> prog)
        {
            var L = new List<Threat>();
            prog.Report("Connexion active…");
            LinkInfo li = ActiveLink();
            // With no connected adapter the list holds only this level 3 finding and the rest of
            // the analysis is skipped.
            if (li.Name.Length == 0) { L.Add(new Threat { Level = 3, Kind = "Connexion", Item = "Aucune", Detail = "Aucune carte réseau connectée à Internet n'a été trouvée.", ActionText = "Réparer la connexion", Fix = () => { Sys.RunHidden("ipconfig.exe", "/flushdns"); return "Cache DNS vidé — vérifiez le câble ou le Wi-Fi"; } }); return L; }
            L.Add(new Threat { Level = 0, Kind = "Connexion", Item = li.Kind, Detail = li.Description + " — " + li.Summary + (li.Ssid.Length > 0 ? " — réseau « " + li.Ssid + " »" : "") });

            // Wi-Fi : lien mesuré
            if (li.Wifi)
            {
                // Both comma and dot decimal forms are accepted because the band text comes
                // straight from localized netsh output.
                bool on24 = li.Band.StartsWith("2,4") || li.Band.StartsWith("2.4");
                if (on24) L.Add(new Threat { Level = 1, Kind = "Wi-Fi", Item = "Bande 2,4 GHz", Detail = "La bande 2,4 GHz est lente et encombrée. Connectez-vous au réseau 5 GHz ou 6 GHz de votre box (souvent le même nom suivi de « _5G »)." });
                // Signal under 30 is level 2, 30 to 49 is level 1, 50 and up is informational;
                // values below zero skip all three.
                if (li.Signal >= 0 && li.Signal < 50)
                    L.Add(new Threat { Level = li.Signal < 30 ? 2 : 1, Kind = "Wi-Fi", Item = "Signal faible (" + li.Signal + " %)", Detail = "Rapprochez-vous de la box, évitez murs et meubles métalliques, ou utilisez un répéteur / câble Ethernet." });
                else if (li.Signal >= 50)
                    L.Add(new Threat { Level = 0, Kind = "Wi-Fi", Item = "Signal " + li.Signal + " %", Detail = "Bonne réception" + (li.Band.Length > 0 ? " en " + li.Band : "") + "." });
            }
            else if (li.SpeedMbps > 0 && li.SpeedMbps <= 100)
                L.Add(new Threat { Level = 2, Kind = "Câble Ethernet", Item = "Limité à " + Rate(li.SpeedMbps), Detail = "La carte est connectée en 100 Mbit/s : câble abîmé ou de mauvaise catégorie (prendre du Cat 6), ou port de box/switch lent." });

            // TCP
            prog.Report("Réglages TCP de Windows…");
            string at = TcpAutotuning();
            // An empty reading produces neither this warning nor the Optimal entry below.
            if (at.Length > 0 && at != "normal")
                L.Add(new Threat { Level = 2, Kind = "Réglage TCP", Item = "Ajustement auto : " + at, Detail = "Le réglage automatique de la fenêtre de réception limite le débit des connexions rapides. Valeur recommandée par Microsoft : normal.",
                    ActionText = "Remettre sur « normal » (admin)", Fix = () => { if (!Sys.IsAdmin || Sys.RunHidden("netsh.exe", "int tcp set global autotuninglevel=normal") != 0) throw new Exception("droits administrateur requis"); return "Réglé sur normal"; } });
            string rss = TcpRss();
            if (rss == "disabled")
                L.Add(new Threat { Level = 1, Kind = "Réglage TCP", Item = "Receive-Side Scaling désactivé", Detail = "Répartit la réception réseau sur plusieurs cœurs du processeur.",
                    ActionText = "Réactiver (admin)", Fix = () => { if (!Sys.IsAdmin || Sys.RunHidden("netsh.exe", "int tcp set global rss=enabled") != 0) throw new Exception("droits administrateur requis"); return "Réactivé"; } });
            // Optimal needs autotuning read as normal; an unreadable RSS state still counts as not
            // disabled.
            if (at == "normal" && rss != "disabled")
                L.Add(new Threat { Level = 0, Kind = "Réglage TCP", Item = "Optimal", Detail = "Ajustement automatique de la fenêtre de réception : normal · Receive-Side Scaling : actif. Rien à changer." });

            // Proxy et VPN actifs
            prog.Report("Proxy et VPN…");
            // The key is opened for writing, and the Fix reopens it itself, so nothing depends on
            // this handle after disposal.
            using (var pk = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Internet Settings", true))
            {
                // ProxyEnable defaults to 0 when missing.
                if (pk != null && Convert.ToInt32(pk.GetValue("ProxyEnable", 0)) == 1)
                    L.Add(new Threat { Level = 2, Kind = "Proxy", Item = Convert.ToString(pk.GetValue("ProxyServer")), Detail = "Tout le trafic web passe par un proxy : souvent plus lent. Normal seulement en entreprise.",
                        ActionText = "Désactiver le proxy", Fix = () => { using (var k = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Internet Settings", true)) k.SetValue("ProxyEnable", 0, RegistryValueKind.DWord); return "Proxy désactivé"; } });
            }
            // Unlike link selection, this checks every running adapter against the name pattern
            // only, so one VPN can add several entries.
            foreach (var n in NetworkInterface.GetAllNetworkInterfaces().Where(n => n.OperationalStatus == OperationalStatus.Up && VpnName.IsMatch(n.Description + " " + n.Name)))
                L.Add(new Threat { Level = 1, Kind = "VPN actif", Item = n.Name, Detail = n.Description + " : un VPN ajoute de la latence et limite souvent le débit. Coupez-le pour un test de débit ou un jeu en ligne." });

            // Antivirus qui déchiffre le trafic
            prog.Report("Analyse des connexions chiffrées…");
            // An empty issuer, from a failed connection or handshake, matches none of the names
            // and adds nothing.
            string issuer = CertIssuer(new Uri(SpeedTest.Base).Host);
            // The issuer of the certificate for the speed-test host is compared with the names of
            // antivirus products that re-sign HTTPS traffic.
            if (issuer.IndexOf("Kaspersky", StringComparison.OrdinalIgnoreCase) >= 0 || issuer.IndexOf("Avast", StringComparison.OrdinalIgnoreCase) >= 0 || issuer.IndexOf("ESET", StringComparison.OrdinalIgnoreCase) >= 0 || issuer.IndexOf("Bitdefender", StringComparison.OrdinalIgnoreCase) >= 0)
                L.Add(new Threat { Level = 1, Kind = "Antivirus", Item = "Analyse du trafic HTTPS", Detail = "Votre antivirus déchiffre les connexions sécurisées (" + issuer + ") : cela peut plafonner les débits au-delà de 1 Gbit/s et ralentir l'affichage des pages. Réglage dans l'antivirus : « Analyse des connexions sécurisées »." });

            // DNS : mesure et comparaison
            prog.Report("Comparaison des serveurs DNS…");
            // AnalyseDns appends its own findings to L, so it must run after the connection and
            // link data are filled in.
            AnalyseDns(L, li, prog);

            // Actions toujours proposées
            L.Add(new Threat { Level = 0, Kind = "Cache DNS", Item = "Vider le cache", Detail = "Utile si un site ne s'affiche plus ou pointe vers une ancienne adresse.", ActionText = "Vider le cache DNS", Fix = () => { Sys.RunHidden("ipconfig.exe", "/flushdns"); return "Cache DNS vidé"; } });
            // OrderByDescending is stable, so findings of equal level keep the order in which they
            // were added.
            return L.OrderByDescending(t => t.Level).ToList();
        }

        /// <summary>
        /// Adds one DNS comparison finding, plus a reset offer when the adapter's DNS was set by
        /// hand.
        /// </summary>
        static void AnalyseDns(List<Threat> L, LinkInfo li, IProgress<string> prog)
        {
            // Prefers the first IPv4 resolver, then any non-link-local one; with none, cur stays
            // at double.MaxValue.
            IPAddress current = li.Dns.FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork)
                             ?? li.Dns.FirstOrDefault(a => !a.IsIPv6LinkLocal);
            double cur = double.MaxValue;
            if (current != null) { prog.Report("DNS actuel (" + current + ")…"); cur = Bench(current); }
            var providers = Providers();
            // Each provider is timed on its first IPv4 address only.
            foreach (var p in providers) { prog.Report("DNS " + p.Name + "…"); p.Ms = Bench(IPAddress.Parse(p.V4[0])); }
            var best = providers.Where(p => p.Ms < double.MaxValue).OrderBy(p => p.Ms).FirstOrDefault();
            // The current resolver is recognised as a provider if its text form appears in either
            // address list.
            var curP = current == null ? null : providers.FirstOrDefault(p => p.V4.Contains(current.ToString()) || p.V6.Contains(current.ToString()));
            string curName = current == null ? "inconnu" : curP != null ? curP.Name + " (" + current + ")" : "votre box / opérateur (" + current + ")";
            string curTxt = cur < double.MaxValue ? "Actuel : " + cur.ToString("0") + " ms" : "Actuel : ne répond pas";
            // Non-responding providers sort last and show a dash instead of a time.
            string compare = curTxt + " · " + string.Join(" · ", providers.OrderBy(p => p.Ms).Select(p => p.Name + " " + (p.Ms < double.MaxValue ? p.Ms.ToString("0") + " ms" : "—")));
            bool isStatic = DnsIsStatic(li);
            // A switch is suggested when the current server does not answer, or when the best is
            // both under 80% of it and at least 5 ms faster, e.g. 30 vs 20 ms qualifies, 10 vs 7
            // ms does not since the gap is 3, and never when the best is already in use.
            if (best != null && (cur == double.MaxValue || (best.Ms < cur * 0.8 && cur - best.Ms >= 5)) && (curP == null || curP != best))
                L.Add(new Threat
                {
                    Level = cur == double.MaxValue ? 2 : 1, Kind = "Serveurs DNS", Item = curName,
                    Detail = best.Name + " répond plus vite (" + best.Ms.ToString("0") + " ms contre " + (cur < double.MaxValue ? cur.ToString("0") + " ms" : "aucune réponse") + ") : les sites commencent à charger plus tôt. " + compare,
                    ActionText = "Utiliser " + best.Name + " (admin, réversible)", Fix = () => { SetDns(li, best); return "DNS " + best.Name + " appliqué (IPv4 + IPv6)"; }
                });
            else
                L.Add(new Threat { Level = 0, Kind = "Serveurs DNS", Item = curName, Detail = "Déjà parmi les plus rapides. " + compare });
            // Offered independently of the speed comparison whenever NameServer is set for this
            // adapter.
            if (isStatic) L.Add(new Threat { Level = 0, Kind = "Serveurs DNS", Item = "Fixés manuellement", Detail = "Les DNS de cette carte ont été choisis à la main. Vous pouvez revenir aux DNS automatiques de la box.", ActionText = "Revenir aux DNS automatiques (admin)", Fix = () => { ResetDns(li); return "DNS automatiques rétablis"; } });
        }

        /// <summary>
        /// Returns the CN of the issuer of the certificate presented on port 443, or "" on timeout,
        /// error or no CN.
        /// </summary>
        static string CertIssuer(string host)
        {
            try {
                using (var c = new TcpClient()) {
                    var ar = c.BeginConnect(host, 443, null, null);
                    // Connecting is capped at 4 s; a slow host yields "" and the issuer check adds
                    // nothing.
                    if (!ar.AsyncWaitHandle.WaitOne(4000)) return "";
                    c.EndConnect(ar);
                    // The validation callback accepts every certificate, so the handshake
                    // completes even for re-signed chains and their issuer can be read.
                    using (var ssl = new SslStream(c.GetStream(), false, (s, cert, ch, e) => true)) {
                        ssl.AuthenticateAsClient(host);
                        // Only the first CN value of the issuer is returned, e.g. the part after
                        // "CN=" up to the next comma.
                        return ssl.RemoteCertificate == null ? "" : Regex.Match(ssl.RemoteCertificate.Issuer, @"CN=([^,]+)").Groups[1].Value;
                    }
                }
            } catch { return ""; }
        }
    }
}
