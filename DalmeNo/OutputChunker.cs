/*
 * Reads a file from disk in order, in pieces of at most 8 KB, keeping the offset it has reached.
 * If the file does not exist, no stream is opened, so CanRead is false and GetChunk returns false.
 */
using System;
using System.IO;

namespace DalmeNo
{
    class OutputChunker
    {
        static int MAX_READ_BUFFER_SIZE = 8 * 1024; //8 KB

        string _ChunkFilePath;
        FileStream _ReadStreamer;
        long _CurrentOffset;
        long _TotalSize;
        
        public OutputChunker (string sourceFile)
        {
            if (File.Exists(sourceFile))
            {
                _ChunkFilePath = sourceFile;
                // FileShare.Read lets other handles read the file while this one is open.
                _ReadStreamer = File.Open(sourceFile, FileMode.Open, FileAccess.Read, FileShare.Read);
                _CurrentOffset = 0;
                _TotalSize = _ReadStreamer.Length;
            }
        }

        public long CurrentOffset { get { return _CurrentOffset; } }
        public long TotalSize { get { return _TotalSize; } }
        public bool CanRead
        {
            get
            {
                if (_ReadStreamer != null && _ReadStreamer.CanRead && _CurrentOffset < _TotalSize)
                    return true;
                return false;
            }
        }

        // access chunk, skiping the data until maxLen
        public bool GetChunk(int maxLength, out byte[] chunk, out int chunkSize)
        {
            chunkSize = 0;
            chunk = null;
            if (!CanRead)
                return false;
            // The piece is the smaller of 8192 and the bytes left. A nonzero maxLength can shrink
            // it further. Example: 20000 bytes at offset 16384 gives 3616, or 1000 when maxLength
            // is 1000.
            chunkSize = (int)Math.Min(MAX_READ_BUFFER_SIZE, _ReadStreamer.Length - _CurrentOffset);

            //0 means no max size
            if (maxLength != 0)
                chunkSize = Math.Min(maxLength, chunkSize);
            chunk = new byte[chunkSize];
            // Read may return fewer bytes than asked, so chunkSize and the offset use the count
            // actually read.
            chunkSize = _ReadStreamer.Read(chunk, 0, chunkSize);
            _CurrentOffset += chunkSize;
            return true;
        }

        public void Terminate()
        {
            if (_ReadStreamer != null)
            {
                _ReadStreamer.Close();
                // With the stream set to null, CanRead turns false and later GetChunk calls return
                // false.
                _ReadStreamer = null;
            }
        }
    }
}
