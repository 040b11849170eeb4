/*
 * Sponsors a remoting lease: while stopSponsoringWPAD is false, each renewal request extends it
 * five seconds; once set, renewal returns zero.
 */
using System;
using System.Net.Sockets;
using System.Web;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Lifetime;
using System.Security;


public class WPADSponsor : MarshalByRefObject, ISponsor {

  public static bool stopSponsoringWPAD = false;

  public TimeSpan Renewal(ILease lease) {
    if (stopSponsoringWPAD) return new TimeSpan(0);
    else
      return TimeSpan.FromSeconds(5);
  }
}
