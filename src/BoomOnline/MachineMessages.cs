/*
 * Messages that announce machines in a session and carry the rules of a match. MachineHello
 * carries one machine's identity and ping location, MachinePresence carries a list of MachineInfo
 * records, and MatchStart carries one full set of match settings. Every Read takes fields in the
 * order its Write produces them, so changing one side without the other misreads every field that
 * follows.
 */
using BoomNet;

namespace BoomOnline
{
    /// <summary>
    /// Not itself a message: it is serialized as an element of MachinePresence, which is why Read
    /// is a static factory that returns a new instance instead of filling this one.
    /// </summary>
    public sealed class MachineInfo
    {
        public int MachineId;
        public string Name;
        public bool IsHost;
        public bool Disconnected;

        /// <summary>
        /// A null Name is written as an empty string, so a record that is read back never has a
        /// null Name.
        /// </summary>
        public void Write(PacketWriter w) { w.WriteInt(MachineId); w.WriteString(Name ?? ""); w.WriteBool(IsHost); w.WriteBool(Disconnected); }
        public static MachineInfo Read(PacketReader r) => new MachineInfo
        {
            MachineId = r.ReadInt(),
            Name = r.ReadString(),
            IsHost = r.ReadBool(),
            Disconnected = r.ReadBool(),
        };
    }

    public sealed class MachineHello : IMessage
    {
        public int MachineId;
        public string Name;
        /// <summary>
        /// Defaults to empty, and a null value is also written as empty, so the receiver always
        /// reads a string here.
        /// </summary>
        public string PingLoc = "";

        public void Write(PacketWriter w) { w.WriteInt(MachineId); w.WriteString(Name ?? ""); w.WriteString(PingLoc ?? ""); }
        public void Read(PacketReader r) { MachineId = r.ReadInt(); Name = r.ReadString(); PingLoc = r.ReadString(); }
    }

    public sealed class MachinePresence : IMessage
    {
        public MachineInfo[] Machines = System.Array.Empty<MachineInfo>();

        public void Write(PacketWriter w)
        {
            // The count is cast to one byte, so the list must hold at most 255 machines for the
            // reader to see the right length.
            w.WriteByte((byte)Machines.Length);
            for (int i = 0; i < Machines.Length; i++) Machines[i].Write(w);
        }
        public void Read(PacketReader r)
        {
            int count = r.ReadByte();
            Machines = new MachineInfo[count];
            for (int i = 0; i < count; i++) Machines[i] = MachineInfo.Read(r);
        }
    }

    public sealed class MatchStart : IMessage
    {
        public int  MatchType;
        public bool TeamMatch;
        public int  LevelIndex;
        public int  SpawnSeed;
        public int  EdgeProtection;
        public bool DashDisarms;
        public bool DiscKnockback;
        public bool Homing;
        public bool CanThrowDiscs;
        public bool CanRetrieveDiscs;
        public bool FriendlyFire;
        public byte VictoryDeathMatch;
        public byte VictoryTeamUp;
        public int  MatchScoreGoal;
        public bool TeamRevives;
        public bool DeadDiscsArePublic;

        public void Write(PacketWriter w)
        {
            // MatchType and LevelIndex are narrowed to one byte, while SpawnSeed, EdgeProtection
            // and MatchScoreGoal keep their full int range.
            w.WriteByte((byte)MatchType);
            w.WriteBool(TeamMatch);
            w.WriteByte((byte)LevelIndex);
            w.WriteInt(SpawnSeed);
            w.WriteInt(EdgeProtection);
            w.WriteBool(DashDisarms);
            w.WriteBool(DiscKnockback);
            w.WriteBool(Homing);
            w.WriteBool(CanThrowDiscs);
            w.WriteBool(CanRetrieveDiscs);
            w.WriteBool(FriendlyFire);
            w.WriteByte(VictoryDeathMatch);
            w.WriteByte(VictoryTeamUp);
            w.WriteInt(MatchScoreGoal);
            w.WriteBool(TeamRevives);
            w.WriteBool(DeadDiscsArePublic);
        }
        public void Read(PacketReader r)
        {
            // Mirrors Write field for field, so a new setting has to go in at the same position in
            // both methods.
            MatchType = r.ReadByte();
            TeamMatch = r.ReadBool();
            LevelIndex = r.ReadByte();
            SpawnSeed = r.ReadInt();
            EdgeProtection = r.ReadInt();
            DashDisarms = r.ReadBool();
            DiscKnockback = r.ReadBool();
            Homing = r.ReadBool();
            CanThrowDiscs = r.ReadBool();
            CanRetrieveDiscs = r.ReadBool();
            FriendlyFire = r.ReadBool();
            VictoryDeathMatch = r.ReadByte();
            VictoryTeamUp = r.ReadByte();
            MatchScoreGoal = r.ReadInt();
            TeamRevives = r.ReadBool();
            DeadDiscsArePublic = r.ReadBool();
        }

    }
}
