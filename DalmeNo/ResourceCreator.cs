/*
 * Builds a cacheable resource from a raw HTTP message that arrives in pieces. AddData appends the
 * bytes and retries header parsing until the blank line is found. TryParseHeaders then picks how
 * the end of the body is detected: a ChunkParser for chunked bodies, an exact-size buffer for
 * Content-Length (or an InputChunker above its byte limit), or the socket closing. PrepareHeaders
 * strips hop-by-hop and listed Cache-Control headers once per parse. When DataCompleted holds, or
 * after ProcesSocketClose for close-delimited bodies, BuildInfo packages the headers and body into
 * a ResourceInfo; Terminate releases everything.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace DalmeNo
{
  internal class ResourceCreator
  {
    /// <summary>
    /// Joins the values of repeated header lines in BreakdownHTTPMessage.
    /// </summary>
    public static String HEADER_VALUE_INTERNAL_SEPARATOR = "^!";

    /// <summary>
    /// Canonical spellings; NormalizeHeaderNames rewrites a received name to one of these when it
    /// matches ignoring case.
    /// </summary>
    public static String[] HEADER_NAMES = new String[] { "Cache-Control", "Connection", "Date", "Pragma", "Trailer",
                                                         "Transfer-Encoding", "Upgrade", "Via", "Warning",
                                                         "Accept", "Accept-Charset", "Accept-Encoding",
                                                         "Accept-Language", "Authorization", "Expect", "From", "Host",
                                                         "If-Match", "If-Modified-Since", "If-None-Match", "If-Range",
                                                         "If-Unmodified-Since", "Max-Forwards", "Proxy-Authorization", 
                                                         "Range", "Referer", "TE", "User-Agent", "Accept-Ranges", "Age",
                                                         "ETag", "Location", "Proxy-Authenticate", "Retry-After", "Server",
                                                         "Vary", "WWW-Authenticate", "Allow", "Content-Encoding",
                                                         "Content-Language", "Content-Length", "Content-Location", "Content-MD5",
                                                         "Content-Range", "Content-Type", "Expires", "Last-Modified" };

    // Parsing Data
    private Int64 _httpDataSize = 0;
    bool _headersComplete = false;
    private Dictionary<String, String> _headers;
    /// <summary>
    /// Holds the header bytes followed by the body, with _bodyOffset marking where the body starts
    /// and _receivedData counting filled bytes. When an InputChunker takes the body, this buffer
    /// only holds what arrived up to header parsing.
    /// </summary>
    private Byte[] _httpData = null;
    private Int32 _receivedData;

    private Int32 _bodyOffset = 0;

    /// <summary>
    /// Set for chunked bodies; BuildInfo later swaps its decoded bytes into _httpData.
    /// </summary>
    ChunkParser _chunkAssembler = null;
    /// <summary>
    /// Set when Content-Length exceeds InputChunker.BYTE_LIMIT, and the body then goes there
    /// instead of into memory.
    /// </summary>
    InputChunker _inputOrganizer = null;

    public String Key;
    /// <summary>
    /// Chunked and large bodies are finished when their helper says so. Otherwise the headers must
    /// be parsed and the buffer full. HeadersComplete is read before _WaitForSocketClose because it
    /// runs PrepareHeaders, which sets that flag, so a close-delimited body stays incomplete until
    /// ProcesSocketClose.
    /// </summary>
    public Boolean DataCompleted
    {
      get
      {
        if (_chunkAssembler != null)
          return _chunkAssembler.ReadFinished;
        else if (_inputOrganizer != null)
          return _inputOrganizer.ReadFinished;
        else
          return _httpData != null && HeadersComplete && !_WaitForSocketClose && _receivedData == _httpData.Length;
      }
    }

    public Boolean IsDataLarge
    {
      get { return _inputOrganizer != null; }
    }

    private String _firstLine;
    public String FirstLine
    {
      get { return _firstLine; }
    }

    /// <summary>
    /// Reading this runs PrepareHeaders, so it also strips headers and may set _WaitForSocketClose.
    /// </summary>
    internal Boolean HeadersComplete 
    {
      get
      {
        PrepareHeaders();
        return _headersComplete;
      }
    }

    /// <summary>
    /// The status line is always 200 OK, whatever status was received; returns null until the
    /// headers are parsed.
    /// </summary>
    internal Byte[] HeaderData 
    {
      get
      {
        PrepareHeaders();

        if (_headersComplete && _headers != null)
        {
          StringBuilder headerString = new StringBuilder("HTTP/1.1 200 OK\r\n");

          headerString.AppendFormat("{0}\r\n", MessageInspector.AssembleHeaders(_headers));

          return Encoding.ASCII.GetBytes(headerString.ToString());
        }
        else
          return null;
      }
    }
      

    internal Dictionary<String, String> Headers
    {
      get 
      {
        PrepareHeaders();
        return this._headers;
      }
    }

    /// <summary>
    /// Reset after each successful parse so that the new header dictionary is filtered too.
    /// </summary>
    Boolean _HeadersPrepared = false;
    /// <summary>
    /// Once set, AddData ignores input and reports completion.
    /// </summary>
    Boolean _Terminated = false;

    Boolean _WaitForSocketClose = false;

    /// <summary>
    /// Starts with an empty case-insensitive dictionary so PrepareHeaders can run before any data
    /// arrives.
    /// </summary>
    public ResourceCreator(String key)
    {
      this.Key = key;
      this._httpDataSize = 0;

      this._headers = new Dictionary<String, String>(StringComparer.OrdinalIgnoreCase);

      this._receivedData = 0;
    }

    /// <summary>
    /// Call when the connection closes. For a close-delimited response, clears the wait flag and
    /// builds the resource from what arrived; otherwise returns null. BuildInfo can still return
    /// null if the headers never completed.
    /// </summary>
    public ResourceInfo ProcesSocketClose()
    {
      // If no more data on the request, process that barrige,
      // Note: That's the case when the Content Data is nor Chunked, or
      //       When httpDataSize is not specified
      if (_WaitForSocketClose)
      {
        _WaitForSocketClose = false;
        return BuildInfo();
      }

      return null;
    }

    /// <summary>
    /// Idempotent; drops the buffers and headers and frees the InputChunker's resources.
    /// </summary>
    public void Terminate()
    {
      if (_Terminated)
        return;
        
      this._Terminated = true;
      this._httpDataSize = 0;
      this._headersComplete = false;
      if (this._headers != null)
      {
        this._headers.Clear();
        this._headers = null;
      }
      this._httpData = null;
      this._bodyOffset = 0;
      this._chunkAssembler = null;
      this._receivedData = 0;

      if (_inputOrganizer != null)
      {
        _inputOrganizer.ClearResources();
        _inputOrganizer = null;
      }

    }

    /// <summary>
    /// Feeds the next piece and returns DataCompleted; a null or empty piece marks the end of
    /// input.
    /// </summary>
    public Boolean AddData(Byte[] data, Int32 dataLen)
    {
      if (DataCompleted || _Terminated)
        return true;

      Log.InfoFormat("ResourceCreator", "Process data {0} bytes. Total: {1}", dataLen, _httpData == null ? 0 : _receivedData);

      // Mark Complete if No more Data is expected
      if (dataLen <= 0 || data == null)
      {
        // With no more input the body is whatever follows the headers, and that length becomes
        // Content-Length when none was sent.
        _httpDataSize = (_httpData != null ? _httpData.Length - _bodyOffset : 0);
        if (!_headers.ContainsKey("Content-Length"))
          _headers.Add("Content-Length", _httpDataSize.ToString());

        return DataCompleted;
      }

      // Assembling the Data
      if (_httpData == null)
      {
        // The first piece is copied whole, before anything is known about the headers.
        _httpData = new Byte[dataLen];
        Array.Copy(data, _httpData, dataLen);
        _receivedData = dataLen;
      }
      else
      {
        // Adding data to InputChunker
        if (_inputOrganizer == null)
        {
          // When Header was already parsed and when _httpDataSize is known (body offset + data Size),
          // from Content-Length even where the socket close is awaited
          if (_headersComplete && _httpDataSize > 0 && (!_WaitForSocketClose || _headers.ContainsKey("Content-Length")))
          {
            // Known length: the buffer is sized once to headers plus body (100 header bytes and
            // Content-Length 10 give 110), and later pieces are copied in place.
            if (_httpData.Length != _httpDataSize + _bodyOffset)
            {
              // When it's receiving a lot of little Chunks of data - it resize the array too much
              // It's better we have an extra array on store
              _receivedData = _httpData.Length;
              Array.Resize(ref _httpData, (Int32)_httpDataSize + _bodyOffset);
            }
            // Bytes beyond the declared length are dropped: with 105 of 110 bytes filled, an
            // 8-byte piece is cut to 5.
            if (dataLen > _httpData.Length - _receivedData)
              dataLen = Math.Max(0, _httpData.Length - _receivedData);
            Array.Copy(data, 0, _httpData, _receivedData, dataLen);

            //HttpDataSize = Len of Body
            //_httpData.Length = bodyOffset + httpData
          }
          else
          {
            // Length unknown yet (headers incomplete, or close-delimited without Content-Length), so
            // the buffer grows by each chunk.
            Int32 lastDataSize = _httpData.Length;

            //HttpDataSize = Len of (Headers + Body)
            Array.Resize<Byte>(ref _httpData, lastDataSize + dataLen);
            Array.Copy(data, 0, _httpData, lastDataSize, dataLen);

            // For a close-delimited body, the running size includes each appended piece.
            if (_WaitForSocketClose)
              _httpDataSize += dataLen;
          }
        }

        // Counts bytes even when the body goes to the InputChunker and _httpData is not extended.
        _receivedData += dataLen;
      }

      // Marks that this call tried to parse. If the parse succeeded, the body bytes that arrived
      // with the headers are passed on from the buffer once; on later calls each new piece is
      // passed on directly.
      Boolean headerParsed = false;
      if (!_headersComplete)
      {
        TryParseHeaders(_httpData, _receivedData);
        headerParsed = true;
      }

      if (_headersComplete)
      {
        if (_chunkAssembler != null)
        {
          if (headerParsed)
          {
            Byte[] bodyData = new Byte[_receivedData - _bodyOffset];
            Array.Copy(_httpData, _bodyOffset, bodyData, 0, bodyData.Length);
            _chunkAssembler.AddData(bodyData, bodyData.Length);
          }
          else
            _chunkAssembler.AddData(data, dataLen);
        }

        if (_inputOrganizer != null)
        {
          if (headerParsed)
          {
            Byte[] bodyData = new Byte[_receivedData - _bodyOffset];
            Array.Copy(_httpData, _bodyOffset, bodyData, 0, bodyData.Length);
            _inputOrganizer.PutData(bodyData, bodyData.Length);
          }
          else
            _inputOrganizer.PutData(data, dataLen);
        }
      }

      return DataCompleted;
    }

    public Boolean CopyLargeData(String destinationFile)
    {
      return _inputOrganizer != null && _inputOrganizer.CopyCompleteData(destinationFile);
    }


    /// <summary>
    /// On failure only the headers are emptied, and the next AddData retries with more bytes.
    /// </summary>
    private void TryParseHeaders(Byte[] httpData, Int32 dataLen)
    {
      String rawHeaders;
      Byte[] bodyStart;

      if (BreakdownHTTPMessage(httpData,
                               dataLen,
                               out _firstLine,
                               out _headers,
                               out rawHeaders,
                               out bodyStart))
      {
        _headersComplete = true;
        // Run to prepare headers again
        _HeadersPrepared = false;

        // For example, 120 bytes received with 20 after the blank line give an offset of 100; a
        // null body means the blank line ended the data.
        _bodyOffset = bodyStart == null ? dataLen : dataLen - bodyStart.Length;
        _httpDataSize = 0;

        // Check if message have no body (some status code)
        if (_firstLine.StartsWith("HTTP/"))
        {
          String[] components = _firstLine.Split(new Char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
          if (components.Length >= 2)
          {
            Int32 statusCode = Int32.Parse(components[1]);
            // 1xx, 204 and 304 responses have no body, so only bytes already past the headers
            // count and no chunk or length handling is set up. A request line, which does not
            // start with HTTP/, skips this check.
            if ((statusCode >= 100 && statusCode < 200) || statusCode == 204 || statusCode == 304)
            {
              _httpDataSize = bodyStart == null ? 0 : bodyStart.Length;
              return;
            }
          }
        }

        // Cheking _httpData Header
        if (_headers.ContainsKey("Transfer-Encoding") && _headers["Transfer-Encoding"].Contains("chunked"))
        {
          // Chunked framing wins over Content-Length; the test is a substring match on the header
          // value.
          _chunkAssembler = new ChunkParser();
          return;
        }
        else if (_headers.ContainsKey("Content-Length"))
        {
          String httpDataSize = _headers["Content-Length"];

          // An unparsable or negative length leaves the size at 0 with no further setup.
          if (!Int64.TryParse(httpDataSize, out _httpDataSize) || _httpDataSize < 0)
          {
            _httpDataSize = 0;
            return;
          }

          if (_httpDataSize > InputChunker.BYTE_LIMIT)
          {
            _inputOrganizer = new InputChunker(_httpDataSize);
            return;
          }

          // For small bodies the buffer is cut or grown to headers plus body, which drops extra
          // bytes already received: offset 100, length 10 and 115 received give a 110-byte buffer
          // and 110 received.
          Array.Resize<Byte>(ref _httpData, (Int32)_httpDataSize + _bodyOffset);
          if (_receivedData > _httpData.Length)
            _receivedData = _httpData.Length;
        }
        else
        {
          // With no length and no chunking, the body is what has arrived so far. Unless Connection
          // close set _WaitForSocketClose, DataCompleted is already true, because the buffer
          // length equals the received count.
          _httpDataSize = bodyStart == null ? 0 : bodyStart.Length;
        }
      }
      else
      {
        this._headers.Clear();
        this._headersComplete = false;
      }
    }

    /// <summary>
    /// Returns null until DataCompleted holds. The result shares this creator's header dictionary.
    /// For a large body, Data is left unset and only Size is filled; the content is fetched with
    /// CopyLargeData.
    /// </summary>
    public ResourceInfo BuildInfo()
    {
      if (!DataCompleted)
        return null;

      Log.Info("ResourceCreator", "Create new resource");

      if (_inputOrganizer != null)
      {
        _inputOrganizer.Terminate();
      }
      // Decoding comes before Size and Data are read, so both reflect the decoded body.
      ProcessChunkedData();

      PrepareHeaders();

      ResourceInfo result = new ResourceInfo();
      result.LastFetched = DateTime.Now;
      result.Headers = this._headers;

      Int64 bodySize = _inputOrganizer == null ? _httpDataSize : _inputOrganizer.Size;

      if (_inputOrganizer == null)
      {
        result.Data = new Byte[bodySize];
        Array.Copy(this._httpData, this._bodyOffset, result.Data, 0, (Int32)bodySize);
        result.DataModified = true;
      }

      result.Size = bodySize;

      return result;
    }

    /// <summary>
    /// Runs once per parsed header set. Connection and Proxy-Connection are read before
    /// ClearHopByHopHeaders removes them, and only the exact lowercase value close counts.
    /// </summary>
    protected void PrepareHeaders()
    {
      if (!this._HeadersPrepared)
      {
        if ( (_headers.ContainsKey("Connection") && _headers["Connection"].Equals("close")) ||
             (_headers.ContainsKey("Proxy-Connection") && _headers["Proxy-Connection"].Equals("close")) )
          _WaitForSocketClose = true;
          
        ClearHopByHopHeaders();
        ClearUncachebleHeaders();

        this._HeadersPrepared = true;
      }
    }

    /// <summary>
    /// Replaces the encoded body in the buffer with the decoded bytes and rewrites the headers so
    /// the stored response reads as a plain Content-Length body. A null result from the parser
    /// leaves everything as it was.
    /// </summary>
    private void ProcessChunkedData()
    {
      if (_chunkAssembler != null)
      {
        Byte[] chunkedDataBody = _chunkAssembler.BuildCompleteData();
        if (chunkedDataBody == null)  return;
        Array.Resize<Byte>(ref _httpData, this._bodyOffset + chunkedDataBody.Length);
        Array.Copy(chunkedDataBody, 0, _httpData, this._bodyOffset, chunkedDataBody.Length);

        _httpDataSize = chunkedDataBody.Length;
        _chunkAssembler = null;

        _headers.Remove("Transfer-Encoding");
        if (_headers.ContainsKey("Content-Length"))
          _headers["Content-Length"] = chunkedDataBody.Length.ToString();
        else
          _headers.Add("Content-Length", chunkedDataBody.Length.ToString());
      }
    }

    /// <summary>
    /// Removes connection-level headers; names match ignoring case through the dictionary's
    /// comparer.
    /// </summary>
    private void ClearHopByHopHeaders()
    {
      if (_headers == null)  return;
      List<String> removedEntries = new List<string>();

      removedEntries.Add("Connection");
      removedEntries.Add("Proxy-Connection");
      removedEntries.Add("Keep-Alive");
      removedEntries.Add("Proxy-Authenticate");
      removedEntries.Add("Proxy-Authorization");
      removedEntries.Add("TE");
      removedEntries.Add("Trailers");
      removedEntries.Add("Transfer-Encoding");
      removedEntries.Add("Upgrade");

      foreach (String entry in removedEntries)
      {
        if (_headers.ContainsKey(entry))
          _headers.Remove(entry);
      }
    }

    /// <summary>
    /// Removes the header names listed after no-cache or private in Cache-Control, but only when
    /// more than one entry comes back. The value is lowercased first; the names still match because
    /// the dictionary ignores case.
    /// </summary>
    private void ClearUncachebleHeaders()
    {
      if (_headers == null)  return;

     // Implement on HTTP 1.1
     if (_headers.ContainsKey("Cache-Control"))
      {
        List<String> headerList;
        String lowercase = _headers["Cache-Control"].ToLower();

        if (MessageInspector.TryGetParamValue(lowercase, "no-cache", out headerList) && headerList != null && headerList.Count > 1)
        {
          foreach (String header in headerList)
          {
            if (!header.Equals("") && _headers.ContainsKey(header))
              _headers.Remove(header);
          }
        }

        if (MessageInspector.TryGetParamValue(lowercase, "private", out headerList) && headerList != null && headerList.Count > 1)
        {
          foreach (String header in headerList)
          {
            if (!header.Equals("") && _headers.ContainsKey(header))
              _headers.Remove(header);
          }
        }
      }
    }

    /// <summary>
    /// Reads the bytes one at a time as characters into the first line, the headers and the
    /// remaining body. Returns true only once the empty line ending the headers is seen, so an
    /// incomplete block returns false and can be retried with more data.
    /// </summary>
    public static Boolean BreakdownHTTPMessage(Byte[] data, Int32 dataLen, out String firstLine, out Dictionary<String, String> headers, out String rawHeaders, out Byte[] messageBody)
    {
      headers = new Dictionary<String, String>(StringComparer.OrdinalIgnoreCase);

      // Lines that are not name: value pairs are stored with their line number as key, such as 2.
      int cur = 1; //Start line 1
      StringBuilder header = new StringBuilder();
      StringBuilder headerValue = new StringBuilder();

      char ch = '\0';

      Boolean isHeaderName = true;
      Boolean isLastLine = false;

      firstLine = "";
      messageBody = null;
      rawHeaders = "";
      try
      {
        for (int i = 0; i < dataLen; i++)
        {
          ch = (char)data[i]; // compare as letters, not numbers


          if (isLastLine)
          {
            messageBody = new byte[dataLen - i];
            Array.ConstrainedCopy(data, i, messageBody, 0, messageBody.Length);
            break;
          }

          if (ch == '\r') //Carriage return may be ignored
            continue;

          if (ch == '\n')
          {
            if (header.Length > 0)
            {
              // A name with an empty value, such as X-A: followed by nothing, is stored under the
              // line number with the name as its value.
              if (headerValue.Length == 0)
                headers.Add(cur.ToString(), header.ToString());
              else
              {
                String header_name = NormalizeHeaderNames(header.ToString());

                if (headers.ContainsKey(header_name))
                {
                  // RFC2616
                  //Multiple message-header fields with the same field-name MAY be present in a
                  //message if and only if the entire field-value for that header field is
                  //defined as a comma-separated list [i.e., #(values)]. It MUST be possible
                  //to combine the multiple header fields into one "field-name: field-value"
                  //pair, without changing the semantics of the message, by appending each
                  //subsequent field-value to the first, each separated by a comma
                  if (!header_name.Equals("Content-Length"))
                  {
                    // Two Vary lines a and b become a^!b; a repeated Content-Length keeps its
                    // first value.
                    headers[header_name] = String.Format("{0}{1}{2}", headers[header_name], HEADER_VALUE_INTERNAL_SEPARATOR, headerValue.ToString());
                  }
                }
                else
                  headers.Add(header_name, headerValue.ToString());
              }
            }
            else if (headerValue.Length > 0)
            {
              // Reached when a space came before any colon and moved the whole line into the
              // value, which is how the status or request line lands in firstLine.
              if (cur == 1)
                firstLine = headerValue.ToString();
              else
                headers.Add(cur.ToString(), headerValue.ToString());
            }
            else
            {
              // rawHeaders keeps every byte up to and including this newline, and the next byte
              // starts the body.
              isLastLine = true;
              rawHeaders = Encoding.ASCII.GetString(data, 0, i + 1);
            }

            cur++;

            header.Length = 0;
            headerValue.Length = 0;
            isHeaderName = true;

            continue;
          }

          if (isHeaderName)
          {
            if (ch == ':')
              isHeaderName = false;
            else
              header.Append(ch);

            // A space before any colon means the text is not a header name: the text so far
            // (already ending in that space) plus one more space moves into the value.
            if (ch == ' ')
            {
              isHeaderName = false;
              headerValue.Append(header.ToString());
              headerValue.Append(ch);
              header.Length = 0;
            }
          }
          else
          {
            // Leading spaces after the colon are skipped; later spaces are kept.
            if (ch != ' ' || headerValue.Length != 0)
              headerValue.Append(ch);
          }
        }

        if (!isLastLine)
          return false;

        return true;
      }
      catch (Exception e)
      {
        // Any exception is logged and treated like incomplete headers.
        Log.InfoFormat("ResourceCreator", "ERROR: unexpected error parsing data {0}, {1}, {2}",
                       e.Message, e.StackTrace, data);
      }

      return false;
    }

    /// <summary>
    /// Linear search ignoring case; unknown names come back unchanged.
    /// </summary>
    protected static String NormalizeHeaderNames(String foundHeaderName)
    {
      for (int i = 0; i < HEADER_NAMES.Length; i++)
      {
        if (HEADER_NAMES[i].Equals(foundHeaderName, StringComparison.InvariantCultureIgnoreCase))
          return HEADER_NAMES[i];
      }

      return foundHeaderName;
    }
  }
}
