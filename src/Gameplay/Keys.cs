using UnityEngine;

namespace ElderDragons.Gameplay
{
    /// <summary>ZDO keys and RPC names in one place, to avoid typos.</summary>
    public static class Keys
    {
        /// <summary>
        /// GetStableHashCode gives the same hash on every machine and session. Renaming any of
        /// these strings orphans values already saved.
        /// </summary>
        public static readonly int Elder = "ed_elder".GetStableHashCode();
        public static readonly int AwokeAt = "ed_awoke".GetStableHashCode();
        public static readonly int Owner = "ed_owner".GetStableHashCode();
        public static readonly int KnockedOut = "ed_ko".GetStableHashCode();
        public static readonly int Released = "ed_released".GetStableHashCode();
        public static readonly int Meals = "ed_meals".GetStableHashCode();
        public static readonly int CarryCount = "ed_carry_n".GetStableHashCode();

        /// <summary>Maximum number of creatures carried at once - slot keys are "ed_carry0".."ed_carry7".</summary>
        public const int MaxCarry = 8;
        /// <summary>
        /// The array must hold exactly MaxCarry entries, one per slot.
        /// </summary>
        public static readonly string[] Carry = { "ed_carry0", "ed_carry1", "ed_carry2", "ed_carry3", "ed_carry4", "ed_carry5", "ed_carry6", "ed_carry7" };

        /// <summary>The altitude a carried creature started its plunge from - the extra fall taken on release.</summary>
        public static readonly int FallFrom = "ed_fall".GetStableHashCode();
        /// <summary>The network time the plunge was taken - older records count as stale.</summary>
        public static readonly int FallAt = "ed_fall_t".GetStableHashCode();

        // Keys Better Riding keeps on the mount.
        public static readonly int BetterRidingOwner = "playerID".GetStableHashCode();
        /// <summary>
        /// These strings must match what Better Riding writes, or its values are no longer read.
        /// </summary>
        public static readonly int BetterRidingCalledFly = "called_pet_fly".GetStableHashCode();

        public const string CarrySelf = "ed_carry_self";
        /// <summary>
        /// RPCs are registered and invoked by name, so every peer must use identical strings.
        /// </summary>
        public const string RpcRecall = "ED_Recall";
        public const string RpcWarp = "ED_Warp";
        public const string RpcArrived = "ED_Arrived";
        public const string RpcMessage = "ED_Message";
        public const string RpcMessageFor = "ED_MessageFor";
        public const string RpcHandOver = "ED_HandOver";
        public const string RpcRelease = "ED_Release";
        public const string RpcLetGo = "ED_LetGo";
    }
}
