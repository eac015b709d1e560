/*
 * Drives the game in-process for the tests, and runs the example as a child process, each time in
 * a new scratch folder under the temp path. Boot points the current directory and console output
 * at that folder and a fresh log, so config files and log text from one boot never mix with
 * another's. Dir stays set afterwards for ConfigText and report lookups. Spawn, SpawnElder and Hit
 * act on the live world, so they need a Boot with a world first.
 */
using System;
using System.IO;
using UnityEngine;

namespace ElderDragons.Tests
{
    /// <summary>Boots the game the example's way, in a scratch folder of its own, and keeps the log.</summary>
    static class Host
    {
        /// <summary>
        /// Set by both Boot and RunExample, so it holds the latest scratch folder.
        /// </summary>
        public static string Dir;
        static StringWriter s_log;

        public static string Log => s_log.ToString();

        public static void Boot(bool world = true, bool betterRiding = false, Action<string> before = null)
        {
            Dir = Path.Combine(Path.GetTempPath(), "elderdragons-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Dir);
            Directory.SetCurrentDirectory(Dir);
            // Runs after the folder exists but before the game starts, so a test can seed files,
            // such as a config, for this boot to read.
            before?.Invoke(Dir);
            s_log = new StringWriter();
            // Replaces console output for the whole process; Log returns what has been written
            // since this boot.
            System.Console.SetOut(s_log);
            Program.Boot(betterRiding);
            if (world) Program.EnterWorld();
        }

        public static void Run(float seconds) => Engine.Run(seconds);

        /// <summary>Runs the example as its own process in a scratch folder: its exit code and output.</summary>
        public static (int code, string output) RunExample(string args, params (string name, string value)[] env)
        {
            Dir = Path.Combine(Path.GetTempPath(), "elderdragons-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Dir);
            // The example dll is looked up next to the test assembly, and args are appended as
            // given.
            var start = new System.Diagnostics.ProcessStartInfo("dotnet", "\"" + Path.Combine(AppContext.BaseDirectory, "example.dll") + "\" " + args)
            {
                WorkingDirectory = Dir, RedirectStandardOutput = true, RedirectStandardError = true
            };
            foreach (var (name, value) in env) start.Environment[name] = value;
            using var p = System.Diagnostics.Process.Start(start);
            // Standard error is drained asynchronously while standard output is read, so neither
            // pipe can fill and stall the child. The returned output is stdout followed by stderr.
            var err = p.StandardError.ReadToEndAsync();
            string output = p.StandardOutput.ReadToEnd() + err.Result;
            p.WaitForExit();
            return (p.ExitCode, output);
        }

        public static Player Me => Player.m_localPlayer;

        public static System.Collections.Generic.List<string> Messages => MessageHud.instance.m_shown;

        /// <summary>A creature placed on the ground near the player, as the self test spawns one: tamed, its spawn time moved back by age.</summary>
        public static Character Spawn(string prefab, Vector3 offset, bool tame = true, double age = 0)
        {
            Vector3 at = Me.transform.position + offset;
            // Lifted 0.3 above the ground height at that spot.
            at.y = ZoneSystem.instance.GetGroundHeight(at) + 0.3f;
            var go = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), at, Quaternion.identity);
            var c = go.GetComponent<Character>();
            if (tame) go.GetComponent<Tameable>().Tame();
            // Moving the spawn time back by age seconds makes the creature count as that old.
            if (age > 0) c.m_nview.GetZDO().Set(ZDOVars.s_spawnTime, ZNet.instance.GetTime().AddSeconds(-age).Ticks);
            return c;
        }

        /// <summary>An Elder that awoke long ago, owned by the local player.</summary>
        public static Gameplay.Elder SpawnElder(string prefab, Vector3 offset)
        {
            // Aged two minutes past NeededSeconds and marked awake 600 s ago, so it counts as a
            // matured Elder. A short run passes before Elder.For reads it.
            var c = Spawn(prefab, offset, true, Gameplay.Elder.NeededSeconds + 120);
            var z = c.m_nview.GetZDO();
            z.Set(Gameplay.Keys.Elder, true);
            z.Set(Gameplay.Keys.AwokeAt, ZNet.instance.GetTime().AddSeconds(-600).Ticks);
            z.Set(Gameplay.Keys.Owner, Me.GetPlayerID());
            Run(0.1f);
            return Gameplay.Elder.For(c);
        }

        public static void Hit(Character target, float damage, Character attacker = null) =>
            target.Damage(new HitData { m_damage = new HitData.DamageTypes { m_damage = damage }, m_attacker = attacker != null ? attacker.GetZDOID() : ZDOID.None });

        public static string ConfigText => File.ReadAllText(Path.Combine(Dir, "BepInEx", "config", "zap.elderdragons.cfg"));
    }
}
