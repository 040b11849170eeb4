/*
 * Turns a response into bytes for sending, either from a private copy of a raw byte buffer or from
 * a cached entity. An entity larger than InputChunker.BYTE_LIMIT is streamed: the first Transmit
 * call yields its headers, then later calls yield successive chunks read by an OutputChunker from
 * the entity's store file. Smaller entities and raw buffers are returned whole by one call, which
 * also reports the transmission finished. Callers repeat Transmit until it returns true and then
 * call Close to release the entity's data and the chunker.
 */
using System;
using System.Linq;

namespace DalmeNo
{
    public class ResponseTransmittor
    {
        /// <summary>
        /// Count of leading stream bytes to skip before output starts; both constructors set it to
        /// 0, and the streaming path subtracts header and chunk lengths from it as it passes over
        /// them.
        /// </summary>
        int _FedBytesNo;
        byte[] _ByteSource;
        EntityBase _ResourceSource;
        OutputChunker _OutputDistributor;
        bool _HeadersTransmitted;
        bool _TransmitFinished;

        internal ResponseTransmittor(byte[] response, int length)
        {
            // Copying the first length bytes lets the caller reuse its buffer after the
            // constructor returns.
            _ByteSource = new byte[length];
            Array.Copy(response, _ByteSource, length);
            _FedBytesNo = 0;
        }

        internal ResponseTransmittor(EntityBase resourceToTransmit)
        {
            _FedBytesNo = 0;
            _ResourceSource = resourceToTransmit;
            // Only entities above the limit get a chunker; for all others _OutputDistributor stays
            // null and Transmit takes the whole-response branch.
            if (resourceToTransmit.Size > InputChunker.BYTE_LIMIT)
            {
                _OutputDistributor = new OutputChunker(resourceToTransmit.StoreFileName);
            }
        }

        public bool TransmitFinished
        {
            get { return _TransmitFinished; }
        }

        public bool Transmit(out byte[] data, out int dataSize, out byte[] payload, out int payloadSize)
        {
            data = null;
            dataSize = 0;
            payload = null;
            payloadSize = 0;

            if (_OutputDistributor != null)
            {
                // On the first streaming call with no bytes to skip, only the header bytes go out
                // in data; payload and payloadSize stay null and 0 on that call.
                if (_HeadersTransmitted == false)
                {
                    Log.Debug("ResponseTransmittor", "Transmitting large part's headers");
                    data = CacheSocket.HeadersPartToBytes(_ResourceSource);
                    dataSize = data.Length;
                    _HeadersTransmitted = true;
                    if (_FedBytesNo == 0)
                        return _TransmitFinished;
                }

                // When the skip count ends inside the headers, the remaining header bytes are
                // shifted to the start of the array and only they are returned.
                if (dataSize > _FedBytesNo)
                {
                    Array.Copy(data, _FedBytesNo, data, 0, dataSize - _FedBytesNo);
                    dataSize = dataSize - _FedBytesNo;
                    return _TransmitFinished;
                }
                else
                {
                    _FedBytesNo -= dataSize;
                }

                while (true)
                {
                    // Whole chunks covered by the skip count are dropped; the loop stops at the
                    // first chunk that reaches past it, or as soon as nothing is left to skip.
                    _OutputDistributor.GetChunk(0, out data, out dataSize);
                    if (dataSize > _FedBytesNo || _FedBytesNo <= 0) break;
                    _FedBytesNo -= dataSize;
                }

                //fix data
                if (_FedBytesNo > 0)
                {
                    // Trims the skipped head of the chunk the skip count ended in, e.g. skip 3 in
                    // a 10-byte chunk leaves its last 7 bytes.
                    Array.Copy(data, _FedBytesNo, data, 0, dataSize - _FedBytesNo);
                    dataSize = dataSize - _FedBytesNo;
                    _FedBytesNo = 0;
                }

                // The stream counts as finished once the chunker reports it can read no more.
                _TransmitFinished = !_OutputDistributor.CanRead;
            }
            else
            {
                if (_ByteSource != null)
                {
                    data = new byte[_ByteSource.Length - _FedBytesNo];
                    dataSize = data.Length;
                    Array.Copy(_ByteSource, _FedBytesNo, data, 0, dataSize);
                    Log.DebugFormat("ResponseTransmittor", "Transmit {0} bytes.", dataSize);
                }
                else if (_ResourceSource != null)
                {
                    int headersSize = 0;
                    CacheSocket.TransformResourceToBytes(ref data, ref dataSize, ref headersSize, _ResourceSource);
                    Log.DebugFormat("ResponseTransmittor", "Transmit {0} bytes from resource.", dataSize);
                }
                // Raw buffers and small entities go out in one call, so this branch always reports
                // the transmission finished.
                _TransmitFinished = true;
            }
            payload = data;
            payloadSize = dataSize;
            return _TransmitFinished;
        }

        public void Close()
        {
            Log.Debug("ResponseTransmittor", "Transmittor closed.");
            // Releasing the entity saves its data if it was modified, then drops it; both fields
            // are nulled, so a second Close skips these steps.
            if (_ResourceSource != null)
            {
                _ResourceSource.ReleaseRemoteData();
                _ResourceSource = null;
            }

            if (_OutputDistributor != null)
            {
                _OutputDistributor.Terminate();
                _OutputDistributor = null;
            }
        }
    }
}
