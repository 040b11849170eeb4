/*
 * Collects written bytes in a fixed in-memory array and passes them to the wrapped stream in large
 * blocks. The wrapped stream receives bytes only when the array fills, on Flush, or on Close.
 * Reads, seeks, length and position go straight to the wrapped stream and do not see the buffer.
 * So Position and Length leave out bytes that are still buffered.
 */
using System;
using System.IO;

namespace DalmeNo
{
    class MapWriter : Stream
    {
        /// <summary>
        /// 65536 + 1024 = 66560 bytes, which is the most the buffer holds before it is written out.
        /// </summary>
        private static int BUFFER_SIZE = 65536 + 1024;

        private Stream _baseStream;
        public System.IO.Stream BaseStream { get { return _baseStream; } }
        private byte[] _buffer = new byte[BUFFER_SIZE];
        private int _bufferLength;

        public MapWriter(Stream output)
        {
            _baseStream = output;
        }

        public override void Close()
        {
            if (_baseStream == null)
                return;
            // Buffered bytes are written out before the wrapped stream closes; after this, Flush
            // and Close return at once because the field is null.
            DumpBuffer();
            _baseStream.Close();
            _baseStream = null;
            base.Close();
        }
        public override void Flush()
        {
            if (_baseStream == null)
                return;
            DumpBuffer();
        }
        public override void Write(byte[] buffer, int offset, int count)
        {
            int bytesRead = offset;
            int bytesLeftInBuffer = count;
            // Fills the buffer and writes it out each time it becomes full. Example: with 66000
            // bytes buffered and count 1000, 560 bytes are copied and written out, then the last
            // 440 start a new buffer.
            while (bytesRead < count + offset)
            {
                // copy the bytes received, to the BUFFER_SIZE buffer
                int copyLength = Math.Min(bytesLeftInBuffer, BUFFER_SIZE - _bufferLength);
                Array.Copy(buffer, bytesRead, _buffer, _bufferLength, copyLength);
                _bufferLength += copyLength;
                bytesRead += copyLength;
                bytesLeftInBuffer -= copyLength;

                // dump the buffer when it is full
                if (_bufferLength >= BUFFER_SIZE)
                {
                    DumpBuffer();
                }
            }
        }

        private void WriteToBuffer(byte b)
        {
            // dump the buffer when it is full
            if (_bufferLength >= BUFFER_SIZE)
            {
                DumpBuffer();
            }

            _buffer[_bufferLength++] = b;
        }
        private void DumpBuffer()
        {
            // When the wrapped stream is missing or not writable, the buffered bytes and their
            // count are kept as they are.
            if (_baseStream == null || !_baseStream.CanWrite)
                return;
            if (_bufferLength > 0)
                _baseStream.Write(_buffer, 0, _bufferLength);
            _bufferLength = 0;
        }

        public override bool CanRead
        {
            get { return _baseStream.CanRead; }
        }

        public override bool CanSeek
        {
            get { return _baseStream.CanSeek; }
        }

        public override bool CanWrite
        {
            get { return _baseStream.CanWrite; }
        }

        public override long Length
        {
            get { return _baseStream.Length; }
        }

        public override long Position
        {
            get
            {
                return _baseStream.Position;
            }
            set
            {
                _baseStream.Position = value;
            }
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            return _baseStream.Read(buffer, offset, count);
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            return _baseStream.Seek(offset, origin);
        }

        public override void SetLength(long value)
        {
            _baseStream.SetLength(value);
        }
    }
}
