/*
 * Tests how a tamed stage four dragon ages into an Elder: the maturing line in its hover text,
 * awakening once it is due, gradual growth, ownership, the health and damage factors, its title
 * and name, and the meals needed per stage. Dragons are spawned with an age in seconds, and
 * Host.Run advances time so awakening and scaling happen between asserts. Wild and stage three
 * dragons act as controls that must stay unchanged.
 */
using System.Linq;
using ElderDragons.Gameplay;
using UnityEngine;
using Xunit;

namespace ElderDragons.Tests
{
    public class ElderLifeTests
    {
        /// <summary>
        /// Reads the tame hover text, where the maturing line and the Elder title appear.
        /// </summary>
        static string Hover(Character c) => c.GetComponent<Tameable>().GetHoverText();

        [Fact]
        public void MaturingShowsDaysToGo()
        {
            Host.Boot();
            var young = Host.Spawn("Dragon_Fire_4", new Vector3(0, 0, 15), age: 60);
            // Ages are seconds lived, measured against Elder.NeededSeconds. This one is 900 s
            // short of due, which must read 90 % and 1 day to go.
            var almost = Host.Spawn("Dragon_Fire_4", new Vector3(20, 0, 15), age: Elder.NeededSeconds - 900);
            var stage3 = Host.Spawn("Dragon_Fire_3", new Vector3(-20, 0, 15), age: 60);
            var wild = Host.Spawn("Dragon_Fire_4", new Vector3(0, 0, 40), tame: false, age: 60);
            Host.Run(0.5f);
            Assert.Contains("Matures into an Elder Dragon: 0 % · 5 days to go", Hover(young));
            Assert.Contains("Matures into an Elder Dragon: 90 % · 1 day to go", Hover(almost));
            Assert.DoesNotContain("Matures", Hover(stage3));
            Assert.DoesNotContain("Matures", Hover(wild));
        }

        [Fact]
        public void ADueDragonAwakensGrowsAndIsNamed()
        {
            Host.Boot();
            var due = Host.Spawn("Dragon_Fire_4", new Vector3(0, 0, 15), age: Elder.NeededSeconds + 30);
            var wild = Host.Spawn("Dragon_Fire_4", new Vector3(30, 0, 15), tame: false, age: Elder.NeededSeconds + 30);
            var stage3 = Host.Spawn("Dragon_Fire_3", new Vector3(-30, 0, 15), age: Elder.NeededSeconds + 30);
            var ridersOwn = Host.Spawn("Dragon_Frost_4", new Vector3(0, 0, 45), age: Elder.NeededSeconds + 30);
            // An owner already recorded by Better Riding must be kept as the Elder's owner instead
            // of the local player.
            ridersOwn.m_nview.GetZDO().Set(Keys.BetterRidingOwner, 777L);
            float before = due.GetMaxHealth(), size = due.transform.localScale.x;
            // The 2.5 s run gives the due dragons time to awaken.
            Host.Run(2.5f);
            var e = Elder.For(due);
            Assert.True(e.Awakened);
            Assert.False(Elder.For(wild).Awakened);
            Assert.False(Elder.For(stage3).Awakened);
            Assert.Equal(Host.Me.GetPlayerID(), e.OwnerId);
            Assert.Equal(777L, ridersOwn.m_nview.GetZDO().GetLong(Keys.Owner));
            Assert.Equal(before * Cfg.HealthFactor.Value, due.GetMaxHealth(), 3);
            // After awakening, max health is multiplied by HealthFactor and current health is
            // refilled to full.
            Assert.Equal(due.GetMaxHealth(), due.GetHealth(), 3);
            Assert.Contains("Elder Fire Dragon awakens", Host.Messages);
            float part = due.transform.localScale.x / size;
            // Just after awakening the scale lies strictly between the start size and ElderScale,
            // so growth has begun but is not finished.
            Assert.InRange(part, 1.0001f, Cfg.ElderScale.Value - 0.0001f);
            float last = part;
            // Sixty steps of 0.2 s make 12 s. Each step may never shrink and must grow by less
            // than 0.05 of the base size, ending at ElderScale.
            for (int i = 0; i < 60; i++)
            {
                Host.Run(0.2f);
                float now = due.transform.localScale.x / size;
                Assert.True(now >= last && now - last < 0.05f);
                last = now;
            }
            Assert.Equal(Cfg.ElderScale.Value, last, 3);
            // SetMaxHealth keeps the factor.
            due.SetMaxHealth(before);
            Assert.Equal(before * Cfg.HealthFactor.Value, due.GetMaxHealth(), 3);
        }

        [Fact]
        public void ElderHitsHarderAndIsTitled()
        {
            Host.Boot();
            var e = Host.SpawnElder("Dragon_Frost_4", new Vector3(0, 0, 15));
            Assert.Equal(Cfg.ElderScale.Value, e.transform.localScale.x / e.BaseScale.x, 3);
            var young = Host.Spawn("Dragon_Frost_3", new Vector3(15, 0, 15));
            var boar = Host.Spawn("Boar", new Vector3(-15, 0, 15), tame: false);
            float full = boar.GetHealth();
            // The Elder's hits are multiplied by DamageFactor, while the young dragon's 2-point
            // hit stays at 2.
            Host.Hit(boar, 2f, e.Character);
            Assert.Equal(full - 2f * Cfg.DamageFactor.Value, boar.GetHealth(), 3);
            Host.Hit(boar, 2f, young);
            Assert.Equal(full - 2f * Cfg.DamageFactor.Value - 2f, boar.GetHealth(), 3);
            Assert.Equal("Elder Frost Dragon", e.Character.GetHoverName());
            Assert.EndsWith("Elder Dragon · cannot die</color>", Hover(e.Character));
            Cfg.CannotDie.Value = false;
            Assert.EndsWith("Elder Dragon</color>", Hover(e.Character));
            // Under the German language the title is localised into one compound name.
            Localization.instance.SetupLanguage("German");
            Assert.Equal("Elder-Frostdrache", e.Character.GetHoverName());
            Localization.instance.SetupLanguage("English");
            Assert.Equal("Elder Black Dragon", Host.SpawnElder("Dragon_BigblackD_4", new Vector3(0, 0, 40)).Character.GetHoverName());
        }

        [Fact]
        public void HungerCountsPiecesPerStage()
        {
            Host.Boot();
            var c = Host.Spawn("Dragon_Fire_2", new Vector3(0, 0, 15));
            var tame = c.GetComponent<Tameable>();
            var food = c.GetComponent<MonsterAI>().m_consumeItems[0];
            // Setting the last feeding time to 0 makes the dragon hungry.
            c.m_nview.GetZDO().Set(ZDOVars.s_tameLastFeeding, 0L);
            Assert.True(tame.IsHungry());
            tame.OnConsumedItem(food);
            // A stage two dragon needs three pieces and stays hungry until the third. The count
            // must end at 0, even after an extra piece once it is fed.
            Assert.Equal("Hungry 1/3", Localization.instance.Localize(tame.GetStatusString()));
            Assert.Contains("Hungry 1/3", tame.GetHoverText());
            tame.OnConsumedItem(food);
            Assert.True(tame.IsHungry());
            tame.OnConsumedItem(food);
            Assert.False(tame.IsHungry());
            Assert.DoesNotContain("/3", tame.GetHoverText());
            tame.OnConsumedItem(food);
            Assert.Equal(0, Elder.For(c).MealsEaten);

            // Cfg.Meals is indexed by stage, so with Meals[3] at 1 one piece fills a stage three
            // dragon. An Elder needs Meals[5].
            Cfg.Meals[3].Value = 1;
            var three = Host.Spawn("Dragon_Fire_3", new Vector3(20, 0, 15)).GetComponent<Tameable>();
            three.m_nview.GetZDO().Set(ZDOVars.s_tameLastFeeding, 0L);
            three.OnConsumedItem(food);
            Assert.False(three.IsHungry());
            var elder = Host.SpawnElder("Dragon_Fire_4", new Vector3(-20, 0, 15));
            Assert.Equal(Cfg.Meals[5].Value, elder.MealsNeeded);
        }
    }
}
