using System;
using System.IO;
using System.IO.Compression;

namespace EtgMultiplayer
{
    /// <summary>
    /// Checked raw-DEFLATE codec for checkpoint payloads. A stored form is accepted only when it
    /// is clearly smaller than the raw form, within the ratio limit, and expands to exactly the
    /// expected number of bytes with no input left over.
    /// </summary>
    internal static class CheckpointDeflate
    {
        /// <summary>
        /// One header is charged per started 896-byte chunk: 104 bytes for raw data, 108 for
        /// compressed data.
        /// </summary>
        internal const int HeaderBytes=104, CompressedHeaderBytes=108, ChunkBytes=896;
        private const int MinimumRawBytes=256, MaximumRatio=64;
        internal static bool ValidLengths(int storedLength,int rawLength,int maximum)
        {
            // The long multiply keeps storedLength*64 from overflowing.
            if(storedLength<=0||rawLength<MinimumRawBytes||rawLength>maximum||storedLength>=rawLength||rawLength>storedLength*(long)MaximumRatio) return false;
            // Raw 1000 spans 2 chunks, framed 1208. Stored 500 spans 1 chunk, framed 608. 60800 <=
            // 106304, so it passes. The framed stored size must be at most 88% of the framed raw
            // size.
            long uncompressed=rawLength+((rawLength-1L)/ChunkBytes+1)*HeaderBytes;
            long compressed=storedLength+((storedLength-1L)/ChunkBytes+1)*CompressedHeaderBytes;
            return compressed*100 <= uncompressed*88;
        }
        internal static byte[] TryCompress(byte[] raw,int maximum)
        {
            if(raw==null||raw.Length<MinimumRawBytes||raw.Length>maximum) return null;
            using(var output=new MemoryStream())
            {
                // Disposing the DeflateStream flushes its final block before the length is read.
                // leaveOpen keeps output usable afterwards.
                using(var stream=new DeflateStream(output,CompressionMode.Compress,true)) stream.Write(raw,0,raw.Length);
                return ValidLengths((int)output.Length,raw.Length,maximum) ? output.ToArray() : null;
            }
        }
        internal static bool TryExpand(byte[] stored,int rawLength,int maximum,out byte[] raw)
        {
            raw=null;
            if(stored==null||!ValidLengths(stored.Length,rawLength,maximum)) return false;
            using(var input=new FrameInput(stored))
            using(var stream=new DeflateStream(input,CompressionMode.Decompress))
            {
                try
                {
                    var bytes=new byte[rawLength]; int offset=0;
                    while(offset<bytes.Length)
                    {
                        int n=stream.Read(bytes,offset,bytes.Length-offset);
                        if(n==0) return false; offset+=n;
                    }
                    // A further read must give nothing, and all input must be consumed without a
                    // read past the end, so trailing bytes fail.
                    if(stream.Read(bytes,0,1)!=0 || input.PastEnd || input.Position!=input.Length) return false;
                    raw=bytes;
                    return true;
                }
                catch(InvalidDataException) { return false; }
                catch(IOException) { return false; }
            }
        }
        /// <summary>
        /// Input stream that holds back its final byte from a larger read, answers the matching
        /// follow-up read once with zero, and records any read attempted past the end.
        /// </summary>
        private sealed class FrameInput : MemoryStream
        {
            private int refill;
            internal bool PastEnd;
            internal FrameInput(byte[] bytes):base(bytes,false){}
            public override int Read(byte[] buffer,int offset,int count)
            {
                if(refill!=0 && count==refill) { refill=0; return 0; }
                long available=Length-Position;
                if(available==0) { PastEnd=true; return 0; }
                // The last byte is held back unless it is alone. With 10 bytes left and count
                // 4096, 9 come back, and a following read of 4087 gets 0.
                int read=base.Read(buffer,offset,(int)Math.Min(count,available==1?1L:available-1));
                refill=count-read;
                return read;
            }
        }
    }
}
