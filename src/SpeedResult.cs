using System;
using System.IO;
using System.Net.Http;
using System.Threading;

namespace OptiCare
{
/* ---------------- Speed results (CSV) ---------------- */
internal class SpeedResult
{
    public DateTime Date;
    public double Ping, Jitter, Down, Up;
    public string Isp = "", Server = "", Link = "";

    // Date;Ping;Jitter;Down;Up;Isp;Server;Link  (';' as separator, '.' as decimal point)
    public string ToCsv()
    {
        // Invariant culture keeps '.' as the decimal point and ':' as the time separator, so the
        // local culture never changes what FromCsv reads back.
        var ci = System.Globalization.CultureInfo.InvariantCulture;
        return string.Join(";",
            Date.ToString("yyyy-MM-dd HH:mm:ss", ci),
            Ping.ToString("0.0", ci), Jitter.ToString("0.0", ci),
            Down.ToString("0.0", ci), Up.ToString("0.0", ci),
            Clean(Isp), Clean(Server), Clean(Link));
    }
    /// <summary>
    /// Keeps ';' and newlines out of text fields so FromCsv splits the line back into exactly eight
    /// parts; "a;b" becomes "a,b".
    /// </summary>
    static string Clean(string s) { return (s ?? "").Replace(";", ",").Replace("\n", " "); }

    public static SpeedResult FromCsv(string line)
    {
        string[] p = line.Split(';');
        // Short or foreign lines give null instead of throwing; any parse failure below does the
        // same.
        if (p.Length < 8) return null;
        var ci = System.Globalization.CultureInfo.InvariantCulture;
        try {
            return new SpeedResult {
                Date   = DateTime.ParseExact(p[0], "yyyy-MM-dd HH:mm:ss", ci),
                Ping   = double.Parse(p[1], ci), Jitter = double.Parse(p[2], ci),
                Down   = double.Parse(p[3], ci), Up     = double.Parse(p[4], ci),
                Isp = p[5], Server = p[6], Link = p[7]
            };
        } catch { return null; }
    }
}

internal class SpeedProgress
{
    public string Phase;
    public double Value;
    public double Fraction;
}

/* Sends the buffer in chunks while reporting how many bytes were written -> live upload value */
internal class CountingContent : HttpContent
{
    readonly byte[] data;
    readonly int size;
    readonly Action<int> sent;
    readonly CancellationToken ct;
    public CountingContent(byte[] data, int size, Action<int> sent, CancellationToken ct)
    {
        this.data = data; this.size = size; this.sent = sent; this.ct = ct;
        Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/octet-stream");
    }
    protected override async System.Threading.Tasks.Task SerializeToStreamAsync(Stream stream, System.Net.TransportContext context)
    {
        int written = 0;
        while (written < size) {
            // Checked before each chunk so a cancel stops the upload between writes.
            ct.ThrowIfCancellationRequested();
            // Writes at most 64 KiB per chunk, and never past the end of the buffer; for size
            // 150000 from a 1 MiB buffer that is 65536, 65536 and 18928, with sent called three
            // times.
            int n = Math.Min(Math.Min(64 * 1024, size - written), data.Length - written % data.Length);
            await stream.WriteAsync(data, written % data.Length, n, ct);
            written += n;
            sent(n);
        }
    }
    /// <summary>
    /// Reporting size as the length lets Content-Length be sent up front, so the loop must write
    /// exactly size bytes.
    /// </summary>
    protected override bool TryComputeLength(out long length) { length = size; return true; }
}
}
