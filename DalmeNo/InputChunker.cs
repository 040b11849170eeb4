using System.IO;

namespace DalmeNo
{
    /// <summary>
    /// This classes ment is to buffer the incoming file.
    /// The buffering approach is recomended in case of files that are bigger that LOH
    /// Instead of storring all the data in one single buffer, we save it on the hard drive, and 
    /// when everything is received (we have the expected size), we move it into the destination folder
    /// </summary>
    class InputChunker
    {
        public static int BYTE_LIMIT = 16 * 1024; // 16 KB
        string _TempChunkFilePath;
        FileStream _WriteStreamer;
        long _ExpectedInputSize;
        long _CurrentSize;
        bool _Terminated;

        /// <summary>
        /// Creates or truncates the temp file at once and holds it with FileShare.None, so no other
        /// handle can open it until Terminate closes the stream.
        /// </summary>
        public InputChunker(long expectedSize)
        {
            _ExpectedInputSize = expectedSize;
            _TempChunkFilePath = Helper.GetTempFileName();
            Log.DebugFormat("InputChunker", "Start write in temp file {0}, the no of bytes {1}", 
                                                    _TempChunkFilePath, _ExpectedInputSize);
            _WriteStreamer = File.Open(_TempChunkFilePath, FileMode.Create, FileAccess.Write, FileShare.None);
        }

        public bool ReadFinished
        {
            // True only on an exact byte count; a sender that writes past the expected size never
            // reads as finished.
            get { return _ExpectedInputSize == _CurrentSize; }
        }

        public long Size { get { return _ExpectedInputSize; } }
        /// <summary>
        /// A normal way of killing a InputChunker is reading all the data and then calling PutData.
        /// This method intenction is to forcefully kill the chunker and call it quits.
        /// Hance, some data will still be read before the socker receive stops, and before this
        /// chunker is disposed, so the call to PutData will fail
        /// </summary>
        public void Terminate()
        {
            // Repeated calls do nothing, so ClearResources can call this after an earlier
            // Terminate.
            if (_Terminated)
                return;

            _Terminated = true;
            //this should not be called often, if data is dropped, the curr. backend and API wont know how to respond to this
            if (_WriteStreamer != null)
                _WriteStreamer.Close();

            //clear the temporary file if it exists
            if (_CurrentSize != _ExpectedInputSize)
            {
                // The temp file is kept only when every expected byte arrived, so that
                // CopyCompleteData can move it.
                Log.DebugFormat("InputChunker", "Resource did not receive the expected size. Associeted store data will be deleted. Path: {0}", _TempChunkFilePath);
                File.Delete(_TempChunkFilePath);
            }
        }

        public bool PutData (byte[] data, int dataLength)
        {
            // Once terminated, writes are refused with false instead of reaching a closed stream.
            if (_Terminated || _WriteStreamer == null || !_WriteStreamer.CanWrite)
                return false;
            _WriteStreamer.Write(data, 0, dataLength);
            _CurrentSize += dataLength;
            return true;
        }

        public bool CopyCompleteData(string destinationFile)
        {
            // The move runs only after Terminate has closed the exclusive stream. Any existing
            // destination is deleted first, because File.Move will not overwrite.
            if (_Terminated)
            {
                Log.DebugFormat("InputChunker", "Large file copy. File name: {0}", destinationFile);
                File.Delete(destinationFile);
                File.Move(_TempChunkFilePath, destinationFile);
                return true;
            }

            return false;
        }

        public void ClearResources()
        {
            // The temp file is deleted whether or not it was complete.
            Terminate();
            //buffer file
            File.Delete(_TempChunkFilePath);
        }
    }
}
