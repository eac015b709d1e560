// Stand-in for the Ygg.BetterRiding plugin: its mount controller's in-the-air test.
using BepInEx;
using UnityEngine;

namespace BetterRiding
{
    [BepInPlugin(Guid, "Better Riding", "1.0.0")]
    public class BetterRidingPlugin : BaseUnityPlugin
    {
        public const string Guid = "Ygg.BetterRiding";
    }
}

namespace BetterRiding.Behaviour
{
    public static class MountController
    {
        // How far below the mount ground still counts as "on the ground".
        public const float GroundDistance = 3f;

        // A mount is in the air unless a ray down from it meets something other than itself
        // within GroundDistance (ground, a piece, whatever it stands on or carries).
        public static bool IsInAir(Sadle saddle)
        {
            var character = saddle != null ? saddle.GetCharacter() : null;
            if (character == null) return false;
            var self = character.transform;
            foreach (var hit in Physics.RaycastAll(self.position + Vector3.up * 0.5f, Vector3.down, GroundDistance + 0.5f, -1, QueryTriggerInteraction.Ignore))
                if (hit.collider != null && hit.collider.transform.root != self.root) return false;
            return true;
        }
    }
}
