/*
 * Defines every plugin setting as a static BepInEx config entry, which the rest of the plugin
 * reads through its Value. Bind must run once, before any other code touches these fields, because
 * until then they are null. For example, Pieces.Init subscribes to the SettingChanged events of
 * TotemRecipe and TotemStation. Most entries carry the shared admin-only attribute, while the two
 * client entries are bound without it. Hunger is the exception to one-field-per-setting: it is an
 * array holding one entry per growth grade.
 */
using BepInEx.Configuration;
using UnityEngine;

namespace ElderDragons
{
    /// <summary>All the configuration options of the plugin.</summary>
    public static class Cfg
    {
        // 1 - Elder.
        public static ConfigEntry<float> MaturingDays;
        /// <summary>
        /// Bound to the range 1 to 2, so an awakened dragon is never made smaller and at most
        /// doubles in size.
        /// </summary>
        public static ConfigEntry<float> ElderScale;
        public static ConfigEntry<float> HealthFactor;
        public static ConfigEntry<float> DamageFactor;

        // 2 - Protection.
        public static ConfigEntry<bool> CannotDie;
        /// <summary>
        /// Accepted range is 5 to 1800 seconds, and 1800 is one in-game day by DaySeconds.
        /// </summary>
        public static ConfigEntry<float> KnockoutSeconds;
        /// <summary>
        /// A share of maximum health: with the default 0.3, a dragon with 1000 maximum health wakes
        /// with 300.
        /// </summary>
        public static ConfigEntry<float> WakeHealth;
        public static ConfigEntry<bool> ButcherRelease;

        // 3 - Totem.
        public static ConfigEntry<string> TotemRecipe;
        public static ConfigEntry<string> TotemStation;
        public static ConfigEntry<bool> RecallStaying;

        // 4 - Claws.
        public static ConfigEntry<bool> GrabNeedsElder;
        /// <summary>
        /// Works together with GrabPlayersNeedsPvP and PlayersBreakFree, which narrow what happens
        /// once players can be grabbed at all.
        /// </summary>
        public static ConfigEntry<bool> GrabPlayers;
        public static ConfigEntry<bool> GrabPlayersNeedsPvP;
        public static ConfigEntry<bool> PlayersBreakFree;
        public static ConfigEntry<bool> GrabCreatures;
        /// <summary>
        /// Given for a dragon of the stated reference size; the description says the limit scales
        /// with the dragon's body.
        /// </summary>
        public static ConfigEntry<float> MaxCreatureHeight;
        public static ConfigEntry<bool> CreatureFallDamage;
        public static ConfigEntry<float> CreatureFallScale;
        public static ConfigEntry<bool> GrabItems;
        public static ConfigEntry<bool> GrabCarts;
        /// <summary>
        /// Like MaxCreatureHeight, this is a reference value for the same dragon size that scales
        /// with the body.
        /// </summary>
        public static ConfigEntry<float> GrabReach;

        // 5 - Client.
        public static ConfigEntry<KeyboardShortcut> GrabKey;
        public static ConfigEntry<bool> ShowHints;

        // 6 - Hunger.
        public static ConfigEntry<int>[] Meals;

        /// <summary>In-game seconds per day.</summary>
        public const double DaySeconds = 1800.0;

        private static ConfigFile _file;

        /// <summary>Binds all entries to the BepInEx config.</summary>
        public static void Bind(ConfigFile cfg)
        {
            _file = cfg;
            // A single attribute object is shared by every server-side entry. Under Jotunn,
            // entries marked IsAdminOnly can be changed only by admins and are taken from the
            // server.
            var admin = new ConfigurationManagerAttributes { IsAdminOnly = true };

            // Zero is in range and, as the description says, awakens the dragon at once.
            MaturingDays = cfg.Bind("1 - Elder", "MaturingDays", 5f, new ConfigDescription(
                "How many in-game days a dragon must live in its last growth stage (the 'Elder' of " +
                "Elemental Dragons) before it awakens as an Elder Dragon. 5 days are as long as one " +
                "growth stage of Elemental Dragons. 0 awakens it at once.",
                new AcceptableValueRange<float>(0f, 100f), admin));
            ElderScale = cfg.Bind("1 - Elder", "ElderScale", 1.25f, new ConfigDescription(
                "How much bigger an Elder Dragon grows when it awakens, as a factor of its size before.",
                new AcceptableValueRange<float>(1f, 2f), admin));
            HealthFactor = cfg.Bind("1 - Elder", "HealthFactor", 1.5f, new ConfigDescription(
                "Maximum health of an Elder Dragon as a factor of its health before.",
                new AcceptableValueRange<float>(1f, 5f), admin));
            DamageFactor = cfg.Bind("1 - Elder", "DamageFactor", 1.25f, new ConfigDescription(
                "Damage of an Elder Dragon's attacks as a factor of its damage before.",
                new AcceptableValueRange<float>(1f, 5f), admin));

            // Boolean entries take no acceptable-value list, so null is passed and only the admin
            // attribute applies.
            CannotDie = cfg.Bind("2 - Protection", "CannotDie", true, new ConfigDescription(
                "An Elder Dragon that loses all its health does not die: it sinks to the ground " +
                "unconscious and wakes up again.", null, admin));
            KnockoutSeconds = cfg.Bind("2 - Protection", "KnockoutSeconds", 120f, new ConfigDescription(
                "How many seconds an Elder Dragon stays unconscious.",
                new AcceptableValueRange<float>(5f, 1800f), admin));
            WakeHealth = cfg.Bind("2 - Protection", "WakeHealth", 0.3f, new ConfigDescription(
                "Share of its maximum health an Elder Dragon has when it wakes up.",
                new AcceptableValueRange<float>(0.05f, 1f), admin));
            ButcherRelease = cfg.Bind("2 - Protection", "ButcherRelease", true, new ConfigDescription(
                "The owner can release an unconscious Elder Dragon with the butcher knife. It dies " +
                "and leaves its egg, as Elemental Dragons does.", null, admin));

            // Read by Pieces.ParseRecipe, which splits on ',' or ';' and then on ':'. Any entry
            // without exactly one ':', with a blank item or with an amount that is not a positive
            // integer is skipped with a warning. The default yields Stone 20, Crystal 4 and
            // DragonTear 2.
            TotemRecipe = cfg.Bind("3 - Totem", "TotemRecipe", "Stone:20,Crystal:4,DragonTear:2",
                new ConfigDescription(
                    "Cost of the Elder Totem, as 'Item:amount,Item:amount'.", null, admin));
            // Pieces treats an empty or blank value as no station. A name it cannot find only logs
            // a warning, and the station already on the prefab stays.
            TotemStation = cfg.Bind("3 - Totem", "TotemStation", "piece_stonecutter",
                new ConfigDescription(
                    "Crafting station needed nearby to build the Elder Totem (prefab name, empty for none).",
                    null, admin));
            RecallStaying = cfg.Bind("3 - Totem", "RecallStaying", true, new ConfigDescription(
                "The totem also calls Elder Dragons that were told to stay somewhere. Off: only " +
                "those that follow you.", null, admin));

            GrabNeedsElder = cfg.Bind("4 - Claws", "GrabNeedsElder", true, new ConfigDescription(
                "Only awakened Elder Dragons can grab with their claws. Off: every rideable dragon can.",
                null, admin));
            GrabPlayers = cfg.Bind("4 - Claws", "GrabPlayers", true, new ConfigDescription(
                "The claws can grab other players.", null, admin));
            GrabPlayersNeedsPvP = cfg.Bind("4 - Claws", "GrabPlayersNeedsPvP", false, new ConfigDescription(
                "Only players who have player-versus-player switched on can be grabbed. Turn this on " +
                "for public servers, where a dropped player can die of the fall.", null, admin));
            PlayersBreakFree = cfg.Bind("4 - Claws", "PlayersBreakFree", true, new ConfigDescription(
                "A carried player can break free by jumping (and falls).", null, admin));
            GrabCreatures = cfg.Bind("4 - Claws", "GrabCreatures", true, new ConfigDescription(
                "The claws can grab creatures, wild or tame, up to MaxCreatureHeight. Bosses never.",
                null, admin));
            MaxCreatureHeight = cfg.Bind("4 - Claws", "MaxCreatureHeight", 7f, new ConfigDescription(
                "Tallest creature the claws can lift, in metres of its body, for a dragon the size of " +
                "a Fire Dragon Elder before it awakens (a troll measures 6.6 m, a lox 3.5 m). Grows " +
                "with the dragon's body: an awakened Fire Elder lifts 1.25 times as much, the Poison " +
                "one 1.5 times, the Black one 1.9 times.",
                new AcceptableValueRange<float>(0.5f, 20f), admin));
            CreatureFallDamage = cfg.Bind("4 - Claws", "CreatureFallDamage", true, new ConfigDescription(
                "Creatures dropped from the claws take fall damage like players do (the game gives " +
                "creatures none).", null, admin));
            // A share of maximum health rather than a fixed damage, so a value of 1 at 20 m or
            // more equals the creature's whole maximum health.
            CreatureFallScale = cfg.Bind("4 - Claws", "CreatureFallScale", 1f, new ConfigDescription(
                "Fall damage of dropped creatures as a share of their maximum health at 20 m and more " +
                "(vanilla players: 100 damage at 20 m).",
                new AcceptableValueRange<float>(0f, 2f), admin));
            GrabItems = cfg.Bind("4 - Claws", "GrabItems", true, new ConfigDescription(
                "The claws can grab items lying on the ground, a whole pile at once.", null, admin));
            GrabCarts = cfg.Bind("4 - Claws", "GrabCarts", true, new ConfigDescription(
                "The claws can grab carts (with their load) and tree logs.", null, admin));
            GrabReach = cfg.Bind("4 - Claws", "GrabReach", 3.5f, new ConfigDescription(
                "How far from the claws something can be grabbed, in metres, for a dragon the size of " +
                "a Fire Dragon Elder before it awakens. Grows with the dragon's body like the lift height.",
                new AcceptableValueRange<float>(1f, 10f), admin));

            // Client settings stay ours, the server's do not send them.
            GrabKey = cfg.Bind("5 - Client", "GrabKey", new KeyboardShortcut(KeyCode.B),
                "Key to grab with the claws and to let go again while you ride a dragon.");
            // Bound with the plain-description overload and no admin attribute, so each player
            // keeps their own value.
            ShowHints = cfg.Bind("5 - Client", "ShowHints", true,
                "Shows a small hint while you ride an Elder Dragon: what the claws can grab and which key does it.");

            // Parallel to mealKeys: index i of each array describes the same grade, so both must
            // keep the same length and order.
            var gradeNames = new[] { "a hatchling (stage 0)", "a young dragon (stage 1)",
                "a half-grown dragon (stage 2)", "a grown dragon (stage 3)",
                "a dragon in its last stage (stage 4, the 'Elder' of Elemental Dragons)",
                "an awakened Elder Dragon" };
            var mealKeys = new[] { "MealsStage0", "MealsStage1", "MealsStage2",
                "MealsStage3", "MealsStage4", "MealsAwakened" };
            // Sized from mealKeys, so adding a grade means extending both arrays together.
            Meals = new ConfigEntry<int>[mealKeys.Length];
            for (int i = 0; i < mealKeys.Length; i++)
            {
                // The default is i + 1, so a hatchling needs 1 piece, stage 4 needs 5 and an
                // awakened dragon needs 6, each limited to 1 to 20.
                Meals[i] = cfg.Bind("6 - Hunger", mealKeys[i], i + 1, new ConfigDescription(
                    "How many pieces of food " + gradeNames[i] + " eats before it is fed. Until then it " +
                    "stays hungry and keeps eating. 1 is the game's own rule.",
                    new AcceptableValueRange<int>(1, 20), admin));
            }
        }
    }
}
