// Stand-in for BepInEx's input wrapper (BepInEx.UnityInput): reads the engine's legacy input.
using UnityEngine;

namespace BepInEx
{
    public interface IInputSystem
    {
        bool GetKey(KeyCode key);
        bool GetKeyDown(KeyCode key);
    }

    public static class UnityInput
    {
        private class LegacyInput : IInputSystem
        {
            public bool GetKey(KeyCode key) => Input.GetKey(key);
            public bool GetKeyDown(KeyCode key) => Input.GetKeyDown(key);
        }
        public static IInputSystem Current { get; } = new LegacyInput();
    }
}
