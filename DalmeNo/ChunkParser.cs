using System;
using System.Collections.Generic;
using System.Text;
using System.Globalization;

namespace DalmeNo
{
    class ChunkParser
    {
        bool _dataRead = false;
        string _unprocessedData = string.Empty;
        byte[] _collectedData;
        Dictionary<string, string> _trailers;

        public bool ReadFinished
        {
            get { return _dataRead; }
        }

        /// <summary>
        /// Decodes a chunked transfer body received in pieces; returns true once the zero-length
        /// chunk has been read. Incomplete input is kept and parsed again with the next call.
        /// </summary>
        public bool AddData(byte[] data, int dataLength)
        {
            Log.InfoFormat("ChunkParser", "Received {0} bytes", dataLength);
            string currentData = Encoding.GetEncoding("ISO-8859-1").GetString(data, 0, dataLength);
            string dataToParse = _unprocessedData + currentData;
            int currentIndex = 0;
            int lastCorrectParse = 0;
            //clear unprocessed data flag
            _unprocessedData = string.Empty;
            bool lastChunkParsed = false;
            while (currentIndex < dataToParse.Length)
            {
                try
                {
                    //check if there is enough information
                    int index = dataToParse.IndexOf("\r\n", currentIndex);
                    if (index == -1)
                    {
                        //no more processing we don't have full data to create chunk length
                        _unprocessedData = dataToParse.Substring(currentIndex);
                        return false;
                    }
                    //parse chunk length
                    string chSLenPart = dataToParse.Substring(currentIndex, index - currentIndex);
                    // Split on spaces and semicolons so only the hex size token is parsed; any
                    // extension after it is ignored.
                    string[] chunkLenEx = chSLenPart.Split(new char[] { ' ', ';' }, StringSplitOptions.RemoveEmptyEntries);
                    if (chunkLenEx.Length == 0)
                    {
                        //not enough data for correct chuk - end of loop
                        break;
                    }

                    // A bad hex size throws and lands in the catch, which keeps the remaining text
                    // for the next call.
                    int chunkLen = int.Parse(chunkLenEx[0], System.Globalization.NumberStyles.AllowHexSpecifier);
                    if (chunkLen == 0)
                    {
                        Log.Debug("ChunkParser", "Last chunk parsed");
                        //no more data
                        lastChunkParsed = true;
                        // The loop stops at the last chunk, so anything after it is read as
                        // trailers below.
                        currentIndex = index + 2;
                        break;
                    }
                    else if (index + 2 + chunkLen + 2 > dataToParse.Length)
                    {
                        //not full chunk with its closing CRLF, end of loop
                        break;
                    }
                    Log.DebugFormat("ChunkParser", "Parse chunk of size {0}", chunkLen);

                    //now we want to parse data

                    currentIndex = index + 2;

                    // The whole buffered text is encoded again for each chunk, since indexes are
                    // taken in that byte form.
                    byte[] strData = Encoding.GetEncoding("ISO-8859-1").GetBytes(dataToParse);
                    if (_collectedData == null)
                    {
                        _collectedData = new byte[chunkLen];
                        Array.Copy(strData, currentIndex, _collectedData, 0, chunkLen);
                    }
                    else
                    {
                        int collectedLen = _collectedData.Length;
                        Array.Resize(ref _collectedData, collectedLen + chunkLen);
                        Array.Copy(strData, currentIndex, _collectedData, collectedLen, chunkLen);
                    }

                    // Skips the data and the CRLF that ends it.
                    currentIndex += chunkLen + 2;
                    lastCorrectParse = currentIndex;
                }
                catch
                {
                    lastCorrectParse = currentIndex;
                    break;
                }
            }
            //now we finished processing data - check if last chunk was parsed
            if (lastChunkParsed == true)
            {
                //finished parsing - now check if there is enough information in trailers
                //that means - check if we have data till the end
                // RFC 2616: trailer = CRLF

                if (currentIndex < dataToParse.Length)
                {
                    //now there is end of stream from the next run
                    string trailerStr = dataToParse.Substring(currentIndex);
                    // Trailer lines are taken only as "Name: value"; a repeated trailer name
                    // keeps its last value.
                    string[] lines = trailerStr.Split(new string[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
                    foreach (string line in lines)
                    {
                        int sepindex = line.IndexOf(": ");
                        if (sepindex != -1)
                        {
                            string headerName = line.Substring(0, sepindex);
                            string headerValue = line.Substring(sepindex + 2);
                            if (_trailers == null)
                            {
                                _trailers = new Dictionary<string, string>();
                            }
                            _trailers[headerName] = headerValue;
                        }
                    }
                }

                _dataRead = true;
                return true;
            }

            //now move rest of unprocessed data to unprocessed strorage (even if nothing was parsed it's not a problem)
            if (currentIndex < dataToParse.Length)
            {
                // Text from the last fully parsed chunk on is kept, so a partial chunk is parsed
                // whole once more data arrives.
                _unprocessedData = dataToParse.Substring(lastCorrectParse);
            }
            return false;
        }

        /// <summary>
        /// Data and trailers are given out only after the last chunk; until then both calls return
        /// null.
        /// </summary>
        public byte[] BuildCompleteData()
        {
            if (_dataRead == true)
            {
                return _collectedData;
            }
            return null;
        }

        public Dictionary<string, string> BuildTrailers()
        {
            if (_dataRead == true)
            {
                return _trailers;
            }
            return null;
        }

    }
}
