/*
 * Defines the messages exchanged with sensors and how each maps to bytes through ProtoWriter and
 * ProtoReader. Every message carries an Id, and answers are marked by OR-ing the ANSWER bit into
 * the id of the command they reply to, which is how Protocol picks the class for an incoming
 * frame. Hello, setup, get and set value, IDS action and file messages have a working Serialize
 * and an empty Deserialize. Answers and the event, packet and stats messages only deserialize. The
 * order of Write and Read calls inside each method is the body layout, so reordering or adding a
 * field changes the bytes on the wire.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DorleNix
{
    public abstract class Command
    {
        /// <summary>
        /// Protocol.Write sends this as the unsigned 16-bit id field of the frame header.
        /// </summary>
        public readonly int Id;

        public const int HELLO = 0x01;
        public const int SETUP = 0x02;
        public const int IDS_ACTION = 0x03;
        public const int GET_VALUE = 0x04;
        public const int SET_VALUE = 0x05;
        public const int FILE = 0x06;

        /// <summary>
        /// A bit flag rather than an id: Answer adds it to the command id, so HELLO 0x01 becomes
        /// 0x81 (129), and Protocol strips it again before choosing a class.
        /// </summary>
        public const int ANSWER = 128;

        /// <summary>
        /// These ids have bit 7 clear (0x8001 &amp; 0x80 is 0), so Protocol treats them as commands
        /// rather than answers despite their high byte.
        /// </summary>
        public const int EVENT = 0x8001;
        public const int PACKET = 0x8002;
        public const int STATS = 0x8003;

        public abstract void Deserialize(ProtoReader r);
        public abstract void Serialize(ProtoWriter w);


        public Command(int id)
        {
            this.Id = id;
        }
    }

    public class Answer : Command
    {
        public const int STATUS_OK = 0;
        public const int STATUS_FAIL = 1;

        public byte Status;
        public string Message;

        /// <summary>
        /// Stores the id with the ANSWER bit set, so an AnswerHello has Id 0x81 even though its ID
        /// constant is HELLO.
        /// </summary>
        public Answer(int id) : base(id | Command.ANSWER)
        {
        }


        public override void Deserialize(ProtoReader r)
        {
            // Status and message lead every answer body, which is why derived answers call
            // base.Deserialize before reading their own fields.
            Status = r.ReadByte();
            Message = r.ReadString();
        }

        public override void Serialize(ProtoWriter w)
        {
            
        }

        public override string ToString()
        {
            return $"Answer:\n{{\n    Status: {Status}\n    Message: {Message}\n}}";
        }
    }

    public class CommandHello : Command
    {
        public const int ID = HELLO;
        public uint Version = 1;
        public string Prefix;
        public uint SensorId;
        public string SensorName;

        public CommandHello() : base(ID)
        {
            
        }

        public override void Deserialize(ProtoReader r)
        {
            
        }

        public override void Serialize(ProtoWriter w)
        {
            // Version and SensorId go out as little-endian 32-bit values, and Prefix and
            // SensorName as length-prefixed strings. BinaryWriter.Write(string) throws on null, so
            // both strings must be set before sending.
            w.Write(Version);
            w.Write(Prefix);
            w.Write(SensorId);
            w.Write(SensorName);
        }

        public override string ToString()
        {
            return $"CommandHello:\n{{\n   Version:    {Version}\n   Prefix:     {Prefix}\n   SensorId:   {SensorId}\n   SensorName: {SensorName}\n}}";
        }
    }
    public class AnswerHello : Answer
    {
        public const int ID = HELLO;
        public uint Version;
        public string Sysinfo;

        public AnswerHello() : base(ID)
        {
            
        }


        public override void Deserialize(ProtoReader r)
        {
            base.Deserialize(r);
            Version = r.ReadUInt32();
            Sysinfo = r.ReadString();
        }

        public override void Serialize(ProtoWriter w)
        {

        }

        public override string ToString()
        {
            return $"{base.ToString()}\nAnswerHello:\n{{\n   Version: {Version}\n}}";
        }
    }


    public class CommandGetValue : Command
    {
        public const int ID = GET_VALUE;

        public string[] Names;

        public CommandGetValue() : base(ID)
        {
            
        }

        public override void Deserialize(ProtoReader r)
        {
            // NOOP
        }

        public override void Serialize(ProtoWriter w)
        {
            // The count goes out as a 7-bit encoded int, followed by each name as a string. Two
            // names give a one-byte count 0x02 and then two length-prefixed strings, and Names
            // must not be null.
            w.Write7BitEncodedInt(Names.Length);
            foreach(var name in Names)
            {
                w.Write(name);
            }
        }

        public override string ToString()
        {
            return $"CommandGetValue:\n{{\n  {String.Join("  \n", Names)}\n}}";
        }
    }

    public class AnswerGetValue : Answer
    {
        public const int ID = GET_VALUE;

        public Dictionary<string, string> KeyValue;

        public AnswerGetValue() : base(ID)
        {
        }

        public override void Deserialize(ProtoReader r)
        {
            base.Deserialize(r);
            // Mirrors the request: a 7-bit count, then key and value strings in pairs.
            int size = r.Read7BitEncodedInt();

            // An empty answer leaves KeyValue null rather than an empty dictionary, so callers
            // must check for null; ToString substitutes an empty one.
            if (size == 0)
                return;

            KeyValue = new Dictionary<string, string>(size);
            for(int i = 0; i < size; ++i)
            {
                string key = r.ReadString();
                string value = r.ReadString();
                // Add throws ArgumentException if the same key arrives twice, which aborts the
                // whole read.
                KeyValue.Add(key, value);
            }
        }

        public override void Serialize(ProtoWriter w)
        {

        }

        public override string ToString()
        {
            return $"AnswerGetValue:\n{{\n   {String.Join("  \n", (KeyValue ?? new Dictionary<string, string>()).Select(x=>x.Key+": "+x.Value))}\n}}";
        }
    }

    public class CommandSetValue : Command
    {
        public const int ID = SET_VALUE;

        public ICollection<KeyValuePair<string, string>> Values;

        public CommandSetValue() : base(ID)
        {
            
        }

        public override void Deserialize(ProtoReader r)
        {
            // NOOP
        }

        public override void Serialize(ProtoWriter w)
        {
            // Values is an ICollection, so Count is known up front for the prefix; each pair goes
            // out as a key string, then a value string.
            w.Write7BitEncodedInt(Values.Count);
            foreach (var keyValue in Values)
            {
                w.Write(keyValue.Key);
                w.Write(keyValue.Value);
            }
        }

        public override string ToString()
        {
            return $"CommandSetValue:{{\n   {String.Join("  \n", Values.Select(x => $"{x.Key}: {x.Value}"))}\n}}";
        }
    }

    public class CommandSetup : Command
    {
        public const int ID = SETUP;

        public uint StatsPeriod = 0;
        public uint Options = 0;
        public string Interface;
        public string HomeNetwork;
        public string Config;
        public string SidMap;
        public string GenMap;
        public string LogDir = "";
        public string LogPattern = "";

        public uint LogTimestamp;
        public uint LogPos;


        public CommandSetup() : base(ID)
        {
            
        }

        public override void Deserialize(ProtoReader r)
        {
            // NOOP
        }

        public override void Serialize(ProtoWriter w)
        {
            // Eleven fields in fixed order. LogDir and LogPattern default to empty strings, so
            // only Interface, HomeNetwork, Config, SidMap and GenMap must be assigned before
            // sending, since a null string throws.
            w.Write(StatsPeriod);
            w.Write(Options);
            w.Write(Interface);
            w.Write(HomeNetwork);
            w.Write(Config);
            w.Write(SidMap);
            w.Write(GenMap);
            w.Write(LogDir);
            w.Write(LogPattern);
            w.Write(LogTimestamp);
            w.Write(LogPos);
        }

        public override string ToString()
        {
            return $"CommandSetup:{{\n    StatsPeriod:   {StatsPeriod}\n    Options:       {Options:X}\n    Interface:     {Interface}\n    HomeNetwork:   {HomeNetwork}\n    Config:        {Config}\n    SidMap:        {SidMap}\n    GenMap:        {GenMap}\n    LogDir:        {LogDir}\n    LogPattern:    {LogPattern}\n    LogTimestamp:  {LogTimestamp}\n    LogPos:        {LogPos}\n}}";
        }
    }

    public class CommandIdsAction : Command
    {
        public const int ID = IDS_ACTION;
        public IdsAction Action;

        public CommandIdsAction() : base(ID)
        {

        }

        public override void Deserialize(ProtoReader r)
        {
            // NOOP
        }

        public override void Serialize(ProtoWriter w)
        {
            // The action travels as a single byte, so only enum values 0 to 255 survive the cast
            // unchanged.
            w.Write((byte)Action);
        }

        public override string ToString()
        {
            return $"CommandIdsAction:{{\n   Action: {Action.ToString()}\n}}";
        }
    }

    public class CommandEvent : Command
    {
        public enum IPVersion
        {
            IPv4 = 1,
            IPv6 = 2
        }


        public const int ID = EVENT;

        public uint SensorId;
        public uint EventId;
        public ulong Timestamp;

        public uint SignatureId;
        public uint GeneratorId;
        public uint SignatureRevision;
        public uint ClassificationId;
        public string Group;
        public string Message;
        public uint PriorityId;

        public System.Net.NetworkInformation.PhysicalAddress MacSource;
        public System.Net.NetworkInformation.PhysicalAddress MacDestination;

        public IPVersion IPVer;
        public System.Net.IPAddress IPSource;
        public System.Net.IPAddress IPDestination;
        public System.Net.Sockets.ProtocolType Protocol;

        public ushort PortSource;
        public ushort PortDestionation;

        public ushort IcmpType;
        public ushort IcmpCode;

        public byte ImpactFlag;
        public byte Blocked;

        public uint MplsLabel;
        public ushort VlanId;

        public uint Linktype;

        public uint LogTimestamp;
        public uint LogPos;


        public CommandEvent() : base(ID)
        {
            
        }


        public override void Deserialize(ProtoReader r)
        {
            // The body is read strictly in this order, and a body that ends early makes the
            // BinaryReader calls throw EndOfStreamException.
            SensorId = r.ReadUInt32();
            EventId = r.ReadUInt32();
            Timestamp = r.ReadUInt64();

            SignatureId = r.ReadUInt32();
            GeneratorId = r.ReadUInt32();
            SignatureRevision = r.ReadUInt32();
            ClassificationId = r.ReadUInt32();
            Group = r.ReadString();
            Message = r.ReadString();
            PriorityId = r.ReadUInt32();

            // MAC addresses are fixed 6-byte fields with no length prefix.
            MacSource = new System.Net.NetworkInformation.PhysicalAddress(r.ReadBytes(6));
            MacDestination = new System.Net.NetworkInformation.PhysicalAddress(r.ReadBytes(6));

            // Only the value 1 selects 4-byte addresses; 2 or any other byte makes both addresses
            // 16 bytes long.
            IPVer = (IPVersion)r.ReadByte();
            if (IPVer == IPVersion.IPv4)
            {
                IPSource = new System.Net.IPAddress(r.ReadBytes(4));
                IPDestination = new System.Net.IPAddress(r.ReadBytes(4));
            }
            else
            {
                IPSource = new System.Net.IPAddress(r.ReadBytes(16));
                IPDestination = new System.Net.IPAddress(r.ReadBytes(16));
            }
            Protocol = (System.Net.Sockets.ProtocolType)r.ReadByte();

            // The byte is compared with the IP protocol numbers used by ProtocolType, e.g. 6 for
            // TCP and 17 for UDP. The next four bytes exist only for TCP/UDP (ports) or
            // ICMP/ICMPv6 (type and code). For any other protocol neither pair is present, the
            // four fields stay 0, and ImpactFlag is read right after the protocol byte.
            if(Protocol == System.Net.Sockets.ProtocolType.Tcp || Protocol == System.Net.Sockets.ProtocolType.Udp)
            {
                PortSource = r.ReadUInt16();
                PortDestionation = r.ReadUInt16();
            }
            else if(Protocol == System.Net.Sockets.ProtocolType.Icmp || Protocol == System.Net.Sockets.ProtocolType.IcmpV6)
            {
                IcmpType = r.ReadUInt16();
                IcmpCode = r.ReadUInt16();
            }

            ImpactFlag = r.ReadByte();
            Blocked = r.ReadByte();

            MplsLabel = r.ReadUInt32();
            VlanId = r.ReadUInt16();

            Linktype = r.ReadUInt32();

            LogTimestamp = r.ReadUInt32();
            LogPos = r.ReadUInt32();
        }

        public override void Serialize(ProtoWriter w)
        {
            
        }

        public override string ToString()
        {
            return $"CommandEvent:{{\n    SensorId: {SensorId}\n    EventId: {EventId}\n    Timestamp: {Timestamp}\n    SignatureId: {SignatureId}\n    GeneratorId: {GeneratorId}\n    SignatureRevision: {SignatureRevision}\n    ClassificationId: {ClassificationId}\n    Group: {Group}\n    Message: {Message}\n    PriorityId: {PriorityId}\n    MacSource: {MacSource}\n    MacDestination: {MacDestination}\n    IPVer: {IPVer}\n    IPSource: {IPSource}\n    IPDestination: {IPDestination}\n    Protocol: {Protocol}\n    PortSource: {PortSource}\n    PortDestionation: {PortDestionation}\n    IcmpType: {IcmpType}\n    IcmpCode: {IcmpCode}\n    ImpactFlag: {ImpactFlag}\n    Blocked: {Blocked}\n    MplsLabel: {MplsLabel}\n    VlanId: {VlanId}\n    Linktype: {Linktype}\n    LogTimestamp: {LogTimestamp}\n    LogPos: {LogPos}\n}}";
        }
    }

    public class CommandPacket : Command
    {
        public const int ID = PACKET;

        public uint SensorId;
        public uint EventId;
        public uint EventSecond;
        public ulong Timestamp;
        public byte[] PacketData;

        public uint LogTimestamp;
        public uint LogPos;


        public CommandPacket() : base(ID)
        {

        }


        public override void Deserialize(ProtoReader r)
        {
            SensorId = r.ReadUInt32();
            EventId = r.ReadUInt32();
            EventSecond = r.ReadUInt32();
            Timestamp = r.ReadUInt64();
            // The captured bytes carry their own 7-bit length prefix, and ReadData throws if fewer
            // bytes remain than the prefix states.
            PacketData = r.ReadData();

            LogTimestamp = r.ReadUInt32();
            LogPos = r.ReadUInt32();
        }

        public override void Serialize(ProtoWriter w)
        {
            
        }
    }

    public class CommandFile : Command
    {
        public const int ID = FILE;

        /// <summary>
        /// [Flags] lets values combine, e.g. GZ | TGZ is 3.
        /// </summary>
        [Flags]
        public enum FLAGS
        {
            EMPTY = 0,
            GZ = 1,
            TGZ = 2,
        }

        public string Path;
        public FLAGS Flags;
        public uint Length;

        public CommandFile() : base(ID)
        {

        }

        public override void Deserialize(ProtoReader r)
        {
            // NOOP
        }

        public override void Serialize(ProtoWriter w)
        {
            // Flags is written as a 32-bit value and Length as a uint, so Length cannot exceed
            // uint.MaxValue.
            w.Write(Path);
            w.Write((uint)Flags);
            w.Write(Length);
        }

        public override string ToString()
        {
            // Flags is shown as its number in hex, so GZ | TGZ prints as 3.
            return $"CommandFile:{{\n   Path: {Path}\n   Flags: {(uint)Flags:X}\n   Length: {Length}\n}}";
        }
    }

    public class CommandStats : Command
    {
        public const int ID = STATS;

        public uint SensorId;
        public ulong Timestamp;

        public String IdsState;
        public ushort CpuUsage;
        public ulong Memory;
        public ushort MemUsage;
        public ulong Disk;
        public ushort DiskUsage;
        public ulong IFRecvBytes; 
        public ulong IFRecvPackets; 
        public ulong IFSendBytes;
        public ulong IFSendPackets;
        public UInt32 Uptime;

        public CommandStats() : base(ID)
        {
        }

        public override void Deserialize(ProtoReader r)
        {
            // The widths are mixed, with 16-bit usage values between 64-bit totals. Each read must
            // match the sender's type exactly, or every later field shifts.
            SensorId = r.ReadUInt32();
            Timestamp = r.ReadUInt64();
            IdsState = r.ReadString();
            CpuUsage = r.ReadUInt16();
            Memory = r.ReadUInt64();
            MemUsage = r.ReadUInt16();
            Disk = r.ReadUInt64();
            DiskUsage = r.ReadUInt16();
            IFRecvBytes = r.ReadUInt64();
            IFRecvPackets = r.ReadUInt64();
            IFSendBytes = r.ReadUInt64();
            IFSendPackets = r.ReadUInt64();
            Uptime = r.ReadUInt32();
        }

        public override void Serialize(ProtoWriter w)
        {
            
        }

        public override string ToString()
        {
            return $"CommandStats:{{\n    SensorId: {SensorId}\n    Timestamp: {Timestamp}\n    IdsState: {IdsState}\n    CpuUsage: {CpuUsage}\n    Memory: {Memory}\n    MemUsage: {MemUsage}\n    Disk: {Disk}\n    DiskUsage: {DiskUsage}\n    IFRecvBytes: {IFRecvBytes}\n    IFRecvPackets: {IFRecvPackets}\n    IFSendBytes: {IFSendBytes}\n    IFSendPackets: {IFSendPackets}\n    Uptime: {Uptime}\n}}";
        }
    }
}
