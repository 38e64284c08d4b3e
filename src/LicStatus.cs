/*
 * Holds the result of a licence check: state, days left, expiry, clock-back and multi-PC flags,
 * display details, and whether use is blocked.
 */
using System;
using System.Net.Http;
using System.Windows.Forms;
using Licences;

namespace OptiCare {
/// <summary>Etat de la licence OptiCare PC</summary>
internal sealed class LicStatus
{
    public LicState State;
    public int DaysLeft;
    public DateTime? Expires;
    public bool ClockBack, Multi;
    public bool Blocked { get { return State == LicState.Expired || State == LicState.LicenceExpired; } }
    public string Name = "", Serial = "", Code = "";
}

}
