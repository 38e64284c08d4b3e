// Stand-ins, on loopback, for the servers that the Internet page reaches: the speed-test server
// (GET /meta, GET /__down?bytes=N, POST /__up) and a DNS resolver that answers A queries from
// /etc/hosts, else NXDOMAIN. Built by stubs/env.sh; its `standins` function starts it as
//   mono netstandin.exe HOST:PORT DNS-ADDRESS...
// and points OPTICARE_SPEED_URL and OPTICARE_DNS at it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

static class NetStandin
{
    static int Main(string[] args)
    {
        if (args.Length == 0) { Console.Error.WriteLine("usage: netstandin.exe HOST:PORT [DNS-ADDRESS...]"); return 1; }
        foreach (string a in args.Skip(1))
        {
            // Port 53 needs root: without it the speed-test server still runs.
            try { var udp = new UdpClient(new IPEndPoint(IPAddress.Parse(a), 53)); new Thread(() => Dns(udp)) { IsBackground = true }.Start(); }
            catch (SocketException e) { Console.Error.WriteLine("DNS " + a + " : " + e.Message); }
        }
        var http = new HttpListener();
        http.Prefixes.Add("http://" + args[0] + "/");
        http.Start();
        while (true)
        {
            var ctx = http.GetContext();
            ThreadPool.QueueUserWorkItem(_ => { try { Serve(ctx); } catch { } finally { try { ctx.Response.Close(); } catch { } } });
        }
    }

    static void Serve(HttpListenerContext ctx)
    {
        var req = ctx.Request; var res = ctx.Response;
        string path = req.Url.AbsolutePath;
        if (path == "/meta")
        {
            // What the server knows of the connection: the client's address and its own.
            string client = req.RemoteEndPoint.Address.ToString(), server = req.LocalEndPoint.Address.ToString();
            string json = "{\"clientIp\":\"" + client + "\",\"asOrganization\":\"" + (IPAddress.IsLoopback(req.RemoteEndPoint.Address) ? "Boucle locale" : "Réseau local")
                + "\",\"city\":\"" + Environment.MachineName + "\",\"colo\":{\"city\":\"" + server + "\",\"iata\":\"LOC\"}}";
            Send(res, Encoding.UTF8.GetBytes(json), "application/json");
        }
        else if (path == "/__down")
        {
            long n; long.TryParse(req.QueryString["bytes"], out n);
            res.ContentType = "application/octet-stream";
            res.ContentLength64 = n;
            var buf = new byte[65536];
            using (var s = res.OutputStream)
                for (long left = n; left > 0; left -= buf.Length) s.Write(buf, 0, (int)Math.Min(buf.Length, left));
        }
        else if (path == "/__up" && req.HttpMethod == "POST")
        {
            long total = 0; int r; var buf = new byte[65536];
            using (var s = req.InputStream) while ((r = s.Read(buf, 0, buf.Length)) > 0) total += r;
            Send(res, Encoding.UTF8.GetBytes(total.ToString()), "text/plain");
        }
        else { res.StatusCode = 404; Send(res, new byte[0], "text/plain"); }
    }

    static void Send(HttpListenerResponse res, byte[] body, string type)
    {
        res.ContentType = type; res.ContentLength64 = body.Length;
        res.OutputStream.Write(body, 0, body.Length);
    }

    static void Dns(UdpClient udp)
    {
        while (true)
        {
            IPEndPoint from = null;
            byte[] q;
            try { q = udp.Receive(ref from); } catch { continue; }
            if (q.Length < 17) continue;
            // The question: labels from offset 12, then QTYPE and QCLASS.
            var labels = new List<string>(); int i = 12;
            while (i < q.Length && q[i] != 0) { labels.Add(Encoding.ASCII.GetString(q, i + 1, q[i])); i += q[i] + 1; }
            int qend = i + 5;
            if (qend > q.Length) continue;
            int qtype = (q[i + 1] << 8) | q[i + 2];
            IPAddress addr = qtype == 1 ? Hosts(string.Join(".", labels)) : null;
            var r = new List<byte>(q.Take(qend));
            r[2] = (byte)(0x80 | (q[2] & 0x01)); r[3] = (byte)(0x80 | (addr == null ? 3 : 0));  // QR, RD | RA, NXDOMAIN or no error
            r[6] = 0; r[7] = (byte)(addr == null ? 0 : 1); r[8] = r[9] = r[10] = r[11] = 0;
            if (addr != null) r.AddRange(new byte[] { 0xC0, 12, 0, 1, 0, 1, 0, 0, 0, 60, 0, 4 }.Concat(addr.GetAddressBytes()));
            try { udp.Send(r.ToArray(), r.Count, from); } catch { }
        }
    }

    static IPAddress Hosts(string name)
    {
        try
        {
            foreach (string line in File.ReadAllLines("/etc/hosts"))
            {
                var f = line.Split('#')[0].Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                IPAddress a;
                if (f.Length > 1 && IPAddress.TryParse(f[0], out a) && a.AddressFamily == AddressFamily.InterNetwork
                    && f.Skip(1).Any(h => h.Equals(name, StringComparison.OrdinalIgnoreCase))) return a;
            }
        }
        catch { }
        return null;
    }
}
