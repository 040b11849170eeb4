/*
 * Command-line driver with two modes. "cache" configures the cache and builds a GET request
 * carrying a Host header for the URL. It then prints the stored response, or prints the request to
 * send to the server and feeds the optional response file through ProcessRequestedData, or feeds
 * the file through ProcessCacheData on a miss. "wpad" creates WPADWrapper in a separate AppDomain
 * and registers a sponsor on its lease. It waits for Enter, then unloads the domain. Bad arguments
 * print usage and return 2.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Remoting.Lifetime;
using DalmeNo;

/// <summary>
/// Does the callers' part: a proxy driving the cache, and the program that hosts the WPAD object.
/// </summary>
class Program
{
    static int Main(string[] args)
    {
        // The optional fourth argument is a file of raw server response bytes. Without it, only
        // the cache's answer is shown.
        if (args.Length >= 3 && args[0] == "cache")
            Cache(Path.GetFullPath(args[1]), args[2], args.Length > 3 ? File.ReadAllBytes(args[3]) : null);
        else if (args.Length == 4 && args[0] == "wpad")
            Wpad(int.Parse(args[1]), args[2], args[3]);
        else
        {
            Console.Error.WriteLine("usage: Example.exe cache STORE URL [RESPONSE_FILE]\n       Example.exe wpad PROXYPORT WMPATH LOGFOLDER");
            return 2;
        }
        return 0;
    }

    static void Cache(string store, string url, byte[] serverResponse)
    {
        // The arguments are the store path, 1024 as the size limit, writable, and no whitelist.
        CacheSocket.SetConfiguration(store, 1024, false, null);
        CacheSocket cache = CacheSocket.GetInstance();
        string host = new Uri(url).Authority;
        RequestCachability request = MessageInspector.GetRequestCachability("GET", new Dictionary<string, string> { { "Host", host } }, host);

        ResponseTransmittor transmittor;
        RetrieveResult result = cache.RetrieveResource(url, request, out transmittor);
        Console.WriteLine(result);
        if (result == RetrieveResult.ResponseFromCache)
            Print(transmittor);
        else if (result == RetrieveResult.RequestForServer)
        {
            // For RequestForServer the transmittor holds the request to send to the server. It is
            // printed before the server's reply is processed.
            Print(transmittor);
            if (serverResponse != null)
            {
                bool forwardData, allDataProcessed;
                ResponseTransmittor response;
                // Dialog id 1 tags this single exchange. forwardData means the server's bytes go
                // to the client unchanged; otherwise the cache supplies its own response.
                cache.ProcessRequestedData(1, url, serverResponse, serverResponse.Length, request, out forwardData, out response, out allDataProcessed);
                if (forwardData)
                    Console.WriteLine("The server's data goes to the client.");
                else if (response != null)
                    Print(response);
            }
        }
        else if (serverResponse != null)
        {
            ResponseTransmittor response = cache.ProcessCacheData(1, url, request, serverResponse, serverResponse.Length);
            if (response == null)
                Console.WriteLine("The server's data goes to the client as it is.");
            else
                Print(response);
        }
        CacheSocket.CloseSocket();
    }

    static void Print(ResponseTransmittor transmittor)
    {
        Stream output = Console.OpenStandardOutput();
        bool finished;
        do
        {
            byte[] data, payload;
            int dataSize, payloadSize;
            // Only the first dataSize bytes of data are valid. The payload outputs are not used
            // here.
            finished = transmittor.Transmit(out data, out dataSize, out payload, out payloadSize);
            output.Write(data, 0, dataSize);
        } while (!finished);
        transmittor.Close();
        output.Flush();
        Console.WriteLine();
    }

    static void Wpad(int proxyPort, string wmPath, string logFolder)
    {
        AppDomain domain = AppDomain.CreateDomain("WPAD");
        // The four values are passed to a WPADWrapper constructor inside the new domain. The
        // returned cross-domain proxy is cast back to WPADWrapper.
        WPADWrapper wrapper = (WPADWrapper)domain.CreateInstanceAndUnwrap(typeof(WPADWrapper).Assembly.FullName, typeof(WPADWrapper).FullName,
            false, 0, null, new object[] { proxyPort, true, wmPath, logFolder }, null, null);
        ((ILease)wrapper.GetLifetimeService()).Register(new WPADSponsor());
        Console.WriteLine("wpad.dat is served on port 80 from {0}. Press Enter to stop.", Path.Combine(wmPath, "wpad.dat"));
        Console.ReadLine();
        // The flag is set before unloading, so the registered sponsor can stop renewing the lease.
        WPADSponsor.stopSponsoringWPAD = true;
        AppDomain.Unload(domain);
    }
}
