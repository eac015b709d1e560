/*
 * An in-world totem that the local player can use to start a recall, at most once every five
 * seconds per totem. A successful use calls Recall.Call with the player and this transform, plays
 * the call effect and sets a three-second glow window, which Update turns into extra rune light.
 * The cooldown and glow times are local to each instance and are not synced.
 */
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace ElderDragons.Gameplay
{
    /// <summary>
    /// The stone that answers: using it starts a recall, with a cooldown, and makes its rune glow.
    /// </summary>
    public class ElderTotem : MonoBehaviour, Hoverable, Interactable
    {
        const float Cooldown = 5f;

        Light _rune;
        float _glowUntil;
        /// <summary>
        /// Starting far in the past lets the first use pass the cooldown check.
        /// </summary>
        float _lastCall = -999f;
        ZNetView _nview;

        void Awake()
        {
            _nview = GetComponent<ZNetView>();
            var rune = transform.Find("rune_light");
            if (rune != null) _rune = rune.GetComponent<Light>();
        }

        public string GetHoverName() => Lang.T("ed_totem");
        public float GetHoverOffset() => 0f;

        public string GetHoverText()
        {
            if (_nview == null || !_nview.IsValid()) return "";
            var text = Lang.T("ed_totem") + "\n[<color=yellow><b>$KEY_Use</b></color>] " + Lang.T("ed_totem_call");
            return Localization.instance.Localize(text);
        }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            if (hold || !(user is Player player) || player != Player.m_localPlayer) return false;
            // Without access the use is still reported as handled, but nothing is called.
            if (!PrivateArea.CheckAccess(transform.position)) return true;
            if (Time.time - _lastCall < Cooldown)
            {
                player.Message(MessageHud.MessageType.Center, Lang.T("ed_totem_wait"));
                return true;
            }
            _lastCall = Time.time;
            Recall.Call(player, transform);
            Visual.Fx.TotemCall(transform.position);
            _glowUntil = Time.time + 3f;
            player.m_zanim.SetTrigger("interact");
            return true;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

        /// <summary>The rune burns brighter while Elders answer the call - readable from a distance.</summary>
        void Update()
        {
            if (_rune == null) return;
            var now = Time.time;
            // Surge rises from 0 to a peak of 4 halfway (1.5 s left) and falls back to 0, so
            // intensity tops out near 4.75.
            var surge = now < _glowUntil ? 4f * Mathf.Sin((_glowUntil - now) / 3f * Mathf.PI) : 0f;
            _rune.intensity = 0.6f + 0.15f * Mathf.Sin(now * 1.3f) + Mathf.Max(0f, surge);
        }
    }
}
