/*
 * Builds a WPADSetup from the proxy settings and, for the first instance given a non-empty folder,
 * starts text logging to wpad.log there without a data log.
 */
using System.Net.Sockets;
using System.Web;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Lifetime;
using System.Security;

public class WPADWrapper : WPADSetup {
  protected static string logFolder;
  public WPADWrapper(int proxyPort, bool useProxyIP, string wmPath, string _logFolder) : base(proxyPort, useProxyIP, wmPath) {
    // Later instances keep the first folder and leave logging as it is.
    if (logFolder == null && !string.IsNullOrEmpty(_logFolder)) {
      logFolder = _logFolder;
      Log.InitializeLoggingPath(logFolder, "wpad.log", null);
    }
  }
}
