/*
 * Extends the BinaryReader and BinaryWriter used for message bodies. The leaveOpen constructors
 * fix ASCII for strings, the 7-bit integer helpers are exposed to message code, and ReadData and
 * WriteData frame byte arrays with a 7-bit length prefix.
 */
using System;
using System.IO;
using System.Text;

namespace DorleNix
{
    public class ProtoReader : BinaryReader
    {
        public ProtoReader(Stream stream) : base(stream)
        {
        }

        public ProtoReader(Stream stream, bool leaveOpen) : base(stream, Encoding.ASCII, leaveOpen)
        {

        }

        public new int Read7BitEncodedInt()
        {
            return base.Read7BitEncodedInt();
        }

        public byte[] ReadData()
        {
            // The prefix uses seven bits per byte, so 300 arrives as 0xAC 0x02. A prefix larger
            // than what remains yields a short array and the exception below.
            int length = Read7BitEncodedInt();
            byte[] result = ReadBytes(length);
            if (result.Length < length)
                throw new EndOfStreamException();

            return result;
        }
    }

    public class ProtoWriter : BinaryWriter
    {
        public ProtoWriter(Stream stream) : base(stream)
        {
        }

        public ProtoWriter(Stream stream, bool leaveOpen) : base(stream, Encoding.ASCII, leaveOpen)
        {
            
        }

        public new void Write7BitEncodedInt(int i)
        {
            base.Write7BitEncodedInt(i);
        }

        public void Write(DateTime datetime)
        {
            
        }

        public void WriteData(byte[] bytes)
        {
            Write7BitEncodedInt(bytes.Length);
            Write(bytes);
        }
    }
}
