using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

namespace DalmeNo
{
    /// <summary>
    /// Per-request cache flags that GetRequestCachability derives from the method, plus the
    /// whitelist result.
    /// </summary>
    public class RequestCachability
    {
        public readonly bool AllowStore;
        public readonly bool ForceValidation;
        public readonly bool MergeHeaders;
        public readonly Dictionary<string, string> CacheHeaders;
        public readonly string Method;
        public readonly bool IsWhitelisted;
        /// <summary>
        /// Taken in local time when the object is built, the same kind of time that
        /// ParseDateFromHttpHeader returns.
        /// </summary>
        public readonly DateTime RequestTime = DateTime.Now;
        public RequestCachability(bool allowStore, bool forceValidation, bool mergeHeaders,
                Dictionary<string, string> headers, string method, bool isWhitelisted)
        {
            this.AllowStore = allowStore; this.ForceValidation = forceValidation;
            this.MergeHeaders = mergeHeaders; this.CacheHeaders = headers;
            this.Method = method;
            this.IsWhitelisted = isWhitelisted;
        }
    }

    /// <summary>
    /// Defines a set of actions relative to the HTTP headers
    /// (check for cache policies, validate resource cleanliness etc.)
    /// </summary>
    public class MessageInspector
    {
        /// <summary>
        /// Monday comes first, so HttpDateToString shifts DayOfWeek (Sunday = 0) down by one.
        /// </summary>
        static readonly List<string> SHORT_WEKDAYS = new List<string>{ "Mon", "Tue", "Wed", "Thu", "Fri", "Sat", "Sun"};
        static readonly List<string> LONG_WEEKDAYS = new List<string> { "Monday", "Tuesday", "Wednesday", "Thursday", "Friday", "Saturday", "Sunday" };
        static readonly List<string> MONTHS = new List<string> { "Jan", "Feb", "Mar", "Apr", "May", "Jun", "Jul", "Aug", "Sep", "Oct", "Nov", "Dec" };
        static readonly List<char> DIGITS = new List<char> { '0', '1', '2', '3', '4', '5', '6', '7', '8', '9' };
        
        // parses a HTTP date header value string, returns false if it fails
        public static bool ParseDateFromHttpHeader(string dateHeaderValue, out DateTime parsedDate)
        {
            // Dates with too few parts, a bad month or a non-GMT zone return false. Bad numbers or
            // missing parts throw and end in the catch, which also returns false.
            try
            {
                //example: "Wed, 24 Nov 2010 20:34:35 GMT"
                //could also be like 'Sun, 06-Nov-94 08:49:37 GMT' or 'Sunday, 06-Nov-94 08:49:37 GMT' or 'Sun Nov  6 08:49:37 1994'
                string[] split = dateHeaderValue.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                // Ticks 0 equals DateTime.MinValue.Ticks, so callers see the same sentinel on
                // format failures and on exceptions.
                parsedDate = new DateTime(0, DateTimeKind.Utc);

                // The format is picked by the length of the first token: 4 ("Wed,") is day month
                // year, more than 4 ("Sunday,") is the dashed date, and 3 ("Sun") is the asctime
                // order.
                if (split.Length < 4)
                    return false;

                //Check if the 'Mon, 31 Oct 2011' type is the case (RFC 2616, RFC 1123)
                if (split[0].Length == 4)
                {
                    // "Wed, 24 Nov 2010 20:34:35 GMT" is 29 characters. The zone token is not
                    // checked in this branch.
                    if (dateHeaderValue.Length < 25)
                        return false;

                    int day = int.Parse(split[1]);
                    int month = MONTHS.IndexOf(split[2]);
                    if (month == -1) return false;
                    month++;
                    int year = int.Parse(split[3]);

                    string[] timeElements = split[4].Split(':');
                    if (timeElements.Length != 3) return false;
                    int hour = int.Parse(timeElements[0]);
                    int min = int.Parse(timeElements[1]);
                    int sec = int.Parse(timeElements[2]);

                    //create the DateTime object
                    parsedDate = new DateTime(year, month, day, hour, min, sec, DateTimeKind.Utc);
                //Checking if it is of 'Sun, 06-Nov-94 08:49:37 GMT' or 'Sunday' type (RFC  1036)
                }else if (split[0].Length > 4 )
                {
                    string[] dateElements = split[1].Split('-');
                    if (dateElements.Length != 3) return false;
                    int day = int.Parse(dateElements[0]);
                    int month = MONTHS.IndexOf(dateElements[1]);
                    if (month == -1) return false;
                    month++;
                    int year = int.Parse(dateElements[2]);
                    //a two-digit year is the one no more than 50 years ahead (RFC 2616 19.3)
                    if (dateElements[2].Length == 2) year += (DateTime.UtcNow.Year + 50 - year) / 100 * 100;

                    string[] timeElements = split[2].Split(':');
                    if (timeElements.Length != 3) return false;
                    int hour = int.Parse(timeElements[0]);
                    int min = int.Parse(timeElements[1]);
                    int sec = int.Parse(timeElements[2]);

                    if (!split[3].Equals("GMT"))
                        return false;
                    //create the DateTime object
                    parsedDate = new DateTime(year, month, day, hour, min, sec, DateTimeKind.Utc);
                //Its the asctime() type
                }else if (split[0].Length == 3)
                {
                    // In asctime order the month comes first, then day, time and year.
                    int month = MONTHS.IndexOf( split[1] );
                    if (month == -1) return false;
                    month++;
                    int day = int.Parse(split[2]);
                    int year = int.Parse(split[4]);

                    string[] timeElements = split[3].Split(':');
                    if (timeElements.Length != 3) return false;
                    int hour = int.Parse(timeElements[0]);
                    int min = int.Parse(timeElements[1]);
                    int sec = int.Parse(timeElements[2]);

                    parsedDate = new DateTime(year, month, day, hour, min, sec, DateTimeKind.Utc);
                }
                else
                    return false;

                // Every branch builds UTC; the result is local so callers can compare it with
                // DateTime.Now.
                parsedDate = parsedDate.ToLocalTime();
                return true;

            }
            catch (Exception e)
            {
                Log.DebugFormat("MessageInspector","Error: {0}\r\n{1}", e.Message, e.StackTrace);
                parsedDate = DateTime.MinValue;
                return false;
            }
        }

        //returns a string of type 'Sun, 06 Nov 1994 08:49:37 GMT'
        public static string HttpDateToString(DateTime date)
        {
            // ToUniversalTime treats an Unspecified kind as local. Example: a Sunday gives
            // DayOfWeek 0, then -1, then 6, which is "Sun".
            DateTime gmt = date.ToUniversalTime();
            int dayOfWeek = (int)gmt.DayOfWeek - 1;
            if (dayOfWeek == -1) dayOfWeek = 6;
            string month = MONTHS[gmt.Month - 1];

            string result = string.Format("{0}, {1} {2} {3} {4}:{5}:{6} GMT",
                    SHORT_WEKDAYS[dayOfWeek],
                    StandardTwoDigits(gmt.Day),
                     month, gmt.Year,
                     StandardTwoDigits(gmt.Hour),
                     StandardTwoDigits( gmt.Minute), StandardTwoDigits(gmt.Second));

            return result;
        }

        // important: RFC 2616 still specifies that 
        // Cache-control: something
        // must be obeyed, even if there are specific cahce directives, like for example the 
        // remaing freshness == 0, so a new resource will be fetched at each new request be the user,
        // during the revalidation, the nr. of requests ill be the same at the server, but the resource
        // will not be cached by the client and it will not overflow the caching mechanisms with useless data
        // and it encapsulates the logic behind the system
        public static bool IsResponseCacheble(int httpResponseStatus, Dictionary<string, string> headers,
                                                        RequestCachability requestOptions)
        {
            //caching request has tahigher priority
            if (headers == null || headers.Count == 0)
                return false;
            // Only GET, HEAD, POST, PUT and DELETE set any flag, so other methods are never
            // cacheable. Whitelisted requests are never stored.
            if (!requestOptions.AllowStore && !requestOptions.ForceValidation && requestOptions.MergeHeaders == false)
                return false;
            if (requestOptions.IsWhitelisted)
                return false;
                    //If all the HTTP requests on responses have the default cacheability, 
                    //then we can say that the resource should be fetched (or the cached resource should be validated) 
                    //at each and every HTTP call.

            //response status check
            ushort[] CACHABLE_RESPONSE_CODES = new ushort[]{200, 203, 206, 300, 301, 410};
            // Other statuses pass only with Expires or a Cache-Control directive from the list
            // below. All responses also need ETag or Last-Modified.
            bool cacheable = false;
            for (int i = 0; i < CACHABLE_RESPONSE_CODES.Length; i++)
            {
                if (CACHABLE_RESPONSE_CODES[i] == httpResponseStatus)
                {
                    cacheable = true;
                    break;
                }
            }
            if (!cacheable)
            {
                bool allowCache = false;
                //check for expire headers
                if (headers.ContainsKey("Expires"))
                    allowCache = true;
                if (headers.ContainsKey("Cache-Control"))
                {
                    string cacheControl = headers["Cache-Control"].ToLower();
                    if (cacheControl.Contains("s-maxage") || cacheControl.Contains("must-revalidate") ||
                        cacheControl.Contains("max-age") || cacheControl.Contains("proxy-revalidate") ||
                        cacheControl.Contains("public"))
                        allowCache = true;
                }
                if (!allowCache)
                    return false;
            }

            //if no cache validation headers are present, the caching mechanism becomes unuseful (from our POV)
            if (headers.ContainsKey("ETag") == false && headers.ContainsKey("Last-Modified") == false)
                return false;
            
            if (headers.ContainsKey("Pragma") && headers["Pragma"].Contains("no-cache") )
                return false;
            if ( headers.ContainsKey("Vary") && headers["Vary"].Contains("*"))
                return false;
            //begin the check
            if ( headers.ContainsKey("Cache-Control") )
            {
                string cacheControl = headers["Cache-Control"].ToLower();
                // "public" allows caching unless no-store is given too.
                if (cacheControl.Contains("public") && !cacheControl.Contains("no-store"))
                    return true;
                if (cacheControl.Contains("no-store"))
                    return false;
                // A bare "private" blocks caching. A value such as private="set-cookie" yields one
                // entry and falls through to true.
                if (cacheControl.Contains("private"))
                {
                    List<string> result;
                    TryGetParamValue(cacheControl, "private", out result);
                    if (result==null || result.Count ==0)
                        return false;
                    // in case of a field name, then the resource should be cached
                }       
            }

            return true;
        }
        
        public static RequestCachability GetRequestCachability(string requestMethod, Dictionary<string, string> headers, string host)
        {
            bool allowStore = false;
            bool forceValidation = false;
            bool mergeHeaders = false;
            // GET sets AllowStore, HEAD sets MergeHeaders, and POST, PUT and DELETE set
            // ForceValidation. The method is stored as given, not upper-cased.
            if (requestMethod.ToUpper().Equals("GET")) 
                allowStore = true;
            if (requestMethod.ToUpper().Equals("POST")) 
                forceValidation = true;
            if (requestMethod.ToUpper().Equals("HEAD")) 
                mergeHeaders = true;

            string method = requestMethod.ToUpper();
            if (method.Equals("POST") || method.Equals("PUT") || method.Equals("DELETE"))
                forceValidation = true;

            //define copy of headers with case insensitive comparer
            Dictionary<string, string> caseInsensitiveCopy = new Dictionary<string, string> (headers, StringComparer.OrdinalIgnoreCase);

            // whitelisting
            bool isWhitelisted = false;
            // With no CacheSocket instance, nothing is whitelisted.
            if (CacheSocket.GetInstance() != null)
            {
                if (HasMatchInList(CacheSocket.GetInstance().Options.Whitelist, host))
                    isWhitelisted = true;
                // The URL is tried only when the host did not match. This lookup uses the caller's
                // dictionary and its comparer, not the case-insensitive copy.
                if (headers.ContainsKey("URL") && !isWhitelisted)
                {
                    string url = headers["URL"];
                    isWhitelisted = HasMatchInList(CacheSocket.GetInstance().Options.Whitelist, url);
                }
            }
            return new RequestCachability(allowStore, forceValidation, mergeHeaders, caseInsensitiveCopy, requestMethod, isWhitelisted);
        }

        /// <summary>
        /// The first matching pattern wins; an empty list gives false.
        /// </summary>
        protected static bool HasMatchInList(List<string> patternList, string value)
        {
            foreach (string pattern in patternList)
            {
                if (IsMattching(pattern, value))
                    return true;
            }
            return false;            
        }

        protected static bool IsMattching(string pattern, string value)
        {
            // A new Regex is compiled on every call.
            Regex re = new Regex(pattern);
            Match m = re.Match(value);
            // The match must span the whole value. Example: pattern "a" on "ba" finds a match of
            // length 1, not 2, so false.
            return(m!=null && m.Success && m.Length == value.Length);
        }

        /// <summary>
        /// Transforms a list by calling TransformSimpleFilterToRegex for each element
        /// </summary>
        /// <param name="filterList"></param>
        /// <returns></returns>
        public static List<string> TransformListInRegexes(List<string> filterList)
        {
            // Output keeps input order, one regex per filter.
            List<string> result = new List<string>();
            for (int i = 0; i < filterList.Count; i++)
                result.Add(TransformSimpleFilterToRegex(filterList[i]));
            return result;
        }

        /// <summary>
        /// Method being used to transform simple refex path strings to a prorper .Net compatible regex format.
        /// For example "/master/content/[a-z_]+/current/" gets to "/master/content/([a-z_])+/current/".
        /// It also support wildcards character, like (*, #, ?) that are going to be transformed in 
        /// proper Regex tokens.
        /// ? will become ., if one occurence is found, 
        ///     .{1}  if two are found
        ///     .{2} if three are found and so on
        /// the .Net framework ofers a similar functionality, in the form of the (.){1,3}, but it becomes unuseable in cases
        /// of more than 3 chaaracters repetetions
        /// [for example, the pattern /*/en-US/content/???????-?????-abcdef-????????/ will be supported] in order to be used in .Net based
        /// applications
        /// letter # will become \d (Decimal char), and @@ will become \d{2}
        /// * will be transported into .*
        /// 
        /// Note: .* will match anything that has 0 or \infty characters, but this is not available for + repetions
        /// </summary>
        /// <param name="simpleFilter"></param>
        /// <returns></returns>
        protected static string TransformSimpleFilterToRegex(string simpleFilter)
        {
            // '*' runs are grouped first, then '?' and '#'. The groups inserted earlier hold only
            // brackets, the char and digits, so later passes do not touch them.
            string sourceValue = ReplaceCharWithGroups(simpleFilter, '*', false);
            sourceValue = ReplaceCharWithGroups(sourceValue, '?', true);
            sourceValue = ReplaceCharWithGroups(sourceValue, '#', true);

            //no replacing is done, so we does not have a 'X' value
            if (simpleFilter.Equals(sourceValue))
            {
                // A filter with no wildcard is returned as is, so '.', '?' and brackets keep their
                // regex meaning.
                return simpleFilter;
            }

            bool mapping = false;
            StringBuilder targetValue = new StringBuilder();
            StringBuilder result = new StringBuilder();

            for (int i = 0; i < sourceValue.Length; i++)
            {
                if (mapping == true)
                {
                    // Every [...] group goes through GetRegexValue, including character classes
                    // from the original filter. Example: "/a/??/#" becomes "/a/[?2]/[#1]" and then
                    // "/a/.{2}/\d{1}".
                    if (sourceValue[i] == ']')
                    {
                        result.Append(GetRegexValue(targetValue.ToString()));
                        targetValue.Remove(0, targetValue.Length);
                        mapping = false;
                        continue;
                    }

                    targetValue.Append(sourceValue[i]);
                    continue;
                }
                else
                    if (sourceValue[i] == '[')
                    {
                        targetValue.Remove(0, targetValue.Length);
                        mapping = true;
                        continue;
                    }

                // '?' and '.' have also regex functionleties, so they needs to be defended
                // '+' is for escaping in case it is part of the URI
                // '\' is for defensing from \, *, # characters, that does not mean anything special from a regex POV
                if (sourceValue[i] == '?' || sourceValue[i] == '.' || sourceValue[i] == '+' || sourceValue[i] == '\\')
                    result.Append("\\");
                // Outside groups, '?', '.', '+' and '\' are escaped first so they match literally.
                result.Append(sourceValue[i]);
            }
            return result.ToString();
        }

        /// <summary>
        /// Example: "a???b" with '?' and insertNo true gives "a[?3]b"; "a**b" with '*' and false
        /// gives "a[*]b".
        /// </summary>
        protected static string ReplaceCharWithGroups(string source, char targetChar, bool insertNo)
        {
            //tries to convert chars like ? to a recursive group representation, in the form '[*]', meaning any string,
            //'[#]' meaning a number representation, and [?] meaning any possible string
            //inside the brackets, we can also put a quantifier, like for example 
            //[?3] wich means any three chars that are in the range of letters, numbers and some other symbols
            string sourceValue = source;
            int pos = sourceValue.IndexOf(targetChar);
            while (pos >= 0)
            {
                int count = 1;
                while ((pos + count < sourceValue.Length) && sourceValue[pos + count] == targetChar) count++;
                sourceValue = sourceValue.Remove(pos, count);
                //true parameter makes the method to use a quantifier, false does the opposite
                var replaceValue = string.Format("[{0}{1}]", targetChar, insertNo ? count.ToString() : string.Empty);
                sourceValue = sourceValue.Insert(pos, replaceValue);
                // The search resumes past the inserted group, so its own char is not found again.
                pos = sourceValue.IndexOf(targetChar, pos + replaceValue.Length );
            }

            return sourceValue;
        }

        ///<summary>
        /// This method returns the proper regex value, for the templates intermVale
        /// Example:
        /// '*' because it is used alone, will be transformed into .* (0 or inf chars)
        /// '?' becomes .
        /// '?3' becomes .{3}, etc.
        /// any other content, for example 'a-z_', is a character class and becomes ([a-z_])
        /// note: an empty token, '', just returns an empty string
        ///</summary>
        /// <param name="intermValue">The value inside the brackets</param>
        /// <returns>the become string</returns>
        protected static string GetRegexValue(string intermValue)
        {
            // Empty group content gives an empty string, so the group is dropped from the regex.
            if (intermValue.Length > 0)
            {
                if (intermValue[0] == '*')
                    return ".*";
                // The text after the first char is used as the quantifier, e.g. "?12" gives
                // ".{12}".
                string quantifier = intermValue.Substring(1);

                if (intermValue[0] == '?')
                    return "." + ((quantifier.Length > 0) ? string.Format("{{{0}}}", quantifier) : string.Empty);

                if (intermValue[0] == '#')
                    return @"\d" + ((quantifier.Length > 0) ? string.Format("{{{0}}}", quantifier) : string.Empty);

                return string.Format("([{0}])", intermValue);
            }
            return string.Empty;
        }

        public static void BuildResponseFromString(string responseMessage, out byte[] messageData, out int length, out int bodyOffset)
        {
            // ASCII encoding turns non-ASCII chars into '?'.
            messageData = System.Text.ASCIIEncoding.ASCII.GetBytes(responseMessage);
            length = messageData.Length;
            // The body offset equals the length, so the whole message counts as header with an
            // empty body.
            bodyOffset = messageData.Length;
        }

        /// <summary>
        /// The cache consumer may perform a GET using a conditional request to verify that a
        //the stored resource is still valid. If the resource does not have an ETag the method must return true
        //in order to allow the usage of the cached resource
        /// </summary>
        /// <param name="headerValue"></param>
        /// <returns></returns>
        public static bool IfNoneMatch(string etag, string headerValue)
        {
            if (string.IsNullOrEmpty(etag) || string.IsNullOrEmpty(headerValue))
                return true;
            // Only ", " separates tags, so "a,b" stays one token. Tags compare exactly, including
            // quotes and any W/ prefix.
            string[] etagsExpected = headerValue.Split(new string[] { ", " }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string tmpVal in etagsExpected)
            {
                if (tmpVal.Equals(etag))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Returns false only when both dates parse to the same instant. Missing values, an
        /// unparseable header date or a header date in the future return true.
        /// </summary>
        public static bool IfModifiedSince(string lastModified, string headerValue)
        {
            if (string.IsNullOrEmpty(lastModified) || string.IsNullOrEmpty(headerValue))
                return true;
            DateTime expectedLastModified;
            MessageInspector.ParseDateFromHttpHeader(headerValue, out expectedLastModified);
            if ((expectedLastModified.Ticks == DateTime.MinValue.Ticks) ||
                expectedLastModified.Ticks > DateTime.Now.Ticks)
                return true;

            DateTime resourceLastModified;
            MessageInspector.ParseDateFromHttpHeader(lastModified, out resourceLastModified);
            // A Last-Modified that fails to parse becomes MinValue, differs from the header date,
            // and so gives true.
            return (!resourceLastModified.Equals(expectedLastModified));
        }

        /// <summary>
        /// Check if the Vary headers match with the corresponding headers from the request
        /// 
        /// </summary>
        /// <param name="requestHeaders">The request headers</param>
        /// <param name="varyHeaders">The Vary string value from the resource</param>
        /// <returns></returns>
        public static bool AreVaryHeadersMatching(Dictionary<string, string> requestHeaders, Dictionary<string, string> varyHeaders)
        {
            // Only fields present in the request are compared; a Vary field the request lacks is
            // ignored.
            foreach (string field in varyHeaders.Keys)
            {
                if (requestHeaders.ContainsKey(field))
                {
                    string[] values = varyHeaders[field].Split(new char[] {' ', ',' }, StringSplitOptions.RemoveEmptyEntries);
                    string[] requestValues = requestHeaders[field].Split(new char[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries);
                    // Values are split on spaces and commas and compared as sets of equal size,
                    // ignoring order. Example: "gzip, deflate" matches "deflate,gzip".
                    if (values.Length != requestValues.Length)
                        return false;

                    //the Target resource should have the same fields as the resource that is going to be cached
                    List<string> requestHeadersValueSet = new List<string> (requestValues);
                    foreach (string val in values)
                        if (!requestHeadersValueSet.Contains(val))
                            return false;
                }
            }
            return true;
        }

        // ---------------------------------------------------


        //some string modification methods
        internal static bool TryGetParamValue(string headerValue, string paramName, out List<string> paramValues)
        {
            // Returns true whenever paramName occurs anywhere as a substring, even if no segment
            // starts with it. The list can then be empty.
            int paramPos = headerValue.IndexOf(paramName);
            paramValues = null;
            if (paramPos == -1)
                return false;
            paramValues = new List<string>();
            // Splitting on spaces means "max-age = 60" yields a bare "max-age" with no value.
            string[] split = headerValue.Split(new char[] { ',', ' ' }, System.StringSplitOptions.RemoveEmptyEntries);
            foreach (string segment in split)
            {
                if (segment.StartsWith(paramName))
                {
                    string value = string.Empty;
                    // The value is the text after the first '='; a segment starting with '=' gives
                    // none.
                    int valueStart = segment.IndexOf("=");
                    if (valueStart > 0)
                        value = segment.Substring(valueStart + 1);
                    if (string.IsNullOrEmpty(value) == false)
                        paramValues.Add(value);
                }
            }
            return true;
        }

        //some string modification methods
        internal static bool TryGetParamValue(string headerValue, string paramName, out int paramValue)
        {
            paramValue = 0;
            List<string> paramValues;
            // Needs exactly one value that parses as int. "max-age=3600" gives 3600, while
            // "max-age=60, max-age=70" gives false.
            if (TryGetParamValue(headerValue, paramName, out paramValues) && paramValues != null && paramValues.Count == 1
                    && Int32.TryParse(paramValues[0], out paramValue))
                return true;
            return false;
        }

        internal static bool BuildConditionalRequest(EntityBase resource, Dictionary<string, string> requestHeaders,
            ref byte[] reqData, ref int dataLength)
        {
            //remove all If-* headers if any, and add the new ones
            Dictionary<string, string> copyHeader = new Dictionary<string, string>(requestHeaders, StringComparer.OrdinalIgnoreCase);
            // The client's own If-* headers are removed, so only the cached resource's validators
            // are sent. This also keeps the Adds below from hitting an existing key.
            List<string> ifHeaders = new List<string>();
            ifHeaders.Add("If-None-Match");
            ifHeaders.Add("If-Modified-Since");
            ifHeaders.Add("If-Match");
            ifHeaders.Add("If-Unmodified-Since");
            ifHeaders.Add("If-Range");
            foreach (string header in ifHeaders)
                if (copyHeader.ContainsKey(header))
                    copyHeader.Remove(header);

            bool caseFound = false;
            if (resource.Headers.ContainsKey("ETag"))
            {
                copyHeader.Add("If-None-Match", resource.Headers["ETag"]);
                caseFound = true;
            }
            if (resource.Headers.ContainsKey("Last-Modified"))
            {
                copyHeader.Add("If-Modified-Since", resource.Headers["Last-Modified"]);
                caseFound = true;
            }
            // Without ETag or Last-Modified, returns false and leaves reqData untouched.
            if (caseFound == false)
                return false;
            StringBuilder sb = new StringBuilder();
            string host;
            Helper.CalculateRelativePath(resource.Key, out host);
            sb.AppendFormat("GET {0} HTTP/1.1\r\n", resource.Key);
            // The case-insensitive copy means "host" in any casing is replaced, not duplicated.
            if (copyHeader.ContainsKey("Host"))
                copyHeader["Host"] = host;
            else
                copyHeader.Add("Host", host);
            foreach (string key in copyHeader.Keys)
                sb.AppendFormat("{0}: {1}\r\n", key, copyHeader[key]);
            sb.Append("\r\n");

            reqData = System.Text.ASCIIEncoding.ASCII.GetBytes(sb.ToString());
            dataLength = reqData.Length;
            return true;
        }

        internal static bool BuildNonConditionalRequest(string key, Dictionary<string, string> requestHeaders,
            ref byte[] reqData, ref int dataLength)
        {
            //remove all If-* headers if any, and add the new ones
            Dictionary<string, string> copyHeader = new Dictionary<string, string>(requestHeaders, StringComparer.OrdinalIgnoreCase);
            // The case-insensitive copy means If-* and Host headers in any casing are removed or
            // replaced, not duplicated.
            List<string> ifHeaders = new List<string>();
            ifHeaders.Add("If-None-Match");
            ifHeaders.Add("If-Modified-Since");
            ifHeaders.Add("If-Match");
            ifHeaders.Add("If-Unmodified-Since");
            ifHeaders.Add("If-Range");
            foreach (string header in ifHeaders)
                if (copyHeader.ContainsKey(header))
                    copyHeader.Remove(header);

            StringBuilder sb = new StringBuilder();
            string host;
            Helper.CalculateRelativePath(key, out host);
            sb.AppendFormat("GET {0} HTTP/1.1\r\n", key);
            copyHeader["Host"] = host;
            foreach (string k in copyHeader.Keys)
                sb.AppendFormat("{0}: {1}\r\n", k, copyHeader[k]);
            sb.Append("\r\n");

            reqData = System.Text.ASCIIEncoding.ASCII.GetBytes(sb.ToString());
            dataLength = reqData.Length;
            return true;
        }

        internal static int CalculateResourceAge(EntityBase resource, DateTime requestTime)
        {
            //initial value
            DateTime now = DateTime.Now;
            // With a Date header that parses, its value replaces IssueDate.
            DateTime dateValue = resource.IssueDate;
            DateTime headerDate;
            if (resource.Headers.ContainsKey("Date") && ParseDateFromHttpHeader(resource.Headers["Date"], out headerDate))
                dateValue = headerDate;
            // -1 stands for "no Age header", so the max below picks the apparent age.
            int age = -1;
            //apparent_age = max(0, response_time - date_value), at most the maximum int
            int apparent_age = (int)Math.Min((now - dateValue).TotalSeconds, Int32.MaxValue);
            if (apparent_age < 0)
                apparent_age = 0;
            if (resource.Headers.ContainsKey("Age") && !int.TryParse(resource.Headers["Age"], out age))
            {
                //if the server provided a bad age, thant we will invalidate the resource, by setting an age that is the maxium possible
                //value and it means for sure the resource is too old and has to be FETCHED from the server
                age = Int32.MaxValue;
                // A bad Age is also written back into the resource headers.
                resource.Headers["Age"] = age.ToString();
            }
            int corrected_received_age = apparent_age > age ? apparent_age : age;
            int response_delay = (int)(resource.ResponseTime - requestTime).TotalSeconds;
            long corrected_initial_age = (long)corrected_received_age + response_delay;
            int resident_time = (int)(now - resource.ResponseTime).TotalSeconds;
            // Example: now - date = 100, Age = 30, response - request = 2, now - response = 90.
            // Corrected age 100, plus 2, plus 90, gives 192 seconds. The sum stops at the maximum
            // int, so a bad Age stays the oldest possible.
            long current_age = corrected_initial_age + resident_time;
            return (int)Math.Min(current_age, Int32.MaxValue);
        }

        internal static int CalculateFreshness(EntityBase resource)
        {
            if (resource.Headers.ContainsKey("Cache-Control"))
            {
                //s-maxage has priority
                string value = resource.Headers["Cache-Control"].ToLower();
                int resultInt;
                // s-maxage is checked before max-age; the value was lower-cased so directive case
                // does not matter.
                if (TryGetParamValue(value, "s-maxage", out resultInt))
                    return resultInt;

                if (TryGetParamValue(value, "max-age", out resultInt))
                    return resultInt;
            }

            DateTime expireDate;
            DateTime dateValue;
            if (resource.Headers.ContainsKey("Expires") && resource.Headers.ContainsKey("Date")
                    && ParseDateFromHttpHeader(resource.Headers["Expires"], out expireDate) &&
                    ParseDateFromHttpHeader(resource.Headers["Date"], out dateValue))
            {
                // Example: Date 10:00:00, Expires 10:05:00 gives 300. Expires before Date gives a
                // negative value.
                return (int)(expireDate - dateValue).TotalSeconds;
            }

            // 0 when no directive or usable date pair applies.
            return 0;
        }

        /// <summary>
        /// reterns error in case it does not find a proper status in the http response
        /// </summary>
        /// <param name="firstLine"></param>
        /// <returns></returns>
        internal static int GetHttp11ResponseStatus(string firstLine)
        {
            // "HTTP/1.1 304 Not Modified" gives 304; a missing or non-numeric code gives 0.
            string[] statusSplit = firstLine.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (statusSplit.Length >= 2)
            {
                int statusCode = 0;
                if (Int32.TryParse(statusSplit[1], out statusCode))
                    return statusCode;
            }
            return 0;
        }

        internal static string AssembleHeaders(Dictionary<string, string> headers)
        {
            StringBuilder sb = new StringBuilder();
            foreach (string key in headers.Keys)
            {
                string value = headers[key];
                // for duplicated header stuff
                if (value.Contains(ResourceCreator.HEADER_VALUE_INTERNAL_SEPARATOR))
                {
                    // Joined values become repeated header lines and empty pieces are dropped. No
                    // blank line ends the block.
                    string[] complexValues = value.Split(new string[] { ResourceCreator.HEADER_VALUE_INTERNAL_SEPARATOR },
                                                            StringSplitOptions.RemoveEmptyEntries);
                    foreach (string subVal in complexValues)
                        sb.AppendFormat("{0}: {1}\r\n", key, subVal);
                }
                else
                    sb.AppendFormat("{0}: {1}\r\n", key, value);
            }
            return sb.ToString();
        }

        internal static bool IsConditionalRequest(Dictionary<string, string> requestHeaders)
        {
            // Key matching follows the dictionary's own comparer.
            if (requestHeaders == null)
                return false;
            if (requestHeaders.ContainsKey("If-None-Match") || requestHeaders.ContainsKey("If-Modified-Since") ||
                requestHeaders.ContainsKey("If-Range") || requestHeaders.ContainsKey("If-Unmodified-Since")
                || requestHeaders.ContainsKey("If-Match"))
                return true;
            return false;
        }

        internal static bool IsLastModifStrongValidator(Dictionary<string, string> targetHeaders)
        {
            DateTime lm;
            DateTime date;
            if (targetHeaders.ContainsKey("Date") && targetHeaders.ContainsKey("Last-Modified") &&
                    ParseDateFromHttpHeader(targetHeaders["Date"], out date) &&
                    ParseDateFromHttpHeader(targetHeaders["Last-Modified"], out lm))
            {
                double timespan = (date - lm).TotalSeconds;
                // Strong only when Last-Modified is more than 60 s before Date. Exactly 60 gives
                // false; 61 gives true.
                if (timespan > 60)
                    return true;
            }
            return false;
        }


        // ######################  PRIVATE STUFF

        private static string StandardTwoDigits(int value)
        {
            // Example: 7 gives "07".
            if (value < 10)
                return "0" + value.ToString();
            return value.ToString();
        }

        private static List<string> GetFieldNamesForCacheDirective(string cacheControlValue, string cacheDirective)
        {
            if (!cacheControlValue.Contains(cacheDirective))
                return null;
            List<string> fieldNames = new List<string>();
            int startIndex = 0;
            int index = cacheControlValue.IndexOf(cacheDirective, startIndex);

            while (index >= 0)
            {
                int nextComa = cacheControlValue.IndexOf(',', index);
                if (nextComa == -1)
                    break;
                if (nextComa > index + cacheDirective.Length)
                {
                    int start = index + cacheDirective.Length + 1;
                    string val = cacheControlValue.Substring(start, nextComa - start);
                    if (!string.IsNullOrEmpty(val))
                        fieldNames.Add(val);
                }
                startIndex = nextComa + 2;
                if (startIndex >= cacheControlValue.Length) //we reached the end
                    break;
                index = cacheControlValue.IndexOf(cacheDirective, startIndex);
            }
            return fieldNames;
        }

    }
}
