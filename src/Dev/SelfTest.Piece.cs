/*
 * Runs a coroutine scenario that builds the totem piece with the hammer as a player would and
 * reports each outcome through Check and Note. It stages the world, gives the player the totem's
 * materials twice over and a hammer, and selects the totem in the hammer's build list. It then
 * places one totem rotated, steps through manual snap points to stack a second on top, damages and
 * repairs the lower one, and removes both while counting the dropped materials. Many steps yield a
 * frame or a real-time wait so the ghost, camera and world update before they are read. Every exit
 * unequips the hammer and turns god mode back on.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using ElderDragons.Gameplay;
using UnityEngine;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

namespace ElderDragons.Dev
{
    public partial class SelfTest : MonoBehaviour
    {
        private IEnumerator Scenario_PIECE()
        {
            AgeTheWorld(40000);
            yield return StartCoroutine(Stage(8));

            Vector3 p0 = _stage;
            Player p = Player.m_localPlayer;
            // God mode is switched off and the placement cost is switched back on, so that
            // building really spends materials and can be checked.
            p.SetGodMode(false);
            p.m_noPlacementCost = false;
            // A station to attach to, and the totem to hammer on top of it.
            GameObject prefab = ZNetScene.instance.GetPrefab(Pieces.TotemPrefab);
            Piece totem = prefab.GetComponent<Piece>();
            Inventory inv;

            Check(totem.m_canBeRemoved && prefab.GetComponent<WearNTear>() != null, "piece: the totem can be removed and repaired (Piece + WearNTear)");
            Check(totem.m_resources.All(r => r.m_recover), "piece: all its materials come back when it is taken down");
            Check(SnapPoints(prefab).Count >= 2, "piece: it has snap points (" + SnapPoints(prefab).Count + ": " + string.Join(", ", SnapPoints(prefab).Select(s => s.name + " " + s.localPosition.ToString("F2"))) + ")");
            Place("piece_stonecutter", p0 + new Vector3(6f, 0f, -6f));
            inv = p.GetInventory();
            // Each requirement is added at twice its amount, enough for the two totems built
            // below.
            foreach (Piece.Requirement r in totem.m_resources)
            {
                inv.AddItem(r.m_resItem.gameObject, r.m_amount * 2);
            }
            if (inv.GetItem("$item_hammer", -1) == null)
            {
                inv.AddItem(ObjectDB.instance.GetItemPrefab("Hammer"), 1);
            }
            ItemDrop.ItemData hammer = inv.GetItem("$item_hammer", -1);
            p.EquipItem(hammer);
            foreach (Piece.Requirement r in totem.m_resources)
            {
                p.AddKnownItem(r.m_resItem.m_itemData);
            }
            Stand(p, p0 + new Vector3(3f, 0f, -6f));
            string station = totem.m_craftingStation != null ? totem.m_craftingStation.m_name : "";
            // Waits up to 5 s for the player, standing 3 m from the stonecutter, to know the
            // totem's station; an empty name means the totem needs no station, so nothing is
            // waited for.
            yield return WaitFor(() => station == "" || p.m_knownStations.ContainsKey(station), 5f);
            Note("piece: the player knows the station '" + station + "': " + (station == "" || p.m_knownStations.ContainsKey(station)));
            p.UpdateKnownRecipesList();
            yield return null;

            p.UpdateAvailablePiecesList();
            bool inInventory = p.m_buildPieces != null && p.m_buildPieces.GetPieceIndex(totem, out Vector2Int tile, out Piece.PieceCategory cat);
            Check(inInventory, "piece: the totem is in the hammer");
            // No camera has been aimed yet at this point, so this exit only has to unequip the
            // hammer and restore god mode.
            if (!inInventory) { p.UnequipItem(hammer); p.SetGodMode(true); yield break; }
            p.m_buildPieces.GetPieceIndex(totem, out tile, out cat);
            p.m_buildPieces.SetCategory(cat);
            p.SetSelectedPiece(tile);
            Note("piece: hammer category " + cat);

            // --- Rotation: the hammer turns the ghost.
            Stand(p, p0 + new Vector3(0f, 0f, -4f));
            p.SetLookDir(Vector3.forward);
            p.UpdateEyeRotation();
            yield return new WaitForSecondsRealtime(0.5f);
            // Despite its name, this maps each material's display name to its requirement amount,
            // not to an inventory count.
            Dictionary<string, int> before = totem.m_resources.ToDictionary(r => r.m_resItem.m_itemData.m_shared.m_name, r => r.m_amount);
            // The check below expects 67.5°, that is three rotation steps of 22.5°.
            p.m_placeRotation = 3;
            Vector3 target = p0 + new Vector3(0f, 0f, 0f);
            target.y = ZoneSystem.instance.GetGroundHeight(target);
            AimCamera(target);
            yield return null;
            p.UpdatePlacementGhost(false);
            GameObject ghost = p.m_placementGhost;
            float ghostYaw = ghost != null ? ghost.transform.eulerAngles.y : -1f;
            Note("piece: ghost status " + p.m_placementStatus + ", yaw " + ghostYaw.ToString("0.0"));
            Check(ghost != null && Mathf.Abs(Mathf.DeltaAngle(ghostYaw, 67.5f)) < 0.1f, "piece: the ghost turns with the wheel (" + ghostYaw.ToString("0.0") + "°, want 67.5°)");

            // This snapshot of the totems that already exist lets the new one be found as the one
            // not in the set.
            HashSet<ElderTotem> have = new HashSet<ElderTotem>(BuiltTotems());
            bool placed = p.m_placementStatus == Player.PlacementStatus.Valid && p.TryPlacePiece(totem);
            // Resources are consumed only when the placement actually succeeded.
            if (placed) p.ConsumeResources(totem.m_resources, 0);
            yield return new WaitForSecondsRealtime(0.8f);

            ElderTotem first = BuiltTotems().FirstOrDefault(t => !have.Contains(t));
            Check(placed && first != null, "piece: built with the hammer (" + p.m_placementStatus + ")");
            if (first == null) { GameCamera.instance.enabled = true; p.UnequipItem(hammer); p.SetGodMode(true); yield break; }
            _spawned.Add(first.gameObject);
            Check(Mathf.Abs(Mathf.DeltaAngle(first.transform.eulerAngles.y, 67.5f)) < 0.1f,
                "piece: it stands turned as placed (" + first.transform.eulerAngles.y.ToString("0.0") + "°)");
            // With r.m_amount = 4, the 8 added earlier minus the 4 consumed leaves 4, which equals
            // before[name]. The check holds when the inventory held none of that material at the
            // start.
            Check(totem.m_resources.All(r => inv.CountItems(r.m_resItem.m_itemData.m_shared.m_name) == before[r.m_resItem.m_itemData.m_shared.m_name]), "piece: building it took its materials");

            // --- Stack a second totem on it.
            List<Transform> snaps = SnapPoints(first.gameObject);
            // The top snap points are those within 5 cm of the highest one. Their average, lowered
            // by 0.1 m, is the aim point used for snapping.
            float topY = snaps.Max(t => t.position.y);
            List<Transform> top = snaps.Where(t => t.position.y > topY - 0.05f).ToList();
            Vector3 centre = top.Aggregate(Vector3.zero, (s, t) => s + t.position) / top.Count + Vector3.down * 0.1f;
            Vector3 eyeNow = p.m_eye.position;
            Transform nearest = top.OrderBy(t => Vector3.Distance(t.position, eyeNow)).First();
            // The aim point lies 20% of the way from the nearest top snap point toward the raised
            // centre, then 5 cm lower. With the nearest point at y 2.0 and the centre at 1.9, this
            // gives 2.0 − 0.05 = 1.95.
            Vector3 camAt = Vector3.Lerp(nearest.position, centre + Vector3.up * 0.1f, 0.2f) + Vector3.down * 0.05f;
            p.m_placeRotation = 0;

            // Step through the ghost's snap points, as Q/E does.
            List<Vector3> at = new List<Vector3>();
            // n = -1 aims at camAt with no manual snap point and only records the ghost. Each n
            // from 0 to at most 2 must bring one of the ghost's snap points within 10 mm of one of
            // the placed totem's.
            for (int n = -1; n < Mathf.Min(3, SnapPoints(prefab).Count); n++)
            {
                p.m_manualSnapPoint = n;
                AimCamera(n < 0 ? camAt : centre);
                yield return null;
                p.UpdatePlacementGhost(false);
                GameObject g = p.m_placementGhost;
                if (g == null || !g.activeSelf) { Check(false, "piece: a ghost to snap (snap point " + n + ", " + p.m_placementStatus + ")"); continue; }
                float best = 99f;
                string pair = "";
                foreach (Transform s in SnapPoints(g))
                {
                    foreach (Transform o in snaps)
                    {
                        float x = Vector3.Distance(s.position, o.position);
                        if (x < best) { best = x; pair = s.name + "→" + o.name; }
                    }
                }
                at.Add(g.transform.position);
                Note("piece: snap point " + n + ": ghost at " + g.transform.position.ToString("F2") + ", " + pair + " " + (best * 1000f).ToString("0.0") + " mm, status " + p.m_placementStatus);
                if (n >= 0) Check(best < 0.01f, "piece: Q/E snaps the ghost onto the totem (its snap point " + n + ", " + (best * 1000f).ToString("0.0") + " mm)");
            }
            // at[1] and at[2] are the ghost positions for snap points 0 and 1, so they must be
            // more than 0.2 m apart.
            if (at.Count >= 3) Check(Vector3.Distance(at[1], at[2]) > 0.2f, "piece: Q/E moves the ghost to its other snap point");

            p.m_manualSnapPoint = 2;
            AimCamera(centre);
            yield return null;
            p.UpdatePlacementGhost(false);
            Note("piece: stacking with snap point " + p.m_manualSnapPoint + ", ghost at " + (p.m_placementGhost != null ? p.m_placementGhost.transform.position.ToString("F2") : "none") + ", first at " + first.transform.position.ToString("F2"));
            have = new HashSet<ElderTotem>(BuiltTotems());
            bool stacked = p.m_placementStatus == Player.PlacementStatus.Valid && p.TryPlacePiece(totem);
            if (stacked) p.ConsumeResources(totem.m_resources, 0);
            yield return new WaitForSecondsRealtime(2f);
            ElderTotem second = BuiltTotems().FirstOrDefault(t => !have.Contains(t));
            Check(stacked && second != null, "piece: a second totem stacks on the first (" + p.m_placementStatus + ")");
            if (second != null)
            {
                _spawned.Add(second.gameObject);
                WearNTear w2 = second.GetComponent<WearNTear>();
                Note("piece: stacked support " + w2.GetSupport().ToString("0") + " of max " + w2.GetMaxSupport().ToString("0") + ", " + (second.transform.position.y - first.transform.position.y).ToString("0.00") + " m above the first");
                // The second totem must stand 2 m higher, within 5 cm, and within 1.5 m
                // horizontally of the first.
                Check(Mathf.Abs(second.transform.position.y - first.transform.position.y - 2f) < 0.05f && Utils.DistanceXZ(second.transform.position, first.transform.position) < 1.5f,
                    "piece: the second totem stands on top of the first, one totem higher");
                Check(w2.GetSupport() > w2.GetMinSupport(), "piece: the stacked totem is held up");
            }

            // --- The hammer repairs it. Damage it, point the hammer, and the health comes back.
            WearNTear wnt = first.GetComponent<WearNTear>();
            // Writing the ZDO health directly sets the first totem to 40% of its full health
            // without hitting it.
            wnt.m_nview.GetZDO().Set(ZDOVars.s_health, wnt.m_health * 0.4f);
            AimCamera(first.transform.position + Vector3.up * 0.8f);
            yield return null;
            p.UpdateWearNTearHover();
            Piece hovered = p.GetHoveringPiece();
            p.Repair(hammer, hovered);
            yield return null;
            // Passes only if the hovered piece is the first totem and its health is back above
            // 99%.
            Check(hovered == first.GetComponent<Piece>() && wnt.GetHealthPercentage() > 0.99f, "piece: the hammer repairs it (" + (wnt.GetHealthPercentage() * 100f).ToString("0") + " %)");

            // --- And it takes them down again, materials back.
            List<string> names = totem.m_resources.Select(r => r.m_resItem.name).ToList();
            // The totems are taken down top to bottom, so the upper one goes while it still rests
            // on the lower one.
            foreach (ElderTotem t in new[] { second, first })
            {
                if (t == null) continue;
                Vector3 spot = t.transform.position;
                // The materials count as returned if, of each, at least its amount more lies here
                // after removal than before.
                Dictionary<string, int> dropsBefore = DropsNear(spot, names);
                // The upper totem is aimed 0.4 m above its base and the lower one 0.8 m above its
                // base.
                AimCamera(t.transform.position + Vector3.up * (t == second ? 0.4f : 0.8f));
                yield return null;
                bool taken = p.RemovePiece();
                yield return new WaitForSecondsRealtime(1f);
                Dictionary<string, int> dropsAfter = DropsNear(spot, names);
                string back = string.Join(", ", totem.m_resources.Select(r => r.m_resItem.name + " " + r.m_amount));
                // If a material is absent from the drops after removal, TryGetValue fails and the
                // whole check fails.
                bool materials = totem.m_resources.All(r => dropsAfter.TryGetValue(r.m_resItem.name, out int a) && a - dropsBefore[r.m_resItem.name] >= r.m_amount);
                // A destroyed Unity object compares equal to null, so t == null means it was taken
                // down; two destroyed ones compare equal too, so upper and lower go by reference.
                Check(taken && t == null && materials, "piece: the hammer takes the " + (ReferenceEquals(t, second) ? "upper" : "lower") + " totem down, materials back: " + back);
            }

            // The game camera is turned back on after the scenario's manual aiming.
            GameCamera.instance.enabled = true;
            p.UnequipItem(hammer);
            p.SetGodMode(true);
        }
    }
}
