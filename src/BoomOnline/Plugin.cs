using BepInEx;
using BepInEx.Logging;
using BoomOnline.Game;
using HarmonyLib;
using UnityEngine;

namespace BoomOnline
{
    [BepInPlugin("com.boomfu.online", "BoomOnline", "0.1.0")]
    public class Plugin : BaseUnityPlugin
    {
        public static Plugin Instance { get; private set; }
        public static ManualLogSource Log { get; private set; }

        public Session Session { get; private set; }
        public GameAdapter Adapter { get; private set; }

        // Delay applied when interpolating remote snapshots.
        public float InterpolationDelaySeconds { get; set; } = 0.02f;

        // Fixed 50 Hz step for the state sync ticks.
        private const float StateSyncStep = 0.02f;

        private float _stateSyncAccumulator;

        private void Awake()
        {
            Instance = this;
            Log = Logger;
            gameObject.AddComponent<BackgroundExecution>();

            // Runs before the Session is constructed, so the instance created below starts with
            // this id already in place.
            Session.OverrideMachineId(LoadOrCreateMachineId());

            Session = new Session(m => Log.LogInfo(m), () => Time.unscaledTime);
            Adapter = new GameAdapter(Session, m => Log.LogInfo(m));
            Adapter.Hook(new Harmony("com.boomfu.online"));

            // Lets the session ask the adapter whether a networked match is running, without
            // holding a reference to it.
            Session.MatchActiveProbe = () => Adapter.IsNetworkedMatch;

            Log.LogInfo("BoomOnline v0.1.0 loaded (BoomNet protocol v66).");
        }

        // Our account id when the Steam client is up; otherwise an id cached
        // in the config, so the machine id stays stable across launches.
        // 0 only if the config cannot be read or written.
        private static int LoadOrCreateMachineId()
        {
            var steam = SteamUtil.LocalSteamId();
            if (steam != 0)
            {
                // A truncated low word of 0 is mapped to 1.
                int pinned = unchecked((int)steam);
                // A Steam id whose low 32 bits are zero would truncate to 0, so it becomes 1 and
                // the id always stays non-zero.
                return pinned == 0 ? 1 : pinned;
            }

            string path = System.IO.Path.Combine(Paths.ConfigPath, "BoomOnline.machineid");
            try
            {
                if (System.IO.File.Exists(path)
                    && int.TryParse(System.IO.File.ReadAllText(path).Trim(), out var cached)
                    && cached != 0)
                {
                    return cached;
                }

                // Persists the session's current id so the next launch without Steam reads back
                // the same value.
                System.IO.File.WriteAllText(path, Session.LocalMachineId.ToString());
                return Session.LocalMachineId;
            }
            catch
            {
                return 0;  // unwritable config
            }
        }

        // Tick on the unscaled clock: the game changes Time.timeScale, while
        // the session assumes wall time for its pump and send pacing.
        private void Update()
        {
            float wallDt = Time.unscaledDeltaTime;

            Session.Tick(wallDt);

            // Checked after the session tick, so a leave requested during this frame is carried
            // out before the sync ticks run.
            if (Adapter.ConsumePendingSessionLeave())
                Session.Leave();

            _stateSyncAccumulator += wallDt;
            if (_stateSyncAccumulator >= StateSyncStep)
            {
                // If more than four steps of time have piled up, such as after a stall, the
                // backlog is dropped instead of running catch-up ticks; otherwise the remainder
                // carries over. With 0.05 s accrued, 0.03 s carries over; with 0.1 s, it resets to
                // 0.
                _stateSyncAccumulator = _stateSyncAccumulator > StateSyncStep * 4f ? 0f : _stateSyncAccumulator - StateSyncStep;

                Adapter.HostHazardTick();
                Adapter.ReviveSyncTick();
                Adapter.RoundGateTick();
                Adapter.FlowCueDrainTick();
                Adapter.LobbyReenterTick();
                Adapter.CaptureTick();
                Adapter.DiscTick();
                Adapter.PowerupTick();
                Adapter.WorldTick();
                Adapter.DecoyTick();
            }
        }

        private void LateUpdate()
        {
            // Remote state is applied in LateUpdate, after the game's own Update has moved local
            // objects, and each proxy is drawn the interpolation delay behind the newest snapshot.
            Adapter.ApplyTick(Time.unscaledDeltaTime, InterpolationDelaySeconds);
            Adapter.DiscPaintTick(Time.unscaledDeltaTime, InterpolationDelaySeconds);
            Adapter.DecoyPaintTick(Time.unscaledDeltaTime, InterpolationDelaySeconds);
            Adapter.PredictPickupTick();

            Adapter.PumpClientFx();

            // Pending kills are pumped last, after every proxy and effect has been updated for
            // this frame.
            Adapter.PumpPendingKills();
        }
    }
}
