using System.Collections.Generic;
using HarmonyLib;
using ElderDragons.Gameplay;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace ElderDragons
{
    /// <summary>
    /// The Elder Totem, a piece to call a player's Elder Dragons.
    /// A clone of a vanilla stone pillar, crowned with Moder's head.
    /// </summary>
    public static class Pieces
    {
        /// <summary>Prefab name of the totem.</summary>
        public const string TotemPrefab = "piece_eldertotem";

        /// <summary>Vanilla pillar the totem is modelled on.</summary>
        private const string BasePrefab = "stone_pillar";

        /// <summary>Trophy delivering the crown worn on the pillar.</summary>
        private const string TrophyPrefab = "TrophyDragonQueen";

        /// <summary>Width across the brows, in metres.</summary>
        private const float CrownWidth = 1.3f;

        /// <summary>The registered totem prefab, if any.</summary>
        public static GameObject Totem { get; private set; }

        /// <summary>Starts watching for the vanilla prefabs to be there.</summary>
        public static void Init()
        {
            // Add clones stone_pillar and looks up Moder's trophy, so it can only run once vanilla
            // prefabs exist. It unsubscribes itself after its one attempt.
            PrefabManager.OnVanillaPrefabsAvailable += Add;
            // The server's recipe and station replace the local ones on join, so the prefab is
            // rewritten with them.
            SynchronizationManager.OnConfigurationSynchronized += (_, __) => ApplyConfig();
            // A served piece takes its cost from the client's copy of the prefab. So it is not
            // only synchronised on join, it is written to the prefab again as soon as it changes:
            // changing TotemRecipe on a running server changes what the players can build.
            Cfg.TotemRecipe.SettingChanged += (_, __) => ApplyConfig();
            Cfg.TotemStation.SettingChanged += (_, __) => ApplyConfig();
        }

        /// <summary>
        /// Writes the configured recipe and crafting station into the totem prefab.
        /// </summary>
        public static void ApplyConfig()
        {
            // Before Add has registered the totem there is nothing to write to. Add reads the
            // configuration itself.
            if (Totem == null)
            {
                return;
            }
            try
            {
                var piece = Totem.GetComponent<Piece>();
                var resources = new List<Piece.Requirement>();
                foreach (var req in ParseRecipe(Cfg.TotemRecipe.Value))
                {
                    var item = FindPrefab(req.Item)?.GetComponent<ItemDrop>();
                    // An unknown item is skipped with a warning rather than failing the whole
                    // recipe.
                    if (item == null)
                    {
                        ElderDragonsPlugin.Log.LogWarning($"Totem recipe: unknown item '{req.Item}'.");
                        continue;
                    }
                    resources.Add(new Piece.Requirement
                    {
                        m_resItem = item,
                        m_amount = req.Amount,
                        m_recover = true
                    });
                }
                // With an empty or wholly invalid recipe the previous cost stays, so the totem
                // never becomes free this way.
                if (resources.Count > 0)
                {
                    piece.m_resources = resources.ToArray();
                }
                var stationName = Cfg.TotemStation.Value;
                // A blank setting means no station is needed. An unknown name, by contrast, keeps
                // whatever station was set before.
                if (string.IsNullOrWhiteSpace(stationName))
                {
                    piece.m_craftingStation = null;
                }
                else
                {
                    var station = FindPrefab(stationName.Trim())?.GetComponent<CraftingStation>();
                    if (station != null)
                    {
                        piece.m_craftingStation = station;
                    }
                    else
                    {
                        ElderDragonsPlugin.Log.LogWarning($"Totem station: unknown crafting station '{stationName}'.");
                    }
                }
            }
            catch (System.Exception ex)
            {
                // Changes already written before the exception stay on the prefab.
                ElderDragonsPlugin.Log.LogWarning("Could not apply the totem recipe: " + ex.Message);
            }
        }

        /// <summary>
        /// Finds an item or other prefab by its name, whether or not Jotunn had a chance to
        /// register it.
        /// </summary>
        /// <remarks>
        /// The game's own <see cref="ObjectDB"/> and <see cref="ZNetScene"/> are checked first;
        /// <see cref="PrefabManager.GetPrefab"/> may throw for names it does not know.
        /// </remarks>
        internal static GameObject FindPrefab(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return null;
            }
            GameObject prefab = null;
            if (ObjectDB.instance != null)
            {
                prefab = ObjectDB.instance.GetItemPrefab(name);
            }
            if (prefab == null && ZNetScene.instance != null)
            {
                prefab = ZNetScene.instance.GetPrefab(name);
            }
            if (prefab == null)
            {
                try
                {
                    prefab = PrefabManager.Instance.GetPrefab(name);
                }
                catch (System.Exception)
                {
                    // Jotunn does not know this prefab either.
                }
            }
            return prefab;
        }

        /// <summary>Clones the pillar and registers it.</summary>
        private static void Add()
        {
            try
            {
                var config = new PieceConfig
                {
                    Name = "$ed_totem",
                    Description = "$ed_totem_desc",
                    PieceTable = "Hammer",
                    Category = "Misc",
                    CraftingStation = Cfg.TotemStation.Value ?? ""
                };
                foreach (var req in ParseRecipe(Cfg.TotemRecipe.Value))
                {
                    config.AddRequirement(req);
                }

                var piece = new CustomPiece(TotemPrefab, BasePrefab, config);
                if (piece.PiecePrefab == null)
                {
                    ElderDragonsPlugin.Log.LogError("Cloning stone_pillar failed; no Elder Totem.");
                    return;
                }
                // The clone starts from stone_pillar's piece, so a blank setting is cleared
                // explicitly here.
                if (string.IsNullOrWhiteSpace(Cfg.TotemStation.Value))
                {
                    piece.PiecePrefab.GetComponent<Piece>().m_craftingStation = null;
                }
                // Crowned before the icon is rendered, so the build menu shows the head and the
                // light.
                Crown(piece.PiecePrefab);

                var icon = RenderIcon(piece.PiecePrefab, Quaternion.Euler(-14f, 210f, 0f));
                if (icon != null)
                {
                    piece.PiecePrefab.GetComponent<Piece>().m_icon = icon;
                }

                PieceManager.Instance.AddPiece(piece);
                // Set only after registration succeeds. On failure it stays null, and ApplyConfig
                // does nothing.
                Totem = piece.PiecePrefab;
            }
            catch (System.Exception ex)
            {
                ElderDragonsPlugin.Log.LogError("Could not register the Elder Totem: " + ex);
            }
            finally
            {
                // Runs whether or not cloning worked, so the totem is never cloned twice.
                PrefabManager.OnVanillaPrefabsAvailable -= Add;
            }
        }

        /// <summary>
        /// Seats the trophy on top of the pillar and adds a rune light.
        /// </summary>
        private static void Crown(GameObject prefab)
        {
            var local = LocalBounds(prefab);
            // Falls back to 2 m when the pillar has no measurable mesh (under 1 cm tall).
            float topY = local.size.y > 0.01f ? local.max.y : 2f;

            var trophy = FindPrefab(TrophyPrefab);
            // The attach prefab is the model the trophy shows on an item stand.
            var headPrefab = trophy != null ? ItemStand.GetAttachPrefab(trophy) : null;
            if (headPrefab != null)
            {
                // The head without colliders (the pillar's own do their job) and without
                // particle emitters.
                var crown = new GameObject("ed_totem_crown");
                crown.transform.SetParent(prefab.transform, false);
                var head = Object.Instantiate(headPrefab, crown.transform, false);
                head.name = "head";
                head.transform.localPosition = Vector3.zero;
                head.transform.localRotation = Quaternion.identity;
                foreach (var collider in head.GetComponentsInChildren<Collider>(true))
                {
                    // Removed immediately, so the bounds measured next and the registered prefab
                    // no longer contain them.
                    Object.DestroyImmediate(collider);
                }
                foreach (var particle in head.GetComponentsInChildren<ParticleSystem>(true))
                {
                    // One nested under another emitter's object is already gone with it.
                    if (particle == null) continue;
                    Object.DestroyImmediate(particle.gameObject);
                }

                var headBounds = LocalBounds(crown);
                // The wider of the two horizontal sides, floored at 1 cm against division by zero.
                // A 2.6 m wide head gets a scale of 1.3 / 2.6 = 0.5. One 0.1 m wide would need 13
                // and is capped at 6.
                float width = Mathf.Max(headBounds.size.x, headBounds.size.z, 0.01f);
                float scale = Mathf.Clamp(CrownWidth / width, 0.2f, 6f);
                crown.transform.localScale = Vector3.one * scale;
                // Sits centred on the top of the pillar.
                crown.transform.localPosition = new Vector3(
                    local.center.x - headBounds.center.x * scale,
                    topY - headBounds.min.y * scale - 0.02f,
                    local.center.z - headBounds.center.z * scale);
                // New objects start on the default layer, so the crown is moved to the pillar's
                // layer.
                SetLayer(crown, prefab.layer);
            }
            else
            {
                ElderDragonsPlugin.Log.LogWarning("Moder's trophy was not found; the totem is a bare pillar.");
            }

            var runes = new GameObject("rune_light");
            runes.transform.SetParent(prefab.transform, false);
            // At three quarters of the pillar's height, 35 cm in front of its +z face.
            runes.transform.localPosition = new Vector3(local.center.x, topY * 0.75f, local.max.z + 0.35f);
            var light = runes.AddComponent<Light>();
            light.type = LightType.Point;
            light.color = new Color(1f, 0.55f, 0.2f);
            light.range = 6f;
            light.intensity = 0.6f;
            light.shadows = LightShadows.None;

            var destructible = prefab.GetComponent<WearNTear>();
            if (destructible != null)
            {
                destructible.m_health = 1500f;
            }
            var piece = prefab.GetComponent<Piece>();
            if (piece != null)
            {
                piece.m_noInWater = true;
            }

            // Added to the prefab so every placed totem carries it.
            prefab.AddComponent<ElderTotem>();
        }

        /// <summary>Unions the local-space extent of a prefab's meshes.</summary>
        private static Bounds LocalBounds(GameObject go)
        {
            // The flag keeps the zero-size default box at the origin out of the union. With no
            // mesh at all, a zero box is returned.
            var bounds = new Bounds();
            bool any = false;
            foreach (var renderer in go.GetComponentsInChildren<MeshRenderer>(true))
            {
                var filter = renderer.GetComponent<MeshFilter>();
                if (filter == null || filter.sharedMesh == null)
                {
                    continue;
                }
                var mesh = filter.sharedMesh.bounds;
                // All eight corners are transformed, because a rotated child's box is not aligned
                // with the prefab's axes.
                for (int i = 0; i < 8; i++)
                {
                    var corner = new Vector3(
                        (i & 1) == 0 ? mesh.min.x : mesh.max.x,
                        (i & 2) == 0 ? mesh.min.y : mesh.max.y,
                        (i & 4) == 0 ? mesh.min.z : mesh.max.z);
                    // Child mesh space goes to world and then back into the space of go, so go's
                    // own transform does not count.
                    var point = go.transform.InverseTransformPoint(renderer.transform.TransformPoint(corner));
                    if (!any)
                    {
                        bounds = new Bounds(point, Vector3.zero);
                        any = true;
                    }
                    else
                    {
                        bounds.Encapsulate(point);
                    }
                }
            }
            return bounds;
        }

        /// <summary>Puts a whole hierarchy on one layer.</summary>
        private static void SetLayer(GameObject go, int layer)
        {
            go.layer = layer;
            foreach (Transform child in go.transform)
            {
                SetLayer(child.gameObject, layer);
            }
        }

        /// <summary>Renders a prefab into an icon, which makes the build menu show a model.</summary>
        internal static Sprite RenderIcon(GameObject prefab, Quaternion rotation)
        {
            // A headless server renders nothing. Null keeps the piece's existing icon.
            if (GUIManager.IsHeadless())
            {
                return null;
            }
            try
            {
                return RenderManager.Instance.Render(new RenderManager.RenderRequest(prefab)
                {
                    Rotation = rotation,
                    Width = 128,
                    Height = 128,
                    ParticleSimulationTime = -1f,
                    UseCache = false
                });
            }
            catch (System.Exception ex)
            {
                ElderDragonsPlugin.Log.LogWarning("Icon rendering failed: " + ex.Message);
                return null;
            }
        }

        /// <summary>Parses 'Item:amount,Item:amount' into requirements.</summary>
        public static List<RequirementConfig> ParseRecipe(string recipe)
        {
            var result = new List<RequirementConfig>();
            if (string.IsNullOrWhiteSpace(recipe))
            {
                return result;
            }
            // Both ',' and ';' separate entries, and empty entries are dropped.
            // "Stone:20,,Crystal:4" yields two requirements.
            foreach (var part in recipe.Split(new[] { ',', ';' }, System.StringSplitOptions.RemoveEmptyEntries))
            {
                var pair = part.Split(':');
                // Exactly one ':' per entry and a positive whole amount: "Stone:0" and "Stone:2:1"
                // are ignored.
                if (pair.Length == 2 && int.TryParse(pair[1].Trim(), out int amount) && amount > 0 &&
                    pair[0].Trim().Length > 0)
                {
                    // No extra cost per upgrade level, and the resources come back when the piece
                    // is removed.
                    result.Add(new RequirementConfig(pair[0].Trim(), amount, 0, true));
                }
                else
                {
                    ElderDragonsPlugin.Log.LogWarning($"Ignoring invalid recipe entry '{part}'.");
                }
            }
            return result;
        }

        /// <summary>Applies the configured recipe again when a world starts.</summary>
        [HarmonyPatch(typeof(Game), "Start")]
        private static class ApplyOnWorldStart
        {
            /// <summary>
            /// FindPrefab relies on ObjectDB and ZNetScene, which exist once a world runs. The
            /// recipe is written again then so its items are found.
            /// </summary>
            private static void Postfix()
            {
                ApplyConfig();
            }
        }
    }
}
