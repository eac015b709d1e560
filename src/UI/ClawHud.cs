/*
 * Shows a single shared hint line on Jotunn's front GUI layer and is meant to be called
 * repeatedly. Show hides the line when hints are off, the game is headless, there is no Hud, the
 * HUD is hidden or the elder cannot grab. Otherwise it builds the text on first use and recomputes
 * the line at most every 0.2 s. The line offers to release carried objects or names the FindTarget
 * result, prefixed with the configured grab key.
 */
using ElderDragons.Gameplay;
using Jotunn.Managers;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace ElderDragons.UI
{
    /// <summary>On-screen claw hint for an elder that can grab: grab target or let go.</summary>
    public static class ClawHud
    {
        /// <summary>
        /// Static state serves every elder: there is one hint object, and a switch of elder can
        /// show the previous line for up to 0.2 s.
        /// </summary>
        private static GameObject _go;
        private static Text _text;
        private static float _nextLook;
        private static string _line = "";

        public static void Show(Elder e)
        {
            if (e == null || !e.CanGrab || !Cfg.ShowHints.Value || GUIManager.IsHeadless()
                || Hud.instance == null || Hud.IsUserHidden())
            {
                if (_go != null && _go.activeSelf) _go.SetActive(false);
                return;
            }
            // Build fails while the front GUI is not available yet; nothing is shown, and the next
            // call retries.
            if (_go == null && !Build()) return;
            if (!_go.activeSelf) _go.SetActive(true);

            if (Time.time >= _nextLook)                  // re-scan five times a second, not every frame
            {
                _nextLook = Time.time + 0.2f;
                _line = Line(e);
            }
            if (_text.text != _line) _text.text = _line;
        }

        private static string Line(Elder e)
        {
            string key = "<color=yellow><b>[" + Cfg.GrabKey.Value + "]</b></color> ";
            // The release line names only the first live carried object and counts the rest, so
            // three live ones read "Name +2". If Carrying is set but all entries are null, the
            // grab branch is used.
            if (e.Carrying && e.CarriedHere.Any(c => c != null))
            {
                var carried = e.CarriedHere.Where(c => c != null).ToList();   // the live ones only
                string what = carried.Count > 0 && carried[0] != null ? Name(carried[0].gameObject) : "";
                if (carried.Count > 1) what += " +" + (carried.Count - 1);
                return key + Lang.T("ed_claw_letgo", what);
            }
            var t = e.FindTarget();
            if (t.Kind == Elder.Hold.None)
                return "<color=#bbbbbb>" + Lang.T("ed_claw_none") + "</color>";
            return key + Lang.T("ed_claw_grab", t.Name);
        }

        /// <summary>
        /// Names are tried in order: a character's hover name, the item's localized shared name, a
        /// hoverable's name, then the bare prefab name.
        /// </summary>
        private static string Name(GameObject go)
        {
            var c = go.GetComponent<Character>(); if (c != null) return c.GetHoverName();
            var item = go.GetComponent<ItemDrop>();
            if (item != null) return Lang.L(item.m_itemData.m_shared.m_name);
            var h = go.GetComponent<Hoverable>(); return h != null ? Lang.L(h.GetHoverName()) : Utils.GetPrefabName(go);
        }

        private static bool Build()
        {
            if (GUIManager.CustomGUIFront == null) return false;
            var gui = GUIManager.Instance;
            // The text is anchored at bottom centre, 190 px up, in a 700×32 box in 20 pt bold
            // white with a black outline and no size fitter.
            _go = gui.CreateText("", GUIManager.CustomGUIFront.transform,
                new Vector2(0.5f, 0f), new Vector2(0.5f, 0f), new Vector2(0, 190),
                gui.AveriaSerifBold, 20, Color.white, true, Color.black, 700, 32, false);
            _go.name = "ed_claw_hint";
            _text = _go.GetComponent<Text>();
            _text.alignment = TextAnchor.MiddleCenter;
            _text.supportRichText = true;
            _text.raycastTarget = false;
            return true;
        }
    }
}
