/*
 * Frames commands over a connected socket. Each frame is a 4-byte header, a little-endian ushort
 * id and then a ushort body length, followed by the body. Read fills one reusable buffer, first
 * with the header and then with the body, picks the command class from the id and lets it
 * deserialize from a stream bounded to the body. Write serializes into a memory stream and patches
 * the length afterwards. Connection must be set before any read or write, and because the buffer
 * is shared, reads on one instance must not overlap.
 */
using Microsoft.Extensions.Logging;
using System;
using System.IO;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace DorleNix
{
    public class Protocol
    {
        public const UInt16 VLAN_EMPTY = 0;
        public const UInt32 MPLS_EMPTY = 0;

        private Socket _connection;
        private byte[] _readBuffer;
        private MemoryStream _memStream;
        private ILogger _log;

        public Socket Connection
        {
            get { return _connection; }
            set { _connection = value; }
        }
        
        public Protocol(ILoggerFactory logFactory)
        {
            // 10240 bytes covers most bodies, and larger ones replace the buffer in Read. Since
            // size is a ushort, the buffer never needs more than 65535 bytes.
            _readBuffer = new byte[10240];
            _memStream = new MemoryStream(_readBuffer);
            _log = logFactory.CreateLogger("Protocol");
        }

        public Protocol(Socket connection, ILoggerFactory logFactory) : this(logFactory)
        {
            _connection = connection;
        }

        public Task<Command> ReadAsync()
        {
            return Task.Run(() => Read());
        }

        public Command Read()
        {
            return Read(true);
        }

        public Command ReadNonBlock()
        {
            return Read(false);
        }

        private Command Read(bool blocked)
        {
            if (blocked)
            {
                // -1 means wait without limit. The non-blocking variant waits up to 300 ms, after
                // which ReadAll sees a timeout.
                _connection.ReceiveTimeout = -1;
            }
            else
            {
                _connection.ReceiveTimeout = 300;
            }
            // The header is read into the start of _readBuffer and parsed through _memStream,
            // which wraps that same array, so the stream must be rewound for every frame.
            _memStream.Position = 0;
            Int32 readed = ReadAll(_readBuffer, 0, 4, false);
            // No header bytes at all: the blocking read ends with a SocketException, and the
            // non-blocking one returns null to say nothing arrived.
            if (readed == 0)
            {
                if (blocked)
                {
                    throw new SocketException((int)SocketError.TimedOut);
                }
                else
                {
                    return null;
                }
            }

            Int32 id;
            Int32 size;
            using (var r = new ProtoReader(_memStream, true))
            {
                id = r.ReadUInt16();
                size = r.ReadUInt16();
            }

            // Both the buffer and the stream are replaced, which keeps _memStream over the current
            // array for later headers.
            if (size > _readBuffer.Length)
            {
                _readBuffer = new byte[size];
                _memStream = new MemoryStream(_readBuffer);
            }

            // The body overwrites the header bytes at the start of the buffer, which is harmless
            // because id and size are already parsed.
            readed = ReadAll(_readBuffer, 0, size, true);
            if (readed == 0 || readed < size)
                throw new SocketException((int)SocketError.ConnectionAborted);

            Command cmd = CreateCommandById(id);
            // Bounding the stream to size stops a command from reading leftover bytes of an
            // earlier, longer frame still in the buffer.
            using (var body = new MemoryStream(_readBuffer, 0, size, false))
            using (var r = new ProtoReader(body, true))
            {
                cmd.Deserialize(r);
            }

            _log.LogDebug("Read[{0}] {1}", size, cmd.ToString());
            return cmd;
        }

        private int ReadAll(byte[] buffer, int start, int length, bool blocked)
        {
            int readed = 0;
            while (length > readed)
            {
                // This overload reports failures through errorCode instead of throwing. Otherwise
                // a count of 0 means the peer closed, and the partial total is returned.
                int received = _connection.Receive(buffer, start + readed, length - readed, SocketFlags.None, out var errorCode);

                if(errorCode == SocketError.TimedOut)
                {
                    // A non-blocking read gives up only while nothing has arrived; once part of
                    // the data is in, it waits for the rest.
                    if (!blocked && readed == 0)
                        return readed;

                    continue;
                }

                if (received == 0)
                    return readed;

                readed += received;
            }
            return readed;
        }

        public void Write(Command cmd)
        {
            using (var s = new MemoryStream(1024))
            {
                using (var w = new ProtoWriter(s, true))
                {
                    w.Write((ushort)cmd.Id);
                    w.Write((ushort)0);
                    cmd.Serialize(w);

                    // The length is known only after Serialize, so the zero placeholder at offset
                    // 2 is overwritten. A CommandIdsAction with a one-byte body gives the header
                    // 03 00 01 00 and five bytes in all.
                    w.Seek(2, SeekOrigin.Begin);
                    w.Write((ushort)(s.Length - 4));
                    _connection.Send(s.ToArray());
                    _log.LogDebug("Write {0}", cmd.ToString());
                }
            }
        }

        public void WriteData(byte[] bytes, int offset, int count)
        {
            int off = offset; 
            // Send may accept fewer bytes than asked, so this loops until offset + count is
            // reached.
            while(off < offset + count)
            {
                off += _connection.Send(bytes, off, offset + count - off, SocketFlags.None);
            }
        }

        private Command CreateCommandById(int id)
        {
            // For example, 0x84 has the ANSWER bit, is reduced to 4 and yields AnswerGetValue.
            // 0x83 yields a plain Answer whose Id is 0x83 again and which reads only status and
            // message. Unknown non-answer ids throw instead.
            bool answer = (id & Command.ANSWER) != 0;
            id &= ~Command.ANSWER;
            if (answer)
            {
                switch (id)
                {
                    case AnswerHello.ID:
                        return new AnswerHello();
                    case AnswerGetValue.ID:
                        return new AnswerGetValue();
                    default:
                        return new Answer(id);
                }
            }
            else
            {
                switch (id)
                {
                    case CommandHello.ID:
                        return new CommandHello();
                    case CommandGetValue.ID:
                        return new CommandGetValue();
                    case CommandSetValue.ID:
                        return new CommandSetValue();
                    case CommandSetup.ID:
                        return new CommandSetup();
                    case CommandEvent.ID:
                        return new CommandEvent();
                    case CommandPacket.ID:
                        return new CommandPacket();
                    case CommandStats.ID:
                        return new CommandStats();
                    default:
                        throw new Exception("Unknown command: " + id);
                }
            }
        }
    }
}
