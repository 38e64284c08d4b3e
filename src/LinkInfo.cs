/*
 * Holds one network link's details and builds a one-line Summary, choosing a Wi-Fi or a wired form
 * by the Wifi flag.
 */
using System.Collections.Generic;
using System.Net;

namespace OptiCare {
  internal class LinkInfo {
    public string Name = "", Description = "", Kind = "";
    public string Band = "", Radio = "", Ssid = "";
    /// <summary>
    /// -1 means unknown, and Summary then leaves the signal out.
    /// </summary>
    public int Signal = -1;            // 0-100 %
    public int IfIndex = -1;
    public bool Wifi;
    public long SpeedMbps;
    public List<IPAddress> Dns = new List<IPAddress>();
    public string Summary {
      get {
        // With Radio "" and Band "5 GHz", this gives "Wi-Fi · 5 GHz", with no doubled prefix.
        if (Wifi) return (Radio.StartsWith("Wi-Fi") ? Radio : "Wi-Fi" + (Radio.Length>0 ? " "+Radio : "")) +
            (Band.Length>0 ? " · "+Band : "") + (Signal>=0 ? " · signal "+Signal+" %" : "") +
            (SpeedMbps>0 ? " · "+NetEngine.Rate(SpeedMbps) : "");
        return (Kind.Length>0 ? Kind : "Ethernet") + (SpeedMbps>0 ? " · "+NetEngine.Rate(SpeedMbps) : "");
      }
    }
  }
}
