using System;

namespace ElderDragons.Core
{
    public enum Element { None, Fire, Frost, Lightning, Poison, Black }

    /// <summary>The plugin's rules, free of the game: names, ages, growth, reach, hunger, falls, recall.</summary>
    public static class ElderRules
    {
        public static readonly string[] ElderPrefabs =
            { "Dragon_Fire_4", "Dragon_Frost_4", "Dragon_Lightning_4", "Dragon_Poison_4", "Dragon_BigblackD_4" };

        /// <summary>Seconds from the awakening until the Elder has its full size.</summary>
        private const double GrowthSeconds = 8.0;

        public static Element ElementOf(string prefab)
        {
            if (string.IsNullOrEmpty(prefab) || !prefab.StartsWith("Dragon_")) return Element.None;
            string kind = prefab.Split('_')[1];
            return kind switch
            {
                "Fire" => Element.Fire,
                "Frost" => Element.Frost,
                "Lightning" => Element.Lightning,
                "Poison" => Element.Poison,
                "BigblackD" => Element.Black,
                _ => Element.None
            };
        }

        // The digit after the last '_', -1 where there is none.
        public static int StageOf(string prefab)
        {
            int cut = prefab == null ? -1 : prefab.LastIndexOf('_');
            if (cut < 0 || cut != prefab.Length - 2 || !char.IsDigit(prefab[cut + 1])) return -1;
            return prefab[cut + 1] - '0';
        }

        public static bool IsElderStage(string prefab) => ElementOf(prefab) != Element.None && StageOf(prefab) == 4;

        public static double MaturingSeconds(float days, double daySeconds) => days * daySeconds;

        public static double Maturity(double lived, double needed) =>
            needed <= 0 ? 1 : Math.Clamp(lived / needed, 0, 1);

        // Whole days to go, rounded up; 0 or less when due.
        public static int DaysLeft(double lived, double needed, double daySeconds) =>
            (int)Math.Ceiling((needed - lived) / daySeconds);

        // Eased with smoothstep, so neither the size nor its rate jumps at either end.
        public static float GrowthFactor(double secondsSinceAwake, float elderScale)
        {
            double t = Math.Clamp(secondsSinceAwake / GrowthSeconds, 0, 1);
            return (float)(1 + (elderScale - 1) * t * t * (3 - 2 * t));
        }

        public static float Reach(float metres, float scale, float referenceScale) => metres * scale / referenceScale;

        public static float LiftHeight(float metres, float scale, float referenceScale) => metres * scale / referenceScale;

        public static double KnockoutLeft(long wakeTicks, long nowTicks) =>
            (double)(wakeTicks - nowTicks) / TimeSpan.TicksPerSecond;

        // m:ss, counted up to the next whole second and never below 0:00.
        public static string Clock(double seconds)
        {
            int s = (int)Math.Ceiling(Math.Max(0, seconds));
            return (s / 60) + ":" + (s % 60).ToString("00");
        }

        // meals[5] for an awakened Elder, meals[stage] for stages 0 to 4, else the game's one piece.
        public static int MealsNeeded(int stage, bool awakened, int[] meals)
        {
            if (awakened) return meals[5];
            return stage >= 0 && stage <= 4 ? meals[stage] : 1;
        }

        // The game's fall rule for players, as a share of its 100 damage: none up to 4 m, all of it at 20 m.
        public static float FallShare(float metres) => Math.Clamp((metres - 4f) / 16f, 0f, 1f);

        public static float CreatureFallDamage(float metres, float maxHealth, float scale) =>
            FallShare(metres) * maxHealth * scale;

        // Slot i on rings of radius, radius + step, ... around the totem, about step apart, inner rings first.
        public static (float x, float z) RecallSlot(int i, float radius, float step)
        {
            float r = radius;
            int n = Math.Max(1, (int)(2 * Math.PI * r / step));
            while (i >= n)
            {
                i -= n;
                r += step;
                n = Math.Max(1, (int)(2 * Math.PI * r / step));
            }
            double a = 2 * Math.PI * i / n;
            return ((float)(r * Math.Cos(a)), (float)(r * Math.Sin(a)));
        }
    }
}
