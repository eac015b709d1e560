// Stand-in for the Unity engine (UnityEngine.dll): coroutines and yield instructions, Input, Application, Debug and SystemInfo.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class YieldInstruction { }
    public sealed class WaitForSeconds : YieldInstruction
    {
        internal float m_Seconds;
        public WaitForSeconds(float seconds) { m_Seconds = seconds; }
    }
    public sealed class WaitForFixedUpdate : YieldInstruction { }
    public sealed class WaitForEndOfFrame : YieldInstruction { }

    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public void Reset() { }
    }
    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        double m_until = -1;
        public float waitTime { get; set; }
        public WaitForSecondsRealtime(float time) { waitTime = time; }
        public override bool keepWaiting
        {
            get
            {
                if (m_until < 0) m_until = Time.realtimeSinceStartupAsDouble + waitTime;
                if (Time.realtimeSinceStartupAsDouble < m_until - 1e-7) return true;
                m_until = -1;
                return false;
            }
        }
    }

    // A running coroutine: a stack of iterators (nested IEnumerators run inside their parent) and what it waits for.
    public sealed class Coroutine : YieldInstruction
    {
        internal enum Wait { None, Frame, Seconds, Fixed, EndOfFrame, Routine }
        internal static readonly List<Coroutine> s_all = new List<Coroutine>();
        internal MonoBehaviour m_owner;
        readonly Stack<IEnumerator> m_stack = new Stack<IEnumerator>();
        Wait m_wait;
        int m_frame;
        double m_until;
        Coroutine m_on;
        internal bool m_done;

        internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine)
        {
            var co = new Coroutine { m_owner = owner };
            co.m_stack.Push(routine);
            s_all.Add(co);
            co.Step();
            return co;
        }
        internal static void StopAll(MonoBehaviour owner) { foreach (var c in s_all.ToArray()) if (c.m_owner == owner && !c.m_done) c.Finish(); }
        void Finish()
        {
            m_done = true; m_stack.Clear(); s_all.Remove(this);
            foreach (var c in s_all.ToArray()) if (!c.m_done && c.m_wait == Wait.Routine && c.m_on == this) c.Step();
        }

        void Step()
        {
            m_wait = Wait.None;
            while (!m_done)
            {
                if (m_owner.m_dead) { Finish(); return; }
                var top = m_stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); Finish(); return; }
                if (m_done) return;
                if (!more) { m_stack.Pop(); if (m_stack.Count == 0) { Finish(); return; } continue; }
                switch (top.Current)
                {
                    case null: m_wait = Wait.Frame; m_frame = Time.frameCount; return;
                    case WaitForSeconds w: m_wait = Wait.Seconds; m_frame = Time.frameCount; m_until = Time.timeAsDouble + w.m_Seconds; return;
                    case WaitForFixedUpdate _: m_wait = Wait.Fixed; return;
                    case WaitForEndOfFrame _: m_wait = Wait.EndOfFrame; return;
                    case Coroutine c: if (c.m_done) continue; m_wait = Wait.Routine; m_on = c; return;
                    case IEnumerator e: m_stack.Push(e); continue;
                    default: m_wait = Wait.Frame; m_frame = Time.frameCount; return;
                }
            }
        }

        // Called by the frame: after the fixed steps (Fixed), after Update (Frame: yield null, WaitForSeconds,
        // and custom yields such as WaitForSecondsRealtime), and at the end of the frame (EndOfFrame).
        internal static void Resume(Wait phase)
        {
            foreach (var c in s_all.ToArray())
            {
                if (c.m_done) continue;
                bool go = phase == Wait.Frame
                    ? (c.m_wait == Wait.Frame && c.m_frame < Time.frameCount) || (c.m_wait == Wait.Seconds && c.m_frame < Time.frameCount && Time.timeAsDouble >= c.m_until - 1e-7)
                    : c.m_wait == phase;
                if (go) c.Step();
            }
        }
    }

    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Clear = 12, Return = 13, Pause = 19, Escape = 27, Space = 32,
        Exclaim = 33, DoubleQuote = 34, Hash = 35, Dollar = 36, Ampersand = 38, Quote = 39, LeftParen = 40, RightParen = 41,
        Asterisk = 42, Plus = 43, Comma = 44, Minus = 45, Period = 46, Slash = 47,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        Colon = 58, Semicolon = 59, Less = 60, Equals = 61, Greater = 62, Question = 63, At = 64,
        LeftBracket = 91, Backslash = 92, RightBracket = 93, Caret = 94, Underscore = 95, BackQuote = 96,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127,
        Keypad0 = 256, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9,
        KeypadPeriod, KeypadDivide, KeypadMultiply, KeypadMinus, KeypadPlus, KeypadEnter, KeypadEquals,
        UpArrow = 273, DownArrow, RightArrow, LeftArrow, Insert, Home, End, PageUp, PageDown,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, F13, F14, F15,
        Numlock = 300, CapsLock, ScrollLock, RightShift, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
        RightCommand = 309, LeftCommand = 310, LeftWindows = 311, RightWindows = 312, AltGr = 313, Help = 315, Print = 316, SysReq = 317, Break = 318, Menu = 319,
        Mouse0 = 323, Mouse1, Mouse2, Mouse3, Mouse4, Mouse5, Mouse6,
        JoystickButton0 = 330, JoystickButton1, JoystickButton2, JoystickButton3, JoystickButton4, JoystickButton5,
        JoystickButton6, JoystickButton7, JoystickButton8, JoystickButton9
    }

    public static class Input
    {
        static readonly HashSet<KeyCode> s_now = new HashSet<KeyCode>(), s_before = new HashSet<KeyCode>(),
            s_held = new HashSet<KeyCode>(), s_tap = new HashSet<KeyCode>();
        /// <summary>Stand-in only: holds the key down during the next frame (GetKeyDown is true in that frame).</summary>
        public static void Press(KeyCode key) => s_tap.Add(key);
        /// <summary>Stand-in only: holds the key from the next frame on (true) or releases it (false).</summary>
        public static void SetKey(KeyCode key, bool down) { if (down) s_held.Add(key); else s_held.Remove(key); }
        internal static void BeginFrame()
        {
            s_before.Clear(); s_before.UnionWith(s_now);
            s_now.Clear(); s_now.UnionWith(s_held); s_now.UnionWith(s_tap);
            s_tap.Clear();
        }
        internal static void Clear() { s_now.Clear(); s_before.Clear(); s_held.Clear(); s_tap.Clear(); }
        public static bool GetKey(KeyCode key) => s_now.Contains(key);
        public static bool GetKeyDown(KeyCode key) => s_now.Contains(key) && !s_before.Contains(key);
    }

    public enum LogType { Error, Assert, Warning, Log, Exception }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);
        public static event LogCallback logMessageReceived;
        /// <summary>Stand-in only: Quit was called (Engine.Run stops).</summary>
        public static bool IsQuitRequested { get; set; }
        public static void Quit() => IsQuitRequested = true;
        public static bool runInBackground { get; set; }

        // With nobody listening (no BepInEx), log lines go to the console.
        internal static void Log(string condition, string stackTrace, LogType type)
        {
            var h = logMessageReceived;
            if (h != null) h(condition, stackTrace, type);
            else System.Console.Error.WriteLine(type == LogType.Exception ? condition + "\n" + stackTrace : condition);
        }
    }

    public static class Debug
    {
        public static void LogError(object message) => Application.Log(message?.ToString() ?? "Null", Environment.StackTrace, LogType.Error);
        public static void LogException(Exception exception) =>
            Application.Log(exception.GetType().FullName + ": " + exception.Message, exception.StackTrace ?? "", LogType.Exception);
    }

    /// <summary>
    /// Without -nographics, graphicsDeviceType is Vulkan on every machine, unlike Unity, which
    /// reports the graphics device the player actually uses.
    /// </summary>
    public static class SystemInfo
    {
        // A dedicated server runs with -nographics: then there is no graphics device.
        public static Rendering.GraphicsDeviceType graphicsDeviceType =>
            Environment.GetCommandLineArgs().Any(a => a.Equals("-nographics", StringComparison.OrdinalIgnoreCase)) ? Rendering.GraphicsDeviceType.Null : Rendering.GraphicsDeviceType.Vulkan;
    }
}

namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType { Direct3D11 = 2, Null = 4, OpenGLCore = 17, Direct3D12 = 18, Metal = 16, Vulkan = 21 }
}
