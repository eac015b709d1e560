// Stand-in for Jotunn's own plugin (Jotunn.Main): loaded by the Chainloader before the mods built on it.
using BepInEx;
using Jotunn.Managers;

namespace Jotunn
{
    [BepInPlugin(ModGuid, ModName, Version)]
    public class Main : BaseUnityPlugin
    {
        public const string ModGuid = "com.jotunn.jotunn";
        public const string ModName = "Jotunn";
        public const string Version = "1.0.0";

        // A fresh start of Jotunn forgets what mods registered in a game that was torn down.
        private void Awake()
        {
            PrefabManager.Reset();
            PieceManager.Reset();
            Logger.LogInfo("Jotunn ready");
        }
    }
}
