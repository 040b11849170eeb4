/*
 * xUnit tests that drive the CacheSocket singleton the way a proxy would. Raw response bytes are
 * fed in through ProcessCacheData, ProcessRequestedData or ProcessSocketClose. Results are read
 * back through RetrieveResource and Transmit. Each test instance configures its own temporary
 * store in the constructor, and Dispose closes the cache and deletes that store. The singleton is
 * static, so every test depends on the order of Configure, CloseSocket and ClearCache calls within
 * it. The helpers build responses with a Date header, split them into pieces under a fresh dialog
 * id, and turn transmitted bytes into strings that map one character to each byte.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using Microsoft.Win32;
using Xunit;

namespace DalmeNo.Tests
{
    /// <summary>
    /// Drives CacheSocket as a proxy does: raw response bytes in, Transmit out.
    /// </summary>
    public class CacheTests : IDisposable
    {
        /// <summary>
        /// ISO-8859-1 maps each byte 0–255 to one character and back, so binary bodies survive the
        /// round trip through strings.
        /// </summary>
        static readonly Encoding Bytes = Encoding.GetEncoding("ISO-8859-1");
        const string Key = "http://example.test/a";

        /// <summary>
        /// A GUID-named folder per test instance keeps stores from colliding.
        /// </summary>
        readonly string _store = Path.Combine(Path.GetTempPath(), "cache-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Counter of dialog ids. Store increments it, so each fed response is a separate dialog.
        /// </summary>
        int _dialog;

        public CacheTests()
        {
            Configure(_store, 1024, false, null);
        }

        public void Dispose()
        {
            // The cache is closed before its store directory is deleted recursively.
            CacheSocket.CloseSocket();
            Directory.Delete(_store, true);
        }

        static CacheSocket Cache
        {
            get { return CacheSocket.GetInstance(); }
        }

        /// <summary>
        /// SetConfiguration, then waits for the start-up sweep that it queues.
        /// </summary>
        static void Configure(string path, int maxKB, bool readOnly, List<string> whitelist)
        {
            CacheSocket.SetConfiguration(path, maxKB, readOnly, whitelist);
            // The private static CleanupStarted is read by reflection and polled every 10 ms, up
            // to 500 times (about 5 s), until it reads zero.
            FieldInfo started = typeof(CacheSocket).GetField("CleanupStarted", BindingFlags.Static | BindingFlags.NonPublic);
            for (int i = 0; i < 500 && (int)started.GetValue(null) != 0; i++)
                Thread.Sleep(10);
        }

        static RequestCachability Request(string method = "GET", params string[] lines)
        {
            // The dictionary is case-insensitive. Host is added after the given lines, so passing
            // a Host line would make Add throw on the duplicate key.
            Dictionary<string, string> headers = MessageInspectorTests.Headers(lines);
            headers.Add("Host", "example.test");
            return MessageInspector.GetRequestCachability(method, headers, headers["Host"]);
        }

        static RequestCachability Get(params string[] lines)
        {
            return Request("GET", lines);
        }

        static byte[] Response(string status, byte[] body, DateTime date, params string[] lines)
        {
            // The Date header uses the cache's own formatter. Content-Length is added only for a
            // non-null body, so a null body gives a response whose end is marked by closing.
            string head = "HTTP/1.1 " + status + "\r\nDate: " + MessageInspector.HttpDateToString(date) + "\r\n";
            foreach (string line in lines)
                head += line + "\r\n";
            if (body != null)
                head += "Content-Length: " + body.Length + "\r\n";
            return Bytes.GetBytes(head + "\r\n").Concat(body ?? new byte[0]).ToArray();
        }

        static byte[] Fresh(string body, params string[] lines)
        {
            // Dated now with max-age=3600, so the entry stays fresh for an hour. ETag "v1" allows
            // validation, and extra lines are appended after these two.
            return Response("200 OK", Bytes.GetBytes(body), DateTime.Now, new[] { "Cache-Control: max-age=3600", "ETag: \"v1\"" }.Concat(lines).ToArray());
        }

        static byte[] Stale(string body)
        {
            // Dated two hours back with max-age=60, so its age of about 7200 s exceeds the 60 s
            // lifetime and the entry is stale at once.
            return Response("200 OK", Bytes.GetBytes(body), DateTime.Now.AddHours(-2), "Cache-Control: max-age=60", "ETag: \"v1\"");
        }

        /// <summary>
        /// Feeds a server response in pieces of the given size; gives what the cache sends instead.
        /// </summary>
        ResponseTransmittor Store(string key, RequestCachability request, byte[] response, int piece = int.MaxValue)
        {
            int dialog = ++_dialog;
            ResponseTransmittor result = null;
            // Example: a 100-byte response with piece 7 takes 15 calls, the last with 2 bytes. The
            // default int.MaxValue gives one call, and the offset then equals int.MaxValue, which
            // ends the loop without overflow.
            for (int offset = 0; offset < response.Length; offset += piece)
            {
                byte[] part = response.Skip(offset).Take(piece).ToArray();
                result = Cache.ProcessCacheData(dialog, key, request, part, part.Length);
            }
            // Only the last call's result is returned. An empty response makes no call and returns
            // null.
            return result;
        }

        static string Read(ResponseTransmittor transmittor, List<int> pieces = null)
        {
            List<byte> all = new List<byte>();
            bool finished;
            do
            {
                byte[] data, payload;
                int size, payloadSize;
                finished = transmittor.Transmit(out data, out size, out payload, out payloadSize);
                // data may be longer than size, so only the first size bytes are kept. pieces
                // records each Transmit's size in order, the first being the header.
                all.AddRange(data.Take(size));
                if (pieces != null)
                    pieces.Add(size);
            } while (!finished);
            transmittor.Close();
            return Bytes.GetString(all.ToArray());
        }

        static string Retrieve(string key, RequestCachability request, RetrieveResult expected)
        {
            ResponseTransmittor transmittor;
            Assert.Equal(expected, Cache.RetrieveResource(key, request, out transmittor));
            // A null transmittor, as with ResourceNotFound, gives null instead of text.
            return transmittor == null ? null : Read(transmittor);
        }

        static string Served(string key = Key, params string[] lines)
        {
            return Retrieve(key, Get(lines), RetrieveResult.ResponseFromCache);
        }

        [Fact]
        public void Configure_from_registry_creates_store_and_turns_on_logging()
        {
            CacheSocket.CloseSocket();
            string root = _store + "-root", logs = _store + "-logs";
            Directory.CreateDirectory(logs);
            RegistryKey key = Registry.LocalMachine.CreateSubKey("SOFTWARE\\LANDETRO\\WebMonitor");
            try
            {
                key.SetValue("Path", root);
                key.SetValue("logdir", logs);
                key.SetValue("debug", 1);
                // An empty path makes the cache take its store from the registry "Path" value plus
                // "\ProxyCache", as the next assertion checks. The "debug" value turns on the log
                // file checked at the end.
                Configure("", 1024, false, null);
                Assert.Equal(root + "\\ProxyCache", Cache.Options.StorePath);
                Store(Key, Get(), Fresh("hello"));
                Assert.EndsWith("hello", Served());
                // Closed before the registry key is removed. The MAP_CACHE file asserted below is
                // checked after this close.
                CacheSocket.CloseSocket();
            }
            finally
            {
                key.Close();
                Registry.LocalMachine.DeleteSubKeyTree("SOFTWARE\\LANDETRO");
            }
            Assert.True(File.Exists(Path.Combine(root, "ProxyCache", "MAP_CACHE")));
            Assert.Contains("LOGGING STARTED", File.ReadAllText(Path.Combine(logs, "cacheLogs.txt")));
            Directory.Delete(root, true);
            Directory.Delete(logs, true);
            // Recreated so that Dispose still finds the store it deletes.
            Directory.CreateDirectory(_store);
        }

        [Fact]
        public void Configure_again_replaces_the_options_of_the_running_cache()
        {
            Store(Key, Get(), Fresh("hello"));
            // ResourceCount is answered only by a read-only cache (see the read-only test), so
            // this call reconfigures to read-only to count the stored entry.
            Configure(_store, 2048, true, null);
            Assert.Equal(2048, Cache.Options.MaxStoreSize);
            Assert.Equal(1, Cache.ResourceCount);
            Configure(_store, 1024, false, null);
            Store("http://example.test/b", Get(), Fresh("again"));
            Assert.EndsWith("again", Served("http://example.test/b"));
            CacheSocket.CloseSocket();
            // After closing, a read-only reopen counts 2. This shows the entry stored under the
            // reconfigured writable cache was kept across the close.
            Configure(_store, 1024, true, null);
            Assert.Equal(2, Cache.ResourceCount);
        }

        [Fact]
        public void Serves_a_fresh_entry_small_in_one_piece_large_in_8KB_pieces()
        {
            // A storable response yields null, meaning the cache has nothing to send in place of
            // the server's data.
            Assert.Null(Store(Key, Get(), Fresh("hello")));
            string small = Served();
            Assert.StartsWith("HTTP/1.1 200 OK\r\n", small);
            Assert.Contains("ETag: \"v1\"\r\n", small);
            // Age is computed at serving time, so an entry served right after storing shows 0 or
            // 1.
            Assert.Matches("\r\nAge: [01]\r\n", small);
            Assert.Contains("\r\nContent-Length: 5\r\n", small);
            Assert.EndsWith("\r\n\r\nhello", small);

            string body = new string(Enumerable.Range(0, 40000).Select(i => (char)('a' + i % 26)).ToArray());
            // Stored from 4096-byte pieces, but served in 8192-byte pieces.
            Store("http://example.test/large", Get(), Fresh(body), 4096);
            ResponseTransmittor transmittor;
            Assert.Equal(RetrieveResult.ResponseFromCache, Cache.RetrieveResource("http://example.test/large", Get(), out transmittor));
            List<int> pieces = new List<int>();
            string large = Read(transmittor, pieces);
            // 4 × 8192 = 32768 bytes, then 40000 − 32768 = 7232. The first piece is the header
            // alone, as the next assertion checks.
            Assert.Equal(new[] { 8192, 8192, 8192, 8192, 7232 }, pieces.Skip(1));
            Assert.Equal(large.Length - 40000, pieces[0]);
            Assert.Contains("\r\nAge: ", large);
            Assert.EndsWith("\r\n\r\n" + body, large);
        }

        [Fact]
        public void Stores_length_chunked_and_close_delimited_responses_fed_in_pieces()
        {
            // 7-byte pieces split the header and body at arbitrary points.
            Store("http://example.test/length", Get(), Fresh("hello world"), 7);
            Assert.EndsWith("\r\n\r\nhello world", Served("http://example.test/length"));

            string chunked = "HTTP/1.1 200 OK\r\nDate: " + MessageInspector.HttpDateToString(DateTime.Now) +
                "\r\nCache-Control: max-age=600\r\nETag: \"c\"\r\nTransfer-Encoding: chunked\r\n\r\n5\r\nhello\r\n6\r\n world\r\n0\r\n\r\n";
            // Chunks of 5 and 6 bytes, fed in 11-byte pieces, are stored as one 11-byte body.
            // Transfer-Encoding is replaced by Content-Length: 11.
            Store("http://example.test/chunked", Get(), Bytes.GetBytes(chunked), 11);
            string served = Served("http://example.test/chunked");
            Assert.DoesNotContain("Transfer-Encoding", served);
            Assert.Contains("\r\nContent-Length: 11\r\n", served);
            Assert.EndsWith("\r\n\r\nhello world", served);

            int dialog = ++_dialog;
            // No Content-Length and "Connection: close", so the body ends only when the socket
            // closes.
            byte[] head = Response("200 OK", null, DateTime.Now, "Cache-Control: max-age=600", "ETag: \"k\"", "Connection: close");
            foreach (byte[] part in new[] { head, Bytes.GetBytes("until "), Bytes.GetBytes("close") })
                Assert.Null(Cache.ProcessCacheData(dialog, "http://example.test/close", Get(), part, part.Length));
            // Until the close, each piece returns null and nothing can be retrieved.
            Retrieve("http://example.test/close", Get(), RetrieveResult.ResourceNotFound);
            // The close completes the entry. "until close" is 11 bytes, which becomes its
            // Content-Length, and the Connection header is dropped.
            Cache.ProcessSocketClose(dialog, "http://example.test/close", Get(), false);
            served = Served("http://example.test/close");
            Assert.DoesNotContain("Connection: close", served);
            Assert.Contains("Content-Length: 11\r\n", served);
            Assert.EndsWith("\r\n\r\nuntil close", served);

            Store("http://example.test/length-close", Get(), Fresh("hello world", "Connection: close"), 7);
            // _dialog is the id Store just used. A close after a length-delimited body leaves the
            // stored entry servable.
            Cache.ProcessSocketClose(_dialog, "http://example.test/length-close", Get(), false);
            Assert.EndsWith("\r\n\r\nhello world", Served("http://example.test/length-close"));

            // A chunk extension after the size (";name=value") does not change the decoded body.
            Store("http://example.test/extension", Get(), Bytes.GetBytes(chunked.Replace("5\r\nhello", "5;name=value\r\nhello")));
            Assert.EndsWith("\r\n\r\nhello world", Served("http://example.test/extension"));

            string temp = Path.Combine(_store, "!!!temp");
            Directory.CreateDirectory(temp);
            // Pre-creates the temp file name built from the private Helper.TempCount (e.g. 7 gives
            // tmp0007.tmp) and fills it with 50000 '!'. The large body stored next must still come
            // back exactly.
            File.WriteAllText(Path.Combine(temp, string.Format("tmp{0:0000}.tmp", typeof(Helper).GetField("TempCount", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null))), new string('!', 50000));
            string body = new string('b', 40000);
            Store("http://example.test/large", Get(), Fresh(body), 4096);
            Assert.EndsWith("\r\n\r\n" + body, Served("http://example.test/large"));
        }

        [Fact]
        public void Chunked_binary_body_comes_back_byte_for_byte()
        {
            byte[] body = { 0x1F, 0x8B, 0x08, 0x00, 0xFF, 0xFE, 0x41, 0xC3, 0xA9, 0x42 };
            byte[] response = Bytes.GetBytes("HTTP/1.1 200 OK\r\nDate: " + MessageInspector.HttpDateToString(DateTime.Now) +
                "\r\nCache-Control: max-age=600\r\nETag: \"b\"\r\nTransfer-Encoding: chunked\r\n\r\n6\r\n")
                .Concat(body.Take(6)).Concat(Bytes.GetBytes("\r\n4\r\n")).Concat(body.Skip(6)).Concat(Bytes.GetBytes("\r\n0\r\n\r\n")).ToArray();
            // Chunks of 6 and 4 bytes fed in 5-byte pieces put chunk boundaries in the middle of
            // pieces. The served bytes must equal the original array.
            Store(Key, Get(), response, 5);
            Assert.EndsWith("\r\n\r\n" + Bytes.GetString(body), Served());
        }

        [Fact]
        public void Vary_keeps_one_variant_per_request_values()
        {
            Store(Key, Get("Accept-Encoding: gzip"), Fresh("gz", "Vary: Accept-Encoding"));
            Store(Key, Get("Accept-Encoding: identity"), Fresh("id", "Vary: Accept-Encoding"));
            // A second gzip response replaces the first gzip variant, while the identity variant
            // stays. A value with no stored variant ("br") finds nothing.
            Store(Key, Get("Accept-Encoding: gzip"), Fresh("g2", "Vary: Accept-Encoding"));
            Assert.EndsWith("\r\n\r\ng2", Served(Key, "Accept-Encoding: gzip"));
            Assert.EndsWith("\r\n\r\nid", Served(Key, "Accept-Encoding: identity"));
            Retrieve(Key, Get("Accept-Encoding: br"), RetrieveResult.ResourceNotFound);
        }

        [Fact]
        public void Stores_nothing_for_vary_star_no_cache_responses_or_no_store_requests()
        {
            Store("http://example.test/star", Get(), Fresh("x", "Vary: *"));
            Store("http://example.test/nocache", Get(), Fresh("x", "Pragma: no-cache"));
            Store("http://example.test/nostore", Get("Cache-Control: no-store"), Fresh("x"));
            foreach (string key in new[] { "star", "nocache", "nostore" })
                Retrieve("http://example.test/" + key, Get(), RetrieveResult.ResourceNotFound);
        }

        [Fact]
        public void A_matching_validator_of_the_client_gets_a_304()
        {
            Store(Key, Get(), Fresh("hello", "Last-Modified: Sun, 06 Nov 1994 08:49:37 GMT"));
            // The client's ETag matches the stored "v1", so a bodiless 304 without Content-Length
            // is served.
            string byTag = Served(Key, "If-None-Match: \"v1\"");
            Assert.StartsWith("HTTP/1.1 304 Not Modified\r\n", byTag);
            Assert.DoesNotContain("Content-Length", byTag);
            Assert.EndsWith("\r\n\r\n", byTag);
            // If-Modified-Since equal to the stored Last-Modified also gives 304. A different tag
            // ("v0") gets the full body.
            Assert.StartsWith("HTTP/1.1 304 ", Served(Key, "If-Modified-Since: Sun, 06 Nov 1994 08:49:37 GMT"));
            Assert.EndsWith("hello", Served(Key, "If-None-Match: \"v0\""));
        }

        [Fact]
        public void A_stale_entry_is_revalidated_by_304_or_replaced_by_200()
        {
            Store(Key, Get(), Stale("old"));
            // The stale entry makes the cache return a conditional request for the server,
            // carrying the stored ETag as If-None-Match and the Host header.
            string request = Retrieve(Key, Get(), RetrieveResult.RequestForServer);
            Assert.StartsWith("GET " + Key + " HTTP/1.1\r\n", request);
            Assert.Contains("If-None-Match: \"v1\"\r\n", request);
            Assert.Contains("Host: example.test\r\n", request);

            bool forward, done;
            ResponseTransmittor response;
            byte[] notModified = Response("304 Not Modified", null, DateTime.Now, "Cache-Control: max-age=60", "ETag: \"v1\"");
            // A 304 is not forwarded and finishes the exchange. The stored body is returned, and
            // the entry is served again afterwards.
            Cache.ProcessRequestedData(++_dialog, Key, notModified, notModified.Length, Get(), out forward, out response, out done);
            Assert.False(forward);
            Assert.True(done);
            Assert.EndsWith("\r\n\r\nold", Read(response));
            Assert.EndsWith("\r\n\r\nold", Served());

            Store("http://example.test/b", Get(), Stale("old"));
            Retrieve("http://example.test/b", Get(), RetrieveResult.RequestForServer);
            byte[] changed = Fresh("new!");
            // A 200 reply is forwarded to the client unchanged, response stays null, and the new
            // body replaces the stored one.
            Cache.ProcessRequestedData(++_dialog, "http://example.test/b", changed, changed.Length, Get(), out forward, out response, out done);
            Assert.True(forward);
            Assert.Null(response);
            Assert.EndsWith("\r\n\r\nnew!", Served("http://example.test/b"));

            Store("http://example.test/c", Get(), Stale("old"));
            // An HTTP/1.0 304 with Content-Length 3 but no body still completes the exchange and
            // keeps the stored copy.
            byte[] withLength = Bytes.GetBytes("HTTP/1.0 304 Not Modified\r\nDate: " + MessageInspector.HttpDateToString(DateTime.Now) + "\r\nContent-Length: 3\r\n\r\n");
            Cache.ProcessRequestedData(++_dialog, "http://example.test/c", withLength, withLength.Length, Get(), out forward, out response, out done);
            Assert.True(done);
            Assert.EndsWith("\r\n\r\nold", Served("http://example.test/c"));

            // Stored with max-age=3600 and an Age header that is not a number. The request is
            // built before the 1.1 s sleep, and retrieving afterwards still yields
            // RequestForServer.
            Store("http://example.test/age", Get(), Fresh("hello", "Age: bad"));
            RequestCachability later = Get();
            Thread.Sleep(1100);
            Retrieve("http://example.test/age", later, RetrieveResult.RequestForServer);
        }

        [Fact]
        public void Request_rules_send_to_the_server_or_answer_from_the_cache()
        {
            Store(Key, Get(), Fresh("hello"));
            Retrieve(Key, Get("Pragma: no-cache"), RetrieveResult.ResourceNotFound);
            Retrieve(Key, Request("POST"), RetrieveResult.ResourceNotFound);
            // no-cache and max-age=0 force validation. min-fresh=7200 asks for more freshness than
            // the 3600 s lifetime gives, so it also goes to the server.
            Assert.StartsWith("GET " + Key, Retrieve(Key, Get("Cache-Control: no-cache"), RetrieveResult.RequestForServer));
            Assert.StartsWith("GET " + Key, Retrieve(Key, Get("Cache-Control: max-age=0"), RetrieveResult.RequestForServer));
            Assert.StartsWith("GET " + Key, Retrieve(Key, Get("Cache-Control: min-fresh=7200"), RetrieveResult.RequestForServer));
            // only-if-cached with nothing stored is answered by the cache with a 504.
            Assert.StartsWith("HTTP/1.1 504 ", Served("http://example.test/none", "Cache-Control: only-if-cached"));

            Store("http://example.test/stale", Get(), Stale("old"));
            // max-stale accepts the stale copy without going to the server.
            Assert.EndsWith("\r\n\r\nold", Served("http://example.test/stale", "Cache-Control: max-stale"));

            // The whitelist holds three patterns: a wildcard host, a URL prefix, and a character
            // class in a URL.
            Configure(_store, 1024, false, new List<string> { "*.example.test", "http://other.test/private/*", "http://third.test/v[0-9]/*" });
            Retrieve(Key, MessageInspector.GetRequestCachability("GET", new Dictionary<string, string>(), "www.example.test"), RetrieveResult.ResourceNotFound);
            Dictionary<string, string> byUrl = new Dictionary<string, string> { { "URL", "http://other.test/private/a" } };
            Retrieve(Key, MessageInspector.GetRequestCachability("GET", byUrl, "other.test"), RetrieveResult.ResourceNotFound);
            byUrl["URL"] = "http://third.test/v2/a";
            Retrieve(Key, MessageInspector.GetRequestCachability("GET", byUrl, "third.test"), RetrieveResult.ResourceNotFound);
            // The bare host example.test matches none of the patterns, so it is still served.
            Assert.EndsWith("hello", Served());
        }

        [Fact]
        public void A_server_failure_gives_the_stored_copy_with_warning_111()
        {
            Store(Key, Get(), Stale("kept"));
            // A 502 while a stored copy exists yields that copy with "Warning: 111".
            string served = Read(Store(Key, Get(), Response("502 Bad Gateway", new byte[0], DateTime.Now)));
            Assert.Contains("\r\nWarning: 111\r\n", served);
            Assert.EndsWith("\r\n\r\nkept", served);
            // The same copy served through max-stale carries no Warning.
            Assert.DoesNotContain("Warning", Served(Key, "Cache-Control: max-stale"));
            // A 504 with nothing stored gives null, so the error goes to the client.
            Assert.Null(Store("http://example.test/none", Get(), Response("504 Gateway Timeout", new byte[0], DateTime.Now)));
        }

        [Fact]
        public void Past_the_size_limit_the_least_recently_fetched_entry_goes()
        {
            // A 3 KB limit holds two 1500-byte bodies; a third pushes one out. The 20 ms sleeps
            // keep access times distinct.
            Configure(_store, 3, false, null);
            string body = new string('x', 1500);
            Store("http://example.test/1", Get(), Fresh(body));
            Thread.Sleep(20);
            Store("http://example.test/2", Get(), Fresh(body));
            Thread.Sleep(20);
            // Fetching /1 makes /2 the least recently used, so storing /3 evicts /2.
            Served("http://example.test/1");
            Thread.Sleep(20);
            Store("http://example.test/3", Get(), Fresh(body));
            Retrieve("http://example.test/2", Get(), RetrieveResult.ResourceNotFound);
            Served("http://example.test/1");
            Served("http://example.test/3");

            CacheSocket.ClearCache();
            // 6 KB holds four 1500-byte bodies (6000 bytes). After fetching a, d and b, c is least
            // recent and goes when e is stored.
            Configure(_store, 6, false, null);
            foreach (string name in new[] { "a", "b", "c", "d" })
                Store("http://example.test/" + name, Get(), Fresh(body));
            foreach (string name in new[] { "a", "d", "b" })
            {
                Thread.Sleep(20);
                Served("http://example.test/" + name);
            }
            Store("http://example.test/e", Get(), Fresh(body));
            Retrieve("http://example.test/c", Get(), RetrieveResult.ResourceNotFound);
            foreach (string name in new[] { "a", "b", "d", "e" })
                Served("http://example.test/" + name);
        }

        [Fact]
        public void Closing_saves_the_index_and_the_next_start_serves_it_and_sweeps_the_rest()
        {
            Store(Key, Get(), Fresh("hello"));
            Store("http://example.test/v", Get("Accept-Encoding: gzip"), Fresh("gz", "Vary: Accept-Encoding"));
            string stray = Path.Combine(_store, "stray.bin");
            // A file the index does not list, used to check the start-up sweep.
            File.WriteAllText(stray, "unused");
            CacheSocket.CloseSocket();
            // Closing writes MAP_CACHE, and the one Vary entry gets a single MAP_VARIANTS file
            // somewhere under the store.
            Assert.True(File.Exists(Path.Combine(_store, "MAP_CACHE")));
            Assert.Single(Directory.GetFiles(_store, "MAP_VARIANTS", SearchOption.AllDirectories));

            Configure(_store, 1024, false, null);
            // The reopen sweeps the stray file, and both the plain entry and the variant are
            // served from the saved index.
            Assert.False(File.Exists(stray));
            Assert.EndsWith("\r\n\r\nhello", Served());
            Assert.EndsWith("\r\n\r\ngz", Served("http://example.test/v", "Accept-Encoding: gzip"));

            Store("http://example.test/v", Get("Accept-Encoding: gzip"), Fresh("gzip2", "Vary: Accept-Encoding"));
            CacheSocket.CloseSocket();
            Configure(_store, 1024, false, null);
            // "gzip2" is 5 bytes, so the replaced variant, not "gz", survived the second close and
            // reopen.
            Assert.Contains("\r\nContent-Length: 5\r\n", Served("http://example.test/v", "Accept-Encoding: gzip"));
        }

        [Fact]
        public void Only_a_read_only_cache_answers_inventory_and_it_stores_nothing()
        {
            Store(Key, Get(), Fresh("hello"));
            // A writable cache answers 0 or null to every inventory query even with an entry
            // stored.
            Assert.Equal(0, Cache.ResourceCount);
            Assert.Equal(0, Cache.CacheSize);
            Assert.Null(Cache.GetAllResourcesKeys());
            Assert.Null(Cache.GetDetailedResource(Key));

            CacheSocket.CloseSocket();
            Configure(_store, 1024, true, null);
            // A read-only cache stores nothing: the count stays 1 and the size stays 5, which is
            // "hello".
            Assert.Null(Store("http://example.test/b", Get(), Fresh("other")));
            Assert.Equal(1, Cache.ResourceCount);
            Assert.Equal(5, Cache.CacheSize);
            Assert.Equal(new[] { Key }, Cache.GetAllResourcesKeys());
            Assert.Equal("\"v1\"", Cache.GetDetailedResource(Key).Headers["ETag"]);
        }

        [Fact]
        public void Clear_cache_removes_every_entry_and_its_files()
        {
            Store(Key, Get(), Fresh("hello"));
            Store("http://example.test/v", Get("Accept-Encoding: gzip"), Fresh("gz", "Vary: Accept-Encoding"));
            CacheSocket.ClearCache();
            Retrieve(Key, Get(), RetrieveResult.ResourceNotFound);
            Retrieve("http://example.test/v", Get("Accept-Encoding: gzip"), RetrieveResult.ResourceNotFound);
            // After clearing, the only file left anywhere under the store is MAP_CACHE.
            Assert.Equal(new[] { "MAP_CACHE" }, Directory.GetFiles(_store, "*", SearchOption.AllDirectories).Select(Path.GetFileName));
        }

        [Fact]
        public void End_process_drops_an_unfinished_response()
        {
            byte[] response = Fresh("hello");
            byte[] first = response.Take(response.Length - 3).ToArray(), rest = response.Skip(response.Length - 3).ToArray();
            // All but the last 3 bytes are fed under dialog 1000. EndProcess discards that partial
            // state, so the remaining bytes alone do not form an entry.
            Cache.ProcessCacheData(1000, Key, Get(), first, first.Length);
            Cache.EndProcess(1000);
            Cache.ProcessCacheData(1000, Key, Get(), rest, rest.Length);
            Retrieve(Key, Get(), RetrieveResult.ResourceNotFound);
        }
    }
}
