/*
 * Unit tests for MessageInspector's static helpers: HTTP date parsing and formatting, response
 * cacheability, per-method request cachability, conditional headers and Vary matching.
 * CacheLogTests check log file rotation and level filtering. Headers builds the case-insensitive
 * header dictionaries that CacheTests also uses.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace DalmeNo.Tests
{
    public class MessageInspectorTests
    {
        /// <summary>
        /// Parsed dates come back in local time, so comparisons convert this UTC instant with
        /// ToLocalTime.
        /// </summary>
        static readonly DateTime Sunday = new DateTime(1994, 11, 6, 8, 49, 37, DateTimeKind.Utc);

        /// <summary>
        /// Each line is split at its first ": ". A line without it makes Substring throw, and a
        /// repeated name, in any case, makes Add throw.
        /// </summary>
        internal static Dictionary<string, string> Headers(params string[] lines)
        {
            Dictionary<string, string> headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string line in lines)
            {
                int colon = line.IndexOf(": ");
                headers.Add(line.Substring(0, colon), line.Substring(colon + 2));
            }
            return headers;
        }

        static RequestCachability Get()
        {
            return MessageInspector.GetRequestCachability("GET", Headers("Host: example.test"), "example.test");
        }

        /// <summary>
        /// The same instant in four layouts: comma with day-month-year, dashed with a four-digit
        /// year, dashed with a two-digit year read as 1994, and the form with the year last and a
        /// space-padded day.
        /// </summary>
        [Theory]
        [InlineData("Sun, 06 Nov 1994 08:49:37 GMT")]
        [InlineData("Sunday, 06-Nov-1994 08:49:37 GMT")]
        [InlineData("Sunday, 06-Nov-94 08:49:37 GMT")]
        [InlineData("Sun Nov  6 08:49:37 1994")]
        public void Parses_the_three_http_date_forms(string value)
        {
            DateTime parsed;
            Assert.True(MessageInspector.ParseDateFromHttpHeader(value, out parsed));
            Assert.Equal(Sunday.ToLocalTime(), parsed);
        }

        /// <summary>
        /// An unknown month, a zone other than GMT, missing seconds and free text are all rejected.
        /// </summary>
        [Theory]
        [InlineData("Sun, 06 Nix 1994 08:49:37 GMT")]
        [InlineData("Sunday, 06-Nov-1994 08:49:37 CET")]
        [InlineData("Sun, 06 Nov 1994 08:49 GMT")]
        [InlineData("yesterday")]
        public void Rejects_bad_http_dates(string value)
        {
            DateTime parsed;
            Assert.False(MessageInspector.ParseDateFromHttpHeader(value, out parsed));
        }

        [Fact]
        public void Formats_http_dates_in_gmt()
        {
            // A local time is formatted back in GMT, and a single-digit second is zero-padded.
            Assert.Equal("Sun, 06 Nov 1994 08:49:37 GMT", MessageInspector.HttpDateToString(Sunday.ToLocalTime()));
            Assert.Equal("Mon, 01 Jan 2001 00:00:05 GMT", MessageInspector.HttpDateToString(new DateTime(2001, 1, 1, 0, 0, 5, DateTimeKind.Utc)));
        }

        [Theory]
        [InlineData(200, true, "ETag: \"a\"")]
        [InlineData(200, false, "Date: Sun, 06 Nov 1994 08:49:37 GMT")]
        [InlineData(404, false, "ETag: \"a\"")]
        [InlineData(404, true, "ETag: \"a\"", "Cache-Control: max-age=60")]
        [InlineData(200, false, "ETag: \"a\"", "Cache-Control: public, no-store")]
        [InlineData(200, false, "ETag: \"a\"", "Cache-Control: no-store")]
        [InlineData(200, false, "ETag: \"a\"", "Cache-Control: private")]
        [InlineData(200, true, "ETag: \"a\"", "Cache-Control: private=\"set-cookie\"")]
        [InlineData(200, false, "ETag: \"a\"", "Pragma: no-cache")]
        [InlineData(200, false, "Last-Modified: Sun, 06 Nov 1994 08:49:37 GMT", "Vary: *")]
        public void Response_cacheability(int status, bool expected, params string[] headers)
        {
            Assert.Equal(expected, MessageInspector.IsResponseCacheble(status, Headers(headers), Get()));
        }

        [Fact]
        public void Responses_to_other_methods_are_not_cacheable()
        {
            // An ETag is not enough for a 200 answering OPTIONS.
            RequestCachability options = MessageInspector.GetRequestCachability("OPTIONS", Headers("Host: example.test"), "example.test");
            Assert.False(MessageInspector.IsResponseCacheble(200, Headers("ETag: \"a\""), options));
        }

        [Fact]
        public void Request_cachability_follows_the_method()
        {
            // The method matches in any case. The lowercase request header is found under
            // "If-None-Match".
            RequestCachability get = MessageInspector.GetRequestCachability("get", Headers("if-none-match: \"a\""), "example.test");
            Assert.True(get.AllowStore);
            Assert.False(get.ForceValidation);
            Assert.Equal("\"a\"", get.CacheHeaders["If-None-Match"]);
            // HEAD sets MergeHeaders. The changing methods force validation and forbid storing.
            Assert.True(MessageInspector.GetRequestCachability("HEAD", Headers(), "h").MergeHeaders);
            foreach (string method in new[] { "POST", "PUT", "DELETE" })
            {
                RequestCachability changing = MessageInspector.GetRequestCachability(method, Headers(), "h");
                Assert.True(changing.ForceValidation);
                Assert.False(changing.AllowStore);
            }
        }

        [Fact]
        public void If_none_match_is_false_only_for_a_listed_tag()
        {
            // False only when the first tag appears in the comma-separated list. An empty first
            // argument gives true.
            Assert.False(MessageInspector.IfNoneMatch("\"b\"", "\"a\", \"b\""));
            Assert.True(MessageInspector.IfNoneMatch("\"c\"", "\"a\", \"b\""));
            Assert.True(MessageInspector.IfNoneMatch("", "\"a\""));
        }

        [Fact]
        public void If_modified_since_is_false_only_for_the_same_instant()
        {
            string date = "Sun, 06 Nov 1994 08:49:37 GMT";
            // Equal instants give false. A later date, a date in the future, or text that is not a
            // date all give true.
            Assert.False(MessageInspector.IfModifiedSince(date, date));
            Assert.True(MessageInspector.IfModifiedSince(date, "Mon, 07 Nov 1994 08:49:37 GMT"));
            Assert.True(MessageInspector.IfModifiedSince(date, MessageInspector.HttpDateToString(DateTime.Now.AddDays(1))));
            Assert.True(MessageInspector.IfModifiedSince(date, "not a date at all"));
        }

        [Fact]
        public void Vary_headers_match_as_sets_of_the_request_values()
        {
            Dictionary<string, string> vary = Headers("Accept-Encoding: gzip, deflate");
            // Values compare as sets: order, spacing and header-name case are ignored. A subset or
            // superset does not match.
            Assert.True(MessageInspector.AreVaryHeadersMatching(Headers("accept-encoding: deflate,gzip"), vary));
            Assert.False(MessageInspector.AreVaryHeadersMatching(Headers("Accept-Encoding: gzip"), vary));
            Assert.False(MessageInspector.AreVaryHeadersMatching(Headers("Accept-Encoding: gzip, br"), vary));
            // The first dictionary has no Accept-Encoding, and the result is still true.
            Assert.True(MessageInspector.AreVaryHeadersMatching(Headers("Host: example.test"), vary));
        }
    }

    public class CacheLogTests
    {
        [Fact]
        public void Logger_keeps_five_history_files_and_filters_by_level()
        {
            string folder = Path.Combine(Path.GetTempPath(), "cachelog-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            // Each of the seven runs reinitializes the logger. After run 7, cacheLogs.txt holds
            // run 7, history file n holds run 7−n for n from 1 to 5, and no sixth history file
            // exists.
            for (int run = 1; run <= 7; run++)
            {
                Log.InitializeLogger(folder, LogLevel.Info);
                Log.Warning("Test", "run " + run);
                Log.Info("Test", "info line");
                Log.Debug("Test", "debug line");
                Log.UninitializeLogger();
            }
            // Logged after UninitializeLogger, this line must not reach any file.
            Log.Info("Test", "after close");

            string current = File.ReadAllText(Path.Combine(folder, "cacheLogs.txt"));
            Assert.Contains("run 7", current);
            Assert.Contains("info line", current);
            Assert.DoesNotContain("debug line", current);
            Assert.DoesNotContain("after close", current);
            for (int history = 1; history <= 5; history++)
                Assert.Contains("run " + (7 - history), File.ReadAllText(Path.Combine(folder, "cacheLogs" + history + ".txt")));
            Assert.False(File.Exists(Path.Combine(folder, "cacheLogs6.txt")));
        }

        [Fact]
        public void Verbose_logs_all_that_debug_does()
        {
            string folder = Path.Combine(Path.GetTempPath(), "cachelog-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            // Verbose is set here so that the DebugFormat line below is expected in the file.
            Log.InitializeLogger(folder, LogLevel.Verbose);
            Log.DebugFormat("Test", "debug {0}", 1);
            Log.UninitializeLogger();
            Assert.Contains("debug 1", File.ReadAllText(Path.Combine(folder, "cacheLogs.txt")));
        }
    }
}
