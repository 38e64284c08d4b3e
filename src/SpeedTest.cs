/*
 * Measures connection quality against a speed-test server and keeps a CSV history of the results.
 * Meta reads the ISP and location fields from the server's JSON, and Latency times ICMP pings,
 * falling back to empty HTTP requests. Download and Upload each hand a per-stream worker to
 * Measure, which runs the streams in parallel, sums their bytes in one shared counter and reports
 * a rolling rate. All HTTP traffic goes through one lazily built HttpClient, and the first access
 * to it also changes process-wide ServicePointManager settings.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace OptiCare
{
    // Test réseau intégré (style speed.cloudflare.com) : latence, gigue,
    // téléchargement/envoi multi-flux. Aucune dépendance
    // externe : HttpClient + contenu qui compte les octets envoyés.
    internal static class SpeedTest
    {
        /// <summary>
        /// The speed-test server; the environment variable OPTICARE_SPEED_URL points it, with the
        /// latency ping and the certificate check, at another base address.
        /// </summary>
        internal static string Base { get { return Environment.GetEnvironmentVariable("OPTICARE_SPEED_URL") ?? "https://speed.cloudflare.com"; } }
        private static HttpClient client;

        private static HttpClient Client
        {
            get
            {
                // The client is built on first use and cached, so the protocol, connection-limit
                // and header settings below take effect only once.
                if (client != null) return client;
                // If the runtime rejects the combined protocol value, TLS 1.2 alone is used.
                try { ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12 | (SecurityProtocolType)12288; }
                catch { ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12; }
                // A higher per-host connection limit lets the 8 download and 6 upload streams run
                // at the same time instead of queueing on a few connections.
                ServicePointManager.DefaultConnectionLimit = 64;
                // Upload POST bodies are sent at once rather than after a 100-continue reply.
                ServicePointManager.Expect100Continue = false;
                // With decompression off, the bytes read from response streams are the body bytes
                // as transferred.
                var h = new HttpClientHandler { AutomaticDecompression = DecompressionMethods.None, UseCookies = false };
                client = new HttpClient(h);
                // Streams are ended by Measure's deadline and the cancellation token, so the
                // client itself never times out.
                client.Timeout = Timeout.InfiniteTimeSpan;
                // Base is read only here at creation, so a later change to the environment
                // variable does not update the Referer.
                client.DefaultRequestHeaders.Add("Referer", Base + "/");
                client.DefaultRequestHeaders.UserAgent.ParseAdd("OptiCarePC/1.2");
                return client;
            }
        }

        // FAI / ville / serveur via /meta (renvoie FAI, ville, aéroport)
        public static async Task<string[]> Meta()
        {
            try
            {
                var j = await Client.GetStringAsync(Base + "/meta");
                // The helper returns the first "key":"value" string match anywhere in the JSON, or
                // "" when the key is missing or its value is not a quoted string.
                Func<string, string> f = k => { var m = Regex.Match(j, "\"" + k + "\":\"([^\"]*)\""); return m.Success ? m.Groups[1].Value : ""; };
                var isp = f("asOrganization");
                var city = f("city");
                var cm = Regex.Match(j, "\"colo\":\\{[^}]*\"city\":\"([^\"]*)\"");
                // For example, colo city Paris and iata CDG give "Paris (CDG)"; with no colo city
                // the result trims to "(CDG)".
                var iata = Regex.Match(j, "\"iata\":\"([^\"]*)\""); var iataTxt = iata.Groups[1].Value; var coloc = cm.Success ? cm.Groups[1].Value : ""; var srvLoc = coloc + (iataTxt.Length > 0 ? " (" + iataTxt + ")" : "");
                // The order is ISP, client city, server location; any failure returns three empty
                // strings.
                return new[] { isp, city, srvLoc.Trim() };
            }
            catch { return new[] { "", "", "" }; }
        }

        // latence via ping ICMP vers 1.1.1.1 (ou l'hôte de OPTICARE_SPEED_URL) ;
        // 12 tentatives → latence médiane + gigue + suivi live
        public static async Task<double[]> Latency(IProgress<SpeedProgress> prog, CancellationToken ct)
        {
            var vals = new List<double>();
            // The configured host is pinged only when the environment variable is set.
            string host = Environment.GetEnvironmentVariable("OPTICARE_SPEED_URL") != null ? new Uri(Base).Host : "1.1.1.1";
            using (var ping = new Ping())
                for (int i = 0; i < 12 && !ct.IsCancellationRequested; i++)
                {
                    try
                    {
                        // Each attempt waits up to 2000 ms; failed statuses and exceptions simply
                        // leave no sample.
                        var r = await ping.SendPingAsync(host, 2000);
                        if (r.Status == IPStatus.Success) vals.Add(r.RoundtripTime);
                    }
                    catch { }
                    // Progress appears only after a first success and shows the latest value; the
                    // fraction follows attempts, so attempt 6 gives 0.5.
                    if (vals.Count > 0) prog.Report(new SpeedProgress { Phase = "ping", Value = vals.Last(), Fraction = (i + 1) / 12.0 });
                    // If ct is cancelled, this delay throws, and the exception reaches the caller
                    // instead of a result.
                    await Task.Delay(120, ct);
                }
            // With fewer than 3 successful pings, those samples are discarded and timed HTTP
            // requests are used instead.
            if (vals.Count < 3)
            {   // l'ICMP est filtré → repli : 8 requêtes HTTP vides
                vals.Clear();
                for (int i = 0; i < 8 && !ct.IsCancellationRequested; i++)
                {
                    var sw = Stopwatch.StartNew();
                    // Timing stops once the headers arrive. Errors here are not caught and
                    // propagate to the caller.
                    using (var r = await Client.GetAsync(Base + "/__down?bytes=0", HttpCompletionOption.ResponseHeadersRead, ct))
                    { }
                    // At most 7 samples are kept from the 8 requests.
                    if (i > 0) vals.Add(sw.Elapsed.TotalMilliseconds);   // i=0 : établissement de la connexion → ignoré
                }
            }
            if (vals.Count == 0) return new double[] { 0, 0 };
            double jit = 0;
            // Jitter is the mean absolute change between consecutive samples: 20, 24, 21 gives
            // (4+3)/2 = 3.5.
            for (int i = 1; i < vals.Count; i++) jit += Math.Abs(vals[i] - vals[i - 1]);
            jit = vals.Count > 1 ? jit / (vals.Count - 1) : 0;
            var sv = vals.OrderBy(x => x).ToList();
            // For an even count the upper middle is taken: sorted 10, 12, 15, 30 gives index 2,
            // that is 15. The result is {median, jitter}.
            return new[] { sv[sv.Count / 2], jit };
        }

        // mesure multi-flux : les 2 premières secondes (montée en charge) sont exclues de la moyenne
        private static async Task<double> Measure(string phase, int streams, int seconds, Func<int, Func<int, bool>, Task> worker,
                                                  IProgress<SpeedProgress> prog, CancellationToken ct, Action<long> dataUsed)
        {
            long total = 0;
            var sw = Stopwatch.StartNew();
            var stopAt = TimeSpan.FromSeconds(seconds);
            // Workers call add for each chunk: it adds the count to the shared total and returns
            // false once the deadline passes or ct is cancelled.
            Func<int, bool> add = n => { Interlocked.Add(ref total, n); return sw.Elapsed < stopAt && !ct.IsCancellationRequested; };
            var workers = Enumerable.Range(0, streams).Select(i => Task.Run(async () =>
            {
                while (sw.Elapsed < stopAt && !ct.IsCancellationRequested)
                {
                    bool failed = false;
                    // A cancellation ends this stream's loop; any other error retries after 200 ms
                    // while time remains.
                    try { await worker(i, add); }
                    catch (OperationCanceledException) { break; }
                    catch { failed = true; }
                    // filet de sécurité : retente après 200 ms tant que le temps imparti n'est pas écoulé
                    if (failed) await Task.Delay(200);
                }
            })).ToList();
            double startT = 0; long startB = 0; bool started = false;
            var hist = new Queue<KeyValuePair<double, long>>();
            while (sw.Elapsed < stopAt && !ct.IsCancellationRequested)
            {
                await Task.Delay(200);
                var t = sw.Elapsed.TotalSeconds; var bytes = Interlocked.Read(ref total);
                // The first sample taken at or after 2 s becomes the baseline for the final
                // average.
                if (!started && t >= 2) { startB = bytes; startT = t; started = true; }
                hist.Enqueue(new KeyValuePair<double, long>(t, bytes));
                while (hist.Count > 6) hist.Dequeue();
                // Six samples 200 ms apart span about 1 s; 6 MB over 1.0 s gives 6e6*8/1e6/1 = 48
                // Mbps.
                var old = hist.Peek();
                // débit instantané = fenêtre glissante de 1 s
                double mbps = t > old.Key ? ((double)(bytes - old.Value) * 8 / 1e6) / (t - old.Key) : 0;
                prog.Report(new SpeedProgress { Phase = phase, Value = mbps, Fraction = Math.Min(1, t / seconds) });
            }
            // The end values are taken before waiting for the workers, so bytes that arrive while
            // streams wind down count toward dataUsed but not toward the rate.
            var totalTime = sw.Elapsed.TotalSeconds; var endBytes = Interlocked.Read(ref total);
            try { await Task.WhenAll(workers); } catch { }
            dataUsed(Interlocked.Read(ref total));
            // Without a baseline, or with under 0.5 s after it, the whole run is averaged.
            // Otherwise 100e6 bytes at 10 s against a baseline of 10e6 bytes at 2 s gives
            // 90e6*8/1e6/8 = 90 Mbps.
            if (!started || totalTime - startT < 0.5) return totalTime > 0 ? ((double)endBytes * 8 / 1e6) / totalTime : 0;
            return ((double)(endBytes - startB) * 8 / 1e6) / (totalTime - startT);   // moyenne sur la partie stable
        }

        public static Task<double> Download(IProgress<SpeedProgress> prog, CancellationToken ct, Action<long> used)
        {
            // Each of the 8 streams reads 128 KiB chunks until add returns false; a body that ends
            // before the deadline is requested again by Measure's loop.
            return Measure("down", 8, 10, async (i, add) =>
            {
                using (var r = await Client.GetAsync(Base + "/__down?bytes=50000000", HttpCompletionOption.ResponseHeadersRead, ct))
                using (var s = await r.Content.ReadAsStreamAsync())
                {
                    var buf = new byte[131072]; int n;
                    while ((n = await s.ReadAsync(buf, 0, buf.Length, ct)) > 0 && add(n)) { }
                }
            }, prog, ct, used);
        }

        public static Task<double> Upload(IProgress<SpeedProgress> prog, CancellationToken ct, Action<long> used)
        {
            // The 1 MiB random buffer is created on the first call and shared by every upload
            // stream.
            if (payload == null) { payload = new byte[1048576]; new Random().NextBytes(payload); }
            return Measure("up", 6, 10, async (i, add) =>
            {
                bool go = true;
                // When add reports that time is up, the callback clears go, which the polling loop
                // below turns into a cancellation.
                var content = new CountingContent(payload, 8 * 1024 * 1024, n => { if (!add(n)) go = false; }, ct);
                // The linked source lets this request be cancelled alone while still following the
                // outer ct.
                using (var cts = CancellationTokenSource.CreateLinkedTokenSource(ct))
                {
                    var task = Client.PostAsync(Base + "/__up", content, cts.Token);
                    // on annule la requête en cours dès que le temps est écoulé (sinon il faut attendre la fin du POST de 8 Mo)
                    while (!task.IsCompleted)
                    {
                        if (!go) cts.Cancel();
                        await Task.WhenAny(task, Task.Delay(100));
                    }
                    try
                    {
                        // A cancellation caused by go is treated as a normal end; it is rethrown
                        // only when the outer ct is cancelled, which makes Measure's loop stop.
                        using (var r = await task) { }
                    }
                    catch (OperationCanceledException) { if (ct.IsCancellationRequested) throw; }
                }
            }, prog, ct, used);
        }

        private static byte[] payload;

        public static string HistoryFile { get { return Path.Combine(Sys.DataDir, "debits.csv"); } }

        public static List<SpeedResult> History()
        {
            try
            {
                if (!File.Exists(HistoryFile)) return new List<SpeedResult>();
                // Lines that FromCsv turns into null are dropped; results come newest first, and
                // any read error gives an empty list.
                return File.ReadAllLines(HistoryFile).Select(SpeedResult.FromCsv).Where(r => r != null).OrderByDescending(r => r.Date).ToList();
            }
            catch { return new List<SpeedResult>(); }
        }

        public static void Save(SpeedResult r)
        {
            // Each result adds one line, and the file is created if needed; write errors are
            // ignored, so the result is lost silently.
            try { File.AppendAllLines(HistoryFile, new[] { r.ToCsv() }); } catch { }
        }
    }
}
