/*
 * Checks the pure rules in ElderRules with fixed numbers and without booting the game: name
 * parsing, maturing and days left, the growth curve, reach and lift scaling, the knockout clock,
 * meals, fall damage and recall slots. Parallel runs are switched off for the whole assembly
 * because other tests share Host's process-wide current directory, console output and game
 * singletons.
 */
using System;
using ElderDragons.Core;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ElderDragons.Tests
{
    public class ElderRulesTests
    {
        [Fact]
        public void NamesGiveElementAndStage()
        {
            // A name with a known element and a numeric last part yields both. "Boar" gives
            // Element.None and -1, and a last part that is not a number also gives -1.
            Assert.Equal(Element.Fire, ElderRules.ElementOf("Dragon_Fire_4"));
            Assert.Equal(Element.Black, ElderRules.ElementOf("Dragon_BigblackD_2"));
            Assert.Equal(Element.None, ElderRules.ElementOf("Boar"));
            Assert.Equal(3, ElderRules.StageOf("Dragon_Frost_3"));
            Assert.Equal(-1, ElderRules.StageOf("Boar"));
            Assert.Equal(-1, ElderRules.StageOf("Dragon_Fire_x"));
            Assert.True(ElderRules.IsElderStage("Dragon_Poison_4"));
            Assert.False(ElderRules.IsElderStage("Dragon_Poison_3"));
            Assert.False(ElderRules.IsElderStage("Troll_4"));
            Assert.Equal(5, ElderRules.ElderPrefabs.Length);
            // Each listed Elder prefab must itself pass IsElderStage, which keeps the list and the
            // check in step.
            Assert.All(ElderRules.ElderPrefabs, p => Assert.True(ElderRules.IsElderStage(p)));
        }

        [Fact]
        public void MaturingCountsDaysUp()
        {
            // 5 days of 1800 s give 9000 s. 4500 s is half grown, anything past 9000 caps at 1,
            // and a zero requirement counts as fully grown.
            double needed = ElderRules.MaturingSeconds(5f, 1800);
            Assert.Equal(9000, needed);
            Assert.Equal(0.5, ElderRules.Maturity(4500, needed));
            Assert.Equal(1, ElderRules.Maturity(20000, needed));
            Assert.Equal(1, ElderRules.Maturity(0, 0));
            // Days round up. After 60 s, 8940 s remain, which is 4.97 days and shows as 5. With
            // 900 s left, half a day shows as 1.
            Assert.Equal(5, ElderRules.DaysLeft(60, needed, 1800));
            Assert.Equal(1, ElderRules.DaysLeft(needed - 900, needed, 1800));
            Assert.True(ElderRules.DaysLeft(needed, needed, 1800) <= 0);
        }

        [Fact]
        public void GrowthEasesWithoutJumps()
        {
            Assert.Equal(1f, ElderRules.GrowthFactor(-5, 1.25f));
            Assert.Equal(1f, ElderRules.GrowthFactor(0, 1.25f));
            Assert.Equal(1.25f, ElderRules.GrowthFactor(9, 1.25f), 5);
            float mid = ElderRules.GrowthFactor(3, 1.25f);
            Assert.InRange(mid, 1.01f, 1.24f);
            // The rate is near zero at both ends and the size never goes back.
            Assert.True(ElderRules.GrowthFactor(0.01, 2f) - 1f < 0.001f);
            Assert.True(2f - ElderRules.GrowthFactor(8.99, 2f) < 0.001f);
            float last = 1f;
            // Steps of 0.1 from 0 to 10 check that the factor never shrinks.
            for (double t = 0; t < 10; t += 0.1) { float f = ElderRules.GrowthFactor(t, 2f); Assert.True(f >= last); last = f; }
        }

        [Fact]
        public void ReachAndLiftGrowWithTheBody()
        {
            // Both expected values are the base times 1.25, which is 1.5 / 1.2: 3.5 gives 4.375
            // and 7 gives 8.75.
            Assert.Equal(4.375f, ElderRules.Reach(3.5f, 1.5f, 1.2f), 4);
            Assert.Equal(8.75f, ElderRules.LiftHeight(7f, 1.5f, 1.2f), 4);
        }

        [Fact]
        public void KnockoutClock()
        {
            // The expected 10 is 110 s minus 100 s. Clock rounds part seconds up, so 9.98 shows
            // 0:10, and it clamps negatives to 0:00.
            Assert.Equal(10, ElderRules.KnockoutLeft(TimeSpan.FromSeconds(110).Ticks, TimeSpan.FromSeconds(100).Ticks), 6);
            Assert.Equal("0:10", ElderRules.Clock(9.98));
            Assert.Equal("2:05", ElderRules.Clock(125));
            Assert.Equal("0:00", ElderRules.Clock(-3));
        }

        [Fact]
        public void MealsByStage()
        {
            var meals = new[] { 1, 2, 3, 4, 5, 6 };
            // Stage 2 takes meals[2] = 3. An Elder at stage 4 expects the last entry, 6, and stage
            // -1 falls back to the first entry.
            Assert.Equal(3, ElderRules.MealsNeeded(2, false, meals));
            Assert.Equal(6, ElderRules.MealsNeeded(4, true, meals));
            Assert.Equal(1, ElderRules.MealsNeeded(-1, false, meals));
        }

        [Fact]
        public void FallDamageFollowsThePlayersRule()
        {
            Assert.Equal(0f, ElderRules.FallShare(4f));
            Assert.Equal(0.5f, ElderRules.FallShare(12f));
            Assert.Equal(1f, ElderRules.FallShare(35f));
            // The expected 200 is 400 times the 0.5 share.
            Assert.Equal(200f, ElderRules.CreatureFallDamage(20f, 400f, 0.5f));
        }

        [Fact]
        public void RecallSlotsFillInnerRingFirst()
        {
            var seen = new System.Collections.Generic.List<(float x, float z)>();
            // With inner radius 14 and step 12, every slot lies on ring 14, 26 or 38 and more than
            // 8 units from all earlier slots. Slot 7 already sits on the second ring.
            for (int i = 0; i < 18; i++)
            {
                var (x, z) = ElderRules.RecallSlot(i, 14f, 12f);
                float r = MathF.Sqrt(x * x + z * z);
                Assert.True(Math.Abs(r - 14f) < 0.01f || Math.Abs(r - 26f) < 0.01f || Math.Abs(r - 38f) < 0.01f);
                foreach (var (ox, oz) in seen) Assert.True(MathF.Sqrt((x - ox) * (x - ox) + (z - oz) * (z - oz)) > 8f);
                seen.Add((x, z));
            }
            var (fx, fz) = ElderRules.RecallSlot(0, 14f, 12f);
            Assert.Equal(14f, MathF.Sqrt(fx * fx + fz * fz), 3);
            var (lx, lz) = ElderRules.RecallSlot(7, 14f, 12f);
            Assert.Equal(26f, MathF.Sqrt(lx * lx + lz * lz), 3);
        }
    }
}
