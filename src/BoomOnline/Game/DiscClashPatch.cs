/*
 * After a disc collision on a networked host, reports it to GameAdapter as either a clash with
 * another projectile or a bounce off anything else. The prefix saves the disc's velocity before
 * the original collision code runs. The postfix uses that saved velocity to compute speeds and
 * ratios against the disc's speedLimit.
 */
using HarmonyLib;
using UnityEngine;

namespace BoomOnline.Game
{
    [HarmonyPatch(typeof(Disc), "CollisionEnter2D")]
    internal static class DiscClashPatch
    {
        static void Prefix(Disc __instance, out Vector2 __state)
        {
            // This is the velocity from before the stock handler runs, or zero when the instance
            // is null.
            __state = __instance != null ? __instance.velocity : Vector2.zero;
        }

        static void Postfix(Disc __instance, Vector2 normal, Collider2D collider, Vector2 __state)
        {
            GameAdapter a = GameAdapter.Active;
            if (a == null || !a.NetworkedStart || !a.HostRole || __instance == null || collider == null) return;

            float limit = __instance.speedLimit;

            if (collider.gameObject.layer == LayerMask.NameToLayer("Projectile"))
            {
                Projectile other = collider.gameObject.GetComponent<Projectile>();
                if (other == null) return;
                // Closing speed of the two projectiles. For example, a disc at (10,0) against a
                // projectile at (-5,0) gives 15, which with a speedLimit of 30 gives a ratio of
                // 0.5.
                float rel = (__state - other.velocityStored).magnitude;
                float ratio = limit > 0f ? rel / limit : 0f;
                a.OnHostDiscClash(__instance, normal, ratio);
                return;
            }

            // Broadcast every environment bounce so the bounce sound replays on every client.
            float vMag = __state.magnitude;
            // The volume is the pre-bounce speed clamped to 0–80, so a speed of 95 gives 80. A
            // speedLimit of zero or less yields a ratio of 0.
            float volume = Mathf.Clamp(vMag, 0f, 80f);
            float ratioEnv = limit > 0f ? vMag / limit : 0f;
            byte mat = ResolveObstacleMaterial(collider);
            a.OnHostDiscBounce(__instance, normal, mat, volume, ratioEnv);
        }

        // Map the obstacle's material to the relayed material code.
        private static byte ResolveObstacleMaterial(Collider2D collider)
        {
            if (!collider.CompareTag("InteractiveObstacle"))
                return 0;
            InteractiveObstacle io = collider.GetComponent<InteractiveObstacle>();
            if (io == null) return 0;
            switch (io.obstacleMaterial)
            {
                case InteractiveObstacle.ObstacleMaterial.leaf: return 1;
                case InteractiveObstacle.ObstacleMaterial.indestructibleMetal: return 2;
                case InteractiveObstacle.ObstacleMaterial.woodPlus: return 3;
                case InteractiveObstacle.ObstacleMaterial.stone: return 4;
                default: return 0;
            }
        }
    }
}
