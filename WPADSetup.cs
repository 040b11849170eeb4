/*
 * Writes a proxy auto-config script that points clients at this host's proxy port, then answers
 * HTTP requests on port 80 from a background thread. The constructor writes the file and starts
 * the thread. The listener rereads the file for each request, so it serves whatever sits at
 * wpadFile at that moment. Any request other than GET /wpad.dat gets an empty 404.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

/// <summary>
/// Writes wpad.dat for the proxy into wmPath and serves it to WPAD clients on port 80.
/// </summary>
public class WPADSetup : MarshalByRefObject {
  protected const int WPAD_PORT = 80;
  protected string wpadFile;

  public WPADSetup(int proxyPort, bool useProxyIP, string wmPath) {
    string address = Dns.GetHostName();
    // With useProxyIP the first IPv4 address of the host replaces its name. If the host has no
    // IPv4 address, the name stays.
    if (useProxyIP) {
      foreach (IPAddress ip in Dns.GetHostAddresses(address)) {
        if (ip.AddressFamily == AddressFamily.InterNetwork) {
          address = ip.ToString();
          break;
        }
      }
    }
    wpadFile = wmPath + "\\wpad.dat";
    // Clients try the proxy first and fall back to a direct connection, e.g. "PROXY myhost:8080;
    // DIRECT".
    File.WriteAllText(wpadFile, "function FindProxyForURL(url, host) { return \"PROXY " + address + ":" + proxyPort + "; DIRECT\"; }");
    Thread listener = new Thread(Listen);
    // As a background thread the endless accept loop does not keep the process alive.
    listener.IsBackground = true;
    listener.Start();
  }

  protected void Listen() {
    TcpListener server = null;
    try {
      server = new TcpListener(IPAddress.Any, WPAD_PORT);
      server.Start();
    }
    catch (Exception ex) {
      Log.LogInfo(LogLevel.Error, "ERROR listening for WPAD on port {0}, {1}", WPAD_PORT, ex.Message);
      return;
    }
    Log.LogInfo(LogLevel.Info, "WPAD served on port {0} from {1}", WPAD_PORT, wpadFile);
    while (true) {
      using (TcpClient client = server.AcceptTcpClient()) {
        try {
          NetworkStream stream = client.GetStream();
          // Only the request line is read. A connection closed before sending one gives "", which
          // falls through to the 404.
          string requestLine = new StreamReader(stream, Encoding.ASCII).ReadLine() ?? "";
          Log.LogInfo(LogLevel.Info, "WPAD request {0}", requestLine);
          string[] parts = requestLine.Split(' ');
          byte[] body = new byte[0];
          string status = "404 Not Found\r\n";
          // "GET /wpad.dat HTTP/1.1" splits into three parts and matches. A different path, method
          // or a bare line keeps the 404 with an empty body.
          if (parts.Length > 1 && parts[0] == "GET" && parts[1] == "/wpad.dat") {
            body = File.ReadAllBytes(wpadFile);
            status = "200 OK\r\nContent-Type: application/x-ns-proxy-autoconfig\r\n";
          }
          // "Connection: close" agrees with the using block, which disposes the client after each
          // reply.
          byte[] head = Encoding.ASCII.GetBytes("HTTP/1.1 " + status + "Content-Length: " + body.Length + "\r\nConnection: close\r\n\r\n");
          stream.Write(head, 0, head.Length);
          stream.Write(body, 0, body.Length);
        }
        catch (Exception ex) {
          Log.LogInfo(LogLevel.Error, "ERROR answering a WPAD request, {0}", ex.Message);
        }
      }
    }
  }
}
