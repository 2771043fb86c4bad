using System;
using BoomNet;
using UnityEngine;

namespace BoomOnline
{
    /// <summary>
    /// Melee + death sync: the host broadcasts <see cref="PlayerKilled"/> when a death resolves,
    /// and each client spawns the matching visual without recomputing any game logic. The same
    /// manager relays swings, clashes and the other combat/emote effects between host and clients.
    /// </summary>
    public sealed class CombatManager
    {
        private readonly MessageRouter _router;
        private readonly bool _isHost;
        private readonly Action<string> _log;

        /// <summary>Client side: fires when the host reports a death.</summary>
        public event Action<int, int, byte, float, float> KillReceived;

        /// <summary>Host side: a melee swing reported by a client.</summary>
        public event Action<int> SwingReceived;

        /// <summary>Client side: swing-flourish FX (no damage).</summary>
        public event Action<int> SwingFxReceived;

        /// <summary>Client side: a remote melee weapon clash FX.</summary>
        public event Action<int, float, float, bool> ClashReceived;

        /// <summary>Client side: the weapon-knock FX broadcast by the host (station/crate/recharge/swing clash/pushes).</summary>
        public event Action<DisarmFx> DisarmReceived;

        /// <summary>Client side: the visual-only shield break/regen FX broadcast by the host.</summary>
        public event Action<ShieldFx> ShieldFxReceived;

        /// <summary>Client side: the shield-protected counter-disarm FX broadcast by the host.</summary>
        public event Action<MeleeDeflectFx> MeleeDeflectReceived;

        /// <summary>Client side: the Bomb/Mini explosion + signature effect broadcast by the host.</summary>
        public event Action<ExplosionFx> ExplosionReceived;

        /// <summary>Client side: a downed body's revive countdown.</summary>
        public event Action<int, float> ReviveTickReceived;

        /// <summary>Client side: a body revive resolved: respawn it at the host's authoritative point/state.</summary>
        public event Action<PlayerAlive> PlayerAliveReceived;

        /// <summary>Client side: a Bullet close-combat shot evaporated an opponent (Rifle visual).</summary>
        public event Action<int> EvaporateReceived;

        /// <summary>Client side: the Push-Back ground slam's shockwave circle.</summary>
        public event Action<float, float> PushSlamReceived;

        /// <summary>Client side: the Boss-Push fall visual (host confirmed the shove; clients animate).</summary>
        public event Action<int, float, float> FallStartedReceived;

        /// <summary>Client side: a remote Taunt emote.</summary>
        public event Action<int, bool> TauntReceived;

        /// <summary>Client side: a remote Skull emote.</summary>
        public event Action<int> SkullReceived;

        /// <summary>
        /// Registration must happen before any traffic arrives, and the ids must match on host and
        /// clients or messages decode as the wrong type.
        /// </summary>
        public CombatManager(MessageRouter router, bool isHost, Action<string> log = null)
        {
            _router = router ?? throw new ArgumentNullException(nameof(router));
            _isHost = isHost;
            _log = log;

            router.Register<PlayerKilled>(26, Channel.Events);
            router.Register<MeleeSwing>(27, Channel.Events);
            router.Register<MeleeClash>(33, Channel.Events);
            router.Register<DisarmFx>(35, Channel.Events);
            router.Register<ShieldFx>(36, Channel.Events);
            router.Register<MeleeDeflectFx>(37, Channel.Events);
            router.Register<ExplosionFx>(40, Channel.Events);
            // Revive ticks go on the State channel while everything else here uses Events.
            router.Register<ReviveTick>(77, Channel.State);
            router.Register<PlayerAlive>(78, Channel.Events);
            router.Register<EvaporateFx>(89, Channel.Events);
            router.Register<PushSlamFx>(91, Channel.Events);
            router.Register<FallStarted>(92, Channel.Events);
            router.Register<TauntFx>(93, Channel.Events);
            // Both roles handle Taunt: a client sees the relay, and the host fires it locally,
            // then re-broadcasts so every other client sees the emote.
            router.On<TauntFx>((conn, m) =>
            {
                TauntReceived?.Invoke(m.Actor, m.Hero);
                // A fresh message is built for the relay rather than re-sending the received
                // instance.
                if (isHost) router.Broadcast(new TauntFx { Actor = m.Actor, Hero = m.Hero });
            });
            router.Register<SkullEmoteFx>(95, Channel.Events);
            // Same relay pattern as Taunt: fire locally, and on the host re-broadcast.
            router.On<SkullEmoteFx>((conn, m) =>
            {
                SkullReceived?.Invoke(m.Actor);
                if (isHost) router.Broadcast(new SkullEmoteFx { Actor = m.Actor });
            });

            // Clients only listen for host-authored effects; they raise events and never run game
            // logic or relay.
            if (!isHost)
            {
                router.On<PlayerKilled>(OnPlayerKilled);
                router.On<MeleeSwing>(OnMeleeSwingFx);
                router.On<MeleeClash>(OnMeleeClash);
                router.On<DisarmFx>((conn, m) => DisarmReceived?.Invoke(m));
                router.On<ShieldFx>((conn, m) => ShieldFxReceived?.Invoke(m));
                router.On<MeleeDeflectFx>((conn, m) => MeleeDeflectReceived?.Invoke(m));
                router.On<ExplosionFx>((conn, m) => ExplosionReceived?.Invoke(m));
                router.On<ReviveTick>((conn, m) => ReviveTickReceived?.Invoke(m.Corpse, m.Timer));
                router.On<PlayerAlive>((conn, m) => PlayerAliveReceived?.Invoke(m));
                router.On<EvaporateFx>((conn, m) => EvaporateReceived?.Invoke(m.Player));
                router.On<PushSlamFx>((conn, m) => PushSlamReceived?.Invoke(m.PosX, m.PosY));
                router.On<FallStarted>((conn, m) => FallStartedReceived?.Invoke(m.Victim, m.PosX, m.PosY));
                // Return early so clients never attach the host-side swing handler below.
                return;
            }

            // The host is the only side that treats an incoming MeleeSwing as a gameplay swing
            // rather than a visual.
            router.On<MeleeSwing>(OnMeleeSwing);
        }

        /// <summary>Host: broadcast a kill so every client plays the matching death visual.</summary>
        public void BroadcastKill(int victimGlobal, int killerGlobal, byte deathType, float deathX, float deathY)
        {
            // Only the host authors deaths; calls from a client are ignored.
            if (!_isHost) return;
            // Player indexes are truncated to a byte, so values above 255 wrap, e.g. 257 arrives
            // as 1.
            _router.Broadcast(new PlayerKilled
            {
                Victim = (byte)victimGlobal,
                Killer = (byte)killerGlobal,
                Death = deathType,
                PosX = deathX,
                PosY = deathY,
            });
        }

        private void OnPlayerKilled(int conn, PlayerKilled msg)
        {
            KillReceived?.Invoke(msg.Victim, msg.Killer, msg.Death, msg.PosX, msg.PosY);
        }

        /// <summary>Client: report a predicted local melee swing to the host.</summary>
        public void SendSwing(int attackerGlobal)
        {
            // A host has no one to report to; its own swings go through BroadcastSwing instead.
            if (_isHost) return;
            // A client's broadcast goes to its host; the host handles it via OnMeleeSwing and
            // raises SwingReceived.
            _router.Broadcast(new MeleeSwing { Attacker = (byte)attackerGlobal });
        }

        /// <summary>Host local swing: relay to clients.</summary>
        public void BroadcastSwing(int attackerGlobal)
        {
            if (!_isHost) return;
            _router.Broadcast(new MeleeSwing { Attacker = (byte)attackerGlobal });
        }

        /// <summary>
        /// Host side: a client's reported swing arrives here for the host to resolve.
        /// </summary>
        private void OnMeleeSwing(int conn, MeleeSwing msg)
        {
            SwingReceived?.Invoke(msg.Attacker);
        }

        /// <summary>
        /// Client side: the same message type is only a visual flourish here.
        /// </summary>
        private void OnMeleeSwingFx(int conn, MeleeSwing msg)
        {
            SwingFxReceived?.Invoke(msg.Attacker);
        }

        /// <summary>Host: relay a melee clash contact.</summary>
        public void BroadcastClash(int actorGlobal, float contactX, float contactY, bool spark)
        {
            if (!_isHost) return;
            _router.Broadcast(new MeleeClash
            {
                Actor = (byte)actorGlobal,
                PosX = contactX,
                PosY = contactY,
                Spark = spark,
            });
        }

        private void OnMeleeClash(int conn, MeleeClash msg)
        {
            ClashReceived?.Invoke(msg.Actor, msg.PosX, msg.PosY, msg.Spark);
        }

        /// <summary>Host: relay a weapon knock (station/crate/recharge/swing clash/pushes) to every client.</summary>
        public void BroadcastDisarm(DisarmFx msg)
        {
            // Null messages are dropped silently instead of being sent.
            if (!_isHost || msg == null) return;
            _router.Broadcast(msg);
        }

        /// <summary>Host: relay a shield break/regen point (visual only).</summary>
        public void BroadcastShieldFx(int playerGlobal, byte kind)
        {
            if (!_isHost) return;
            _router.Broadcast(new ShieldFx { Player = (byte)playerGlobal, Kind = kind });
        }

        /// <summary>Host: relay a shield-protected counter-disarm.</summary>
        public void BroadcastMeleeDeflect(MeleeDeflectFx msg)
        {
            // Null messages are dropped silently instead of being sent.
            if (!_isHost || msg == null) return;
            _router.Broadcast(msg);
        }

        /// <summary>Host: relay a Bomb/Mini detonation with its signature effect.</summary>
        public void BroadcastExplosion(int ownerGlobal, float x, float y, byte kind, bool mini)
        {
            if (!_isHost) return;
            _router.Broadcast(new ExplosionFx { Owner = (byte)ownerGlobal, PosX = x, PosY = y, Kind = kind, Mini = mini });
        }

        /// <summary>Host: relay a Bullet evaporation reveal.</summary>
        public void BroadcastEvaporate(int playerGlobal)
        {
            if (!_isHost) return;
            _router.Broadcast(new EvaporateFx { Player = (byte)playerGlobal });
        }

        /// <summary>Host: relay a Push-Back ground slam.</summary>
        public void BroadcastPushSlam(float x, float y)
        {
            if (!_isHost) return;
            _router.Broadcast(new PushSlamFx { PosX = x, PosY = y });
        }

        /// <summary>Host: confirm a Boss-Push fall.</summary>
        public void BroadcastFallStart(int victimGlobal, float x, float y)
        {
            if (!_isHost) return;
            _router.Broadcast(new FallStarted { Victim = (byte)victimGlobal, PosX = x, PosY = y });
        }

        /// <summary>Client: report a local Taunt emote; the host re-broadcasts it.</summary>
        public void SendTaunt(int actorGlobal, bool hero)
        {
            // Hosts relay through BroadcastTaunt instead; this path is client-only.
            if (_isHost) return;
            _router.Broadcast(new TauntFx { Actor = (byte)actorGlobal, Hero = hero });
        }

        /// <summary>Host: relay a Taunt emote to clients.</summary>
        public void BroadcastTaunt(int actorGlobal, bool hero)
        {
            if (!_isHost) return;
            _router.Broadcast(new TauntFx { Actor = (byte)actorGlobal, Hero = hero });
        }

        /// <summary>Client: report a local Skull emote; the host re-broadcasts it.</summary>
        public void SendSkull(int actorGlobal)
        {
            // Hosts relay through BroadcastSkull instead; this path is client-only.
            if (_isHost) return;
            _router.Broadcast(new SkullEmoteFx { Actor = (byte)actorGlobal });
        }

        /// <summary>Host: relay a Skull emote to clients.</summary>
        public void BroadcastSkull(int actorGlobal)
        {
            if (!_isHost) return;
            _router.Broadcast(new SkullEmoteFx { Actor = (byte)actorGlobal });
        }

        /// <summary>Host: relay a corpse's revive countdown.</summary>
        public void BroadcastReviveTick(int corpseGlobal, float timer)
        {
            if (!_isHost) return;
            _router.Broadcast(new ReviveTick { Corpse = (byte)corpseGlobal, Timer = timer });
        }

        /// <summary>Host: relay a completed body revive (position + remaining discs).</summary>
        public void BroadcastPlayerAlive(int playerGlobal, byte kind, float x, float y, byte discs)
        {
            if (!_isHost) return;
            _router.Broadcast(new PlayerAlive
            {
                Player = (byte)playerGlobal,
                Kind = kind,
                PosX = x,
                PosY = y,
                Discs = discs,
            });
        }
    }
}
