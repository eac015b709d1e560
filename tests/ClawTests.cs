/*
 * Tests the dragon claw carry feature end to end on a simulated host. Helpers spawn and mount a
 * dragon, place objects beside its claw point, fly it by moving the transform and the rigidbody
 * together, and press keys one tick at a time. Each test boots a fresh host and then advances time
 * with Host.Run, so target search, hint text and carry state can update between steps. Config
 * switches are flipped partway through a test to check each rule. The self-test carry flag is
 * always reset in a finally block.
 */
using System.Linq;
using ElderDragons.Gameplay;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace ElderDragons.Tests
{
    public class ClawTests
    {
        /// <summary>
        /// Spawns a saddled dragon four units ahead and mounts it as the local player. The awakened
        /// flag chooses between SpawnElder and wrapping a plain spawn with Elder.For. The short
        /// runs before and after the saddle interaction give the saddle and the ride time to
        /// settle, and the assert fails the test if mounting is refused.
        /// </summary>
        static Elder Ride(string prefab = "Dragon_Fire_4", bool awakened = true)
        {
            var e = awakened ? Host.SpawnElder(prefab, new Vector3(0, 0, 4)) : Elder.For(Host.Spawn(prefab, new Vector3(0, 0, 4)));
            e.Tame.SetSaddle(true);
            Host.Run(0.1f);
            Assert.True(e.Tame.m_saddle.Interact(Host.Me, false, false));
            Host.Run(0.3f);
            return e;
        }

        static GameObject Near(Elder e, string prefab, float side = 1.5f)
        {
            // The offset runs along the dragon's right axis, so a negative side puts the object on
            // the left and zero puts it straight under the claws.
            Vector3 at = e.ClawPoint + e.transform.right * side;
            // The object spawns 0.2 above the terrain height at that spot, so it starts above the
            // ground rather than inside it.
            at.y = ZoneSystem.instance.GetGroundHeight(at) + 0.2f;
            // Scene prefabs such as creatures, carts and logs are looked up first, with item
            // prefabs as the fallback, so one helper serves both "Boar" and "Wood".
            var prefabObject = ZNetScene.instance.GetPrefab(prefab) ?? ObjectDB.instance.GetItemPrefab(prefab);
            return Object.Instantiate(prefabObject, at, Quaternion.identity);
        }

        /// <summary>
        /// Moves the dragon in tenth-second steps of by*0.1/seconds. For example, (10,25,0) over 2
        /// s is about 20 steps of (0.5,1.25,0). Rigidbody position and velocity are set alongside
        /// the transform, so code that reads either one sees the same flight.
        /// </summary>
        static void Fly(Elder e, Vector3 by, float seconds = 1f)
        {
            var c = e.Character;
            c.TakeOff();
            for (float t = 0; t < seconds; t += 0.1f)
            {
                c.transform.position += by * 0.1f / seconds;
                c.m_body.position = c.transform.position;
                c.m_body.linearVelocity = by / seconds;
                Host.Run(0.1f);
            }
        }

        /// <summary>
        /// Advances one tick after the press so update code sees the key before the next step runs.
        /// </summary>
        static void Press(KeyCode key) { Input.Press(key); Host.Run(0.1f); }

        /// <summary>Puts the prefab beside the claws and takes it with the grab key.</summary>
        static GameObject Grab(Elder e, string prefab, float side = 1.5f)
        {
            var go = Near(e, prefab, side);
            Host.Run(0.3f);
            Press(KeyCode.B);
            Host.Run(0.3f);
            Assert.True(e.Carrying);
            return go;
        }

        /// <summary>
        /// This is null when the hint object does not exist, for example after hints are turned
        /// off.
        /// </summary>
        static string Hint => GameObject.Find("ed_claw_hint")?.GetComponent<Text>().text;

        [Fact]
        public void TheGrabKeyTakesCarriesAndLetsGo()
        {
            Host.Boot();
            var e = Ride();
            Press(KeyCode.B);
            // Even with nothing in reach the key gets a response, as both a message and a hint.
            Assert.Contains("The claws grasp at nothing", Host.Messages);
            Assert.Contains("Nothing within reach of the claws", Hint);
            var boar = Near(e, "Boar").GetComponent<Character>();
            // The half-second wait lets the target search notice the boar before the hint is read.
            Host.Run(0.5f);
            Assert.Equal("<color=yellow><b>[B]</b></color> Grab: Boar", Hint);
            Press(KeyCode.B);
            Host.Run(0.3f);
            Assert.True(e.Carrying);
            Assert.NotNull(boar.GetComponent<Carried>());
            Assert.Equal("<color=yellow><b>[B]</b></color> Let go: Boar", Hint);
            // Flies 10 east and 25 up over 2 s and then turns the dragon 90 degrees. The load must
            // follow the claws and end below them, less than 4 units away.
            Fly(e, new Vector3(10, 25, 0), 2f);
            e.transform.rotation = Quaternion.Euler(0, 90, 0);
            Host.Run(0.5f);
            Vector3 hang = e.ClawPoint - boar.transform.position;
            Assert.True(hang.y > 0f && hang.magnitude < 4f, "hangs under the claws: " + hang);
            Press(KeyCode.B);
            // Carrying clears as soon as the key is pressed, while the Carried component is
            // checked only after more run time.
            Assert.False(e.Carrying);
            Host.Run(0.3f);
            Assert.Null(boar.GetComponent<Carried>());
            // The released boar must keep some of the flight's speed instead of being dropped
            // still.
            Assert.True(boar.m_body.linearVelocity.magnitude > 1f);

            // Turning hints off removes the hint object entirely, not just its text.
            Cfg.ShowHints.Value = false;
            Host.Run(0.3f);
            Assert.False(GameObject.Find("ed_claw_hint") != null);
        }

        [Fact]
        public void TheClawsLetGoWhenLandingKnockedOutOrUnridden()
        {
            Host.Boot();
            var e = Ride();
            var wood = Near(e, "Wood").GetComponent<ItemDrop>();
            wood.SetStack(10);
            // Three more wood piles go at 1.8, 2.1 and 2.4 to the side. One press takes all four,
            // and the hint's "+3" counts the loads beyond the named stack.
            for (int i = 0; i < 3; i++) Near(e, "Wood", 1.5f + 0.3f * i);
            Host.Run(0.5f);
            Assert.Equal("<color=yellow><b>[B]</b></color> Grab: Wood ×10", Hint);
            Press(KeyCode.B);
            Host.Run(0.3f);
            Assert.Equal(4, e.CarryList().Count);
            Assert.EndsWith("+3", Hint);
            // Rising 10 and then landing and moving back down 10 returns the dragon to the ground,
            // where landing must release the load.
            Fly(e, new Vector3(0, 10, 0));
            e.Character.Land();
            e.transform.position -= new Vector3(0, 10, 0);
            e.Character.m_body.position = e.transform.position;
            Host.Run(1f);
            Assert.False(e.Carrying);

            Grab(e, "Boar");
            // A huge hit knocks the dragon out, and the 1.2 s run gives the release time to
            // happen.
            Host.Hit(e.Character, 1e9f);
            Host.Run(1.2f);
            Assert.False(e.Carrying);

            var rideable = Ride("Dragon_Frost_4");
            Grab(rideable, "Boar");
            // Ending the saddle use dismounts the rider, and an unridden dragon must drop its
            // load.
            rideable.Tame.m_saddle.OnUseStop(Host.Me);
            Host.Run(1.2f);
            Assert.False(rideable.Carrying);
        }

        [Fact]
        public void TheGrabKeyWantsItsModifiersAndNoOpenWindow()
        {
            Host.Boot();
            var e = Ride();
            Near(e, "Boar");
            Host.Run(0.3f);
            // The shortcut is G with LeftShift as a modifier, so pressing G alone must not grab.
            Cfg.GrabKey.Value = new BepInEx.Configuration.KeyboardShortcut(KeyCode.G, KeyCode.LeftShift);
            Press(KeyCode.G);
            Assert.False(e.Carrying);
            Input.Press(KeyCode.Return);                    // opens the chat, which holds the input
            Host.Run(0.1f);
            // Shift plus G while the chat window is open must still not grab.
            Input.SetKey(KeyCode.LeftShift, true);
            Press(KeyCode.G);
            Assert.False(e.Carrying);
            // The second Return closes the chat. Shift stays held through the G press and is
            // released before the run that completes the grab.
            Input.Press(KeyCode.Return);
            Host.Run(0.1f);
            Press(KeyCode.G);
            Input.SetKey(KeyCode.LeftShift, false);
            Host.Run(0.3f);
            Assert.True(e.Carrying);
        }

        [Fact]
        public void WhatTheClawsMayTake()
        {
            Host.Boot();
            var e = Ride();
            // Spawns the prefab, reads what FindTarget would take, then destroys it and waits, so
            // the next call starts with nothing in reach.
            Elder.Hold Target(string prefab, float side = 1.5f)
            {
                var go = Near(e, prefab, side);
                Host.Run(0.2f);
                var kind = e.FindTarget().Kind;
                Object.Destroy(go);
                Host.Run(0.1f);
                return kind;
            }
            Assert.Equal(Elder.Hold.Creature, Target("Troll"));
            Assert.Equal(Elder.Hold.None, Target("Eikthyr"));
            Assert.Equal(Elder.Hold.Item, Target("Wood"));
            // Carts and logs are placed further out, at 2.5 to the side.
            Assert.Equal(Elder.Hold.Cart, Target("Cart", 2.5f));
            Assert.Equal(Elder.Hold.Log, Target("FirTree_log", 2.5f));
            // Lowering the height cap to 3 makes the troll too tall to take.
            Cfg.MaxCreatureHeight.Value = 3f;
            Assert.Equal(Elder.Hold.None, Target("Troll"));
            Cfg.GrabCreatures.Value = false;
            Assert.Equal(Elder.Hold.None, Target("Boar"));
            Cfg.GrabItems.Value = false;
            Assert.Equal(Elder.Hold.None, Target("Wood"));
            Cfg.GrabCarts.Value = false;
            Assert.Equal(Elder.Hold.None, Target("Cart", 2.5f));
            Cfg.GrabCreatures.Value = true;

            var other = Near(e, "Player").GetComponent<Player>();
            Host.Run(0.2f);
            Assert.Equal(Elder.Hold.Player, e.FindTarget().Kind);
            // Requiring PvP refuses the other player until that player turns PvP on. With
            // GrabPlayers off, players are refused regardless.
            Cfg.GrabPlayersNeedsPvP.Value = true;
            Assert.Equal(Elder.Hold.None, e.FindTarget().Kind);
            other.SetPVP(true);
            Assert.Equal(Elder.Hold.Player, e.FindTarget().Kind);
            Cfg.GrabPlayers.Value = false;
            Assert.Equal(Elder.Hold.None, e.FindTarget().Kind);
            Object.Destroy(other.gameObject);

            // A saddled stage three dragon cannot grab unless GrabNeedsElder is turned off.
            var young = Elder.For(Host.Spawn("Dragon_Fire_3", new Vector3(30, 0, 0)));
            young.Tame.SetSaddle(true);
            Host.Run(0.1f);
            Assert.False(young.CanGrab);
            Cfg.GrabNeedsElder.Value = false;
            Assert.True(young.CanGrab);
        }

        [Fact]
        public void DroppedCreaturesTakeFallDamage()
        {
            Host.Boot();
            var e = Ride();
            // The share of its health a boar loses when the claws let it go at that height.
            float Drop(float height, float east = 0f)
            {
                // Each call grabs a fresh boar, so earlier drops never affect the result.
                var c = Grab(e, "Boar").GetComponent<Character>();
                Fly(e, new Vector3(east, height, 0), 1f);
                Press(KeyCode.B);
                Host.Run(4f);
                // A boar that was destroyed counts as having lost all of its health.
                float lost = c == null ? 1f : 1f - c.GetHealth() / c.GetMaxHealth();
                if (c != null) Object.Destroy(c.gameObject);
                // Lands and moves the dragon back down by the same offset so the next drop starts
                // from the ground.
                e.Character.Land();
                e.transform.position -= new Vector3(east, height, 0);
                e.Character.m_body.position = e.transform.position;
                Host.Run(1f);
                return lost;
            }
            Assert.Equal(1f, Drop(25f), 2);
            Assert.Equal(0f, Drop(1f), 2);
            Cfg.CreatureFallScale.Value = 0.5f;
            Assert.Equal(0.5f, Drop(25f), 2);
            Assert.Equal(0f, Drop(25f, 2000f), 2);
            Cfg.CreatureFallDamage.Value = false;
            Assert.Equal(0f, Drop(25f), 2);
        }

        [Fact]
        public void ACarriedPlayerCanJumpFree()
        {
            Host.Boot();
            // One machine plays both sides: the self test's switch keeps an unridden dragon's load.
            Dev.SelfTest.KeepCarry = true;
            // The finally block resets the switch even when an assert fails, so later tests keep
            // the normal rule.
            try
            {
                var e = Host.SpawnElder("Dragon_Fire_4", new Vector3(0, 0, 6));
                var z = e.NView.GetZDO();
                // Writes the carry keys straight into the dragon's ZDO: the local player as the
                // first load, a count of 1, and the dragon's own id as CarrySelf. The run then
                // lets the player side take them up.
                void Take()
                {
                    z.Set(Keys.Carry[0], Host.Me.GetZDOID());
                    z.Set(Keys.CarryCount, 1);
                    z.Set(Keys.CarrySelf, z.m_uid);
                    Host.Run(0.5f);
                }
                Take();
                Assert.NotNull(Carried.For(Host.Me));
                Assert.Contains("Elder Fire Dragon has you in its claws – jump to break free", Host.Messages);
                // The carried player hangs 1.75 below the claw point, checked to one decimal.
                Assert.Equal(1.75f, e.ClawPoint.y - Host.Me.transform.position.y, 1);
                // Holding W while carried must leave the player's move direction at zero.
                Input.SetKey(KeyCode.W, true);
                Host.Run(0.3f);
                Input.SetKey(KeyCode.W, false);
                Assert.True(Host.Me.m_moveDir.magnitude < 1e-4f);
                // Jumping must free the player and also empty the dragon's carry list.
                Press(KeyCode.Space);
                Host.Run(0.3f);
                Assert.Null(Carried.For(Host.Me));
                Assert.Empty(e.CarryList());

                // With break-free off, the same jump must leave the player held.
                Cfg.PlayersBreakFree.Value = false;
                Host.Run(4f);
                Take();
                Press(KeyCode.Space);
                Host.Run(0.3f);
                Assert.NotNull(Carried.For(Host.Me));
            }
            finally { Dev.SelfTest.KeepCarry = false; }
        }

        [Fact]
        public void TheRiderSitsOnTheDrawnSeat()
        {
            // Turns the dragon 3 degrees per frame for 40 frames, 120 degrees in all. On every
            // frame the player must be within 0.001 of SmoothSeat for the attach point. The visual
            // must also turn locally at some frame, so the seat follows the drawn model.
            Host.Boot();
            var e = Ride();
            var visual = e.Character.m_visual.transform;
            bool turned = false;
            e.Character.TakeOff();
            for (int i = 0; i < 40; i++)
            {
                e.transform.rotation *= Quaternion.Euler(0, 3f, 0);
                e.Character.m_body.rotation = e.transform.rotation;
                // A single engine frame is run per step, rather than a timed Host.Run, so each
                // small turn is checked on its own.
                Engine.Frame();
                Assert.True(Vector3.Distance(Host.Me.transform.position, e.SmoothSeat(Host.Me.m_attachPoint)) < 0.001f);
                turned |= Quaternion.Angle(visual.localRotation, Quaternion.identity) > 0.01f;
            }
            Assert.True(turned);
        }

        [Fact]
        public void BetterRidingSeesOnlyTheLoadBelow()
        {
            Host.Boot(betterRiding: true);
            var e = Ride();
            var saddle = e.Tame.m_saddle;
            // A side offset of 0 puts the boar directly under the claws, in the path of Better
            // Riding's downward check.
            var boar = Grab(e, "Boar", 0f);
            Assert.False(BetterRiding.Behaviour.MountController.IsInAir(saddle));
            Fly(e, new Vector3(0, 8, 0));
            // The load hangs within the reach of Better Riding's own ray, which alone would call it ground.
            Assert.True(e.transform.position.y + 0.5f - boar.GetComponent<Character>().m_collider.bounds.max.y < 3.5f);
            Assert.True(BetterRiding.Behaviour.MountController.IsInAir(saddle));
        }
    }
}
