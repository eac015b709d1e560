/*
 * Exercises the Elder knockout in a booted world. A lethal hit leaves an Elder at 1 health,
 * unconscious and untargeted, falling slowly with its rider until it lands. It then wakes after
 * KnockoutSeconds with restored health and stamina. It also checks that a young dragon, or an
 * Elder with CannotDie off, still dies, and that the owner's butcher knife releases only an
 * unconscious Elder.
 */
using ElderDragons.Gameplay;
using UnityEngine;
using Xunit;

namespace ElderDragons.Tests
{
    public class KnockoutTests
    {
        static Sadle Saddle(Elder e)
        {
            e.Tame.SetSaddle(true);
            Host.Run(0.1f);
            return e.Tame.m_saddle;
        }

        [Fact]
        public void ALethalHitKnocksTheElderOutUntilItWakes()
        {
            Host.Boot();
            Cfg.KnockoutSeconds.Value = 10f;
            var e = Host.SpawnElder("Dragon_Fire_4", new Vector3(0, 0, 4));
            var c = e.Character;
            var saddle = Saddle(e);
            Assert.True(saddle.Interact(Host.Me, false, false));
            Assert.True(Host.Me.IsRiding());
            c.TakeOff();
            // Moving the transform alone does not move the physics body, so the rigidbody position
            // is set to match and the dragon really starts 30 units up.
            c.transform.position += Vector3.up * 30f;
            c.m_body.position = c.transform.position;
            Host.Run(0.1f);

            // 1e9 far exceeds any health, so this hit would kill without the knockout rule.
            Host.Hit(c, 1e9f);
            Assert.False(c.IsDead());
            Assert.True(e.KnockedOut);
            Assert.Equal(1f, c.GetHealth());
            Host.Run(0.5f);
            Assert.True(c.m_aiSkipTarget);
            Assert.NotNull(c.transform.Find("ed_shield"));
            Assert.Contains("Elder Fire Dragon has fallen unconscious – it will wake up again", Host.Messages);
            Assert.Contains("Unconscious · wakes in 0:", c.GetComponent<Tameable>().GetHoverText());
            Assert.False(c.IsFlying());
            // An unconscious Elder falls no faster than about 7 units per second.
            Assert.True(c.m_body.linearVelocity.y >= -7.01f);
            Assert.True(Host.Me.IsRiding());                 // still falling: the rider stays on
            // Fire and poison damage after the knockout must not lower health below 1 either.
            c.Damage(new HitData { m_damage = new HitData.DamageTypes { m_fire = 500f, m_poison = 500f } });
            Host.Run(1f);
            Assert.Equal(1f, c.GetHealth());

            Host.Run(5f);
            Assert.False(Host.Me.IsRiding());                // down on the ground: put off
            Assert.False(saddle.Interact(Host.Me, false, false));
            Assert.Contains("Elder Fire Dragon is unconscious", Host.Messages);

            // Stamina is emptied so that the refill to maximum on waking can be seen.
            saddle.SetStamina(0f);
            // About 12.5 s have now passed since the hit, beyond the 10 s knockout.
            Host.Run(6f);
            Assert.False(e.KnockedOut);
            Assert.False(c.m_aiSkipTarget);
            Assert.Equal(c.GetMaxHealth() * Cfg.WakeHealth.Value, c.GetHealth(), 1);
            Assert.Equal(saddle.GetMaxStamina(), saddle.GetStamina());
            Assert.Contains("Elder Fire Dragon is awake again", Host.Messages);
        }

        [Fact]
        public void OnlyAProtectedElderIsSpared()
        {
            Host.Boot();
            var young = Host.Spawn("Dragon_Fire_4", new Vector3(0, 0, 12), age: 60);
            Host.Run(0.2f);
            Host.Hit(young, 1e9f);
            Host.Run(0.5f);
            // Unity reports destroyed objects as equal to null, so this checks that the young
            // dragon died.
            Assert.True(young == null);
            Cfg.CannotDie.Value = false;
            var mortal = Host.SpawnElder("Dragon_Fire_4", new Vector3(20, 0, 12)).Character;
            Host.Hit(mortal, 1e9f);
            Host.Run(0.5f);
            Assert.True(mortal == null);
        }

        [Fact]
        public void TheOwnersButcherKnifeReleasesAnUnconsciousElder()
        {
            Host.Boot();
            var knife = Host.Me.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("KnifeButcher"), 1);
            Host.Me.EquipItem(knife);
            var e = Host.SpawnElder("Dragon_Poison_4", new Vector3(0, 0, 12));
            var c = e.Character;
            float full = c.GetHealth();
            // A knife hit on an awake Elder does not release it and deals no damage.
            Host.Hit(c, 5f, Host.Me);
            Assert.Contains("Elder Poison Dragon is awake – only an unconscious Elder Dragon can be released", Host.Messages);
            Assert.Equal(full, c.GetHealth());

            Host.Hit(c, 1e9f);
            Assert.True(e.KnockedOut);
            // A different owner id makes the knife's user a non-owner.
            c.m_nview.GetZDO().Set(Keys.Owner, 12345L);
            Host.Hit(c, 5f, Host.Me);
            Assert.Contains("Only its owner can release this dragon", Host.Messages);
            Cfg.ButcherRelease.Value = false;
            Host.Hit(c, 5f, Host.Me);
            Assert.Contains("The butcher knife cannot release an Elder Dragon here", Host.Messages);
            Assert.True(e.KnockedOut);

            Cfg.ButcherRelease.Value = true;
            c.m_nview.GetZDO().Set(Keys.Owner, Host.Me.GetPlayerID());
            Host.Hit(c, 5f, Host.Me);
            // With the owner and the setting both restored, the release goes through and the
            // dragon is removed.
            Assert.Contains("You release Elder Poison Dragon", Host.Messages);
            Host.Run(0.5f);
            Assert.True(c == null);
        }
    }
}
