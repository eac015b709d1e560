using System;
using System.IO;
using UnityEngine;

namespace ElderDragons.Tests
{
    /// <summary>Boots the game the example's way, in a scratch folder of its own, and keeps the log.</summary>
    static class Host
    {
        public static string Dir;
        static StringWriter s_log;

        public static string Log => s_log.ToString();

        public static void Boot(bool world = true, bool betterRiding = false, Action<string> before = null)
        {
            Dir = Path.Combine(Path.GetTempPath(), "elderdragons-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Dir);
            Directory.SetCurrentDirectory(Dir);
            before?.Invoke(Dir);
            s_log = new StringWriter();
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
            var start = new System.Diagnostics.ProcessStartInfo("dotnet", "\"" + Path.Combine(AppContext.BaseDirectory, "example.dll") + "\" " + args)
            {
                WorkingDirectory = Dir, RedirectStandardOutput = true, RedirectStandardError = true
            };
            foreach (var (name, value) in env) start.Environment[name] = value;
            using var p = System.Diagnostics.Process.Start(start);
            var err = p.StandardError.ReadToEndAsync();
            string output = p.StandardOutput.ReadToEnd() + err.Result;
            p.WaitForExit();
            return (p.ExitCode, output);
        }

        public static string ConfigText => File.ReadAllText(Path.Combine(Dir, "BepInEx", "config", "zap.elderdragons.cfg"));
    }
}
