// Stand-in for Jotunn's localization (Jotunn.Managers.LocalizationManager, Jotunn.Entities.CustomLocalization).
using System.Collections.Generic;
using Jotunn.Entities;

namespace Jotunn.Entities
{
    // A mod's texts, handed per language to the game's Localization, which shows the words of the
    // selected language (English where that one lacks a word).
    public class CustomLocalization
    {
        public void AddTranslation(string language, Dictionary<string, string> tokens) =>
            Localization.instance.AddWords(language, tokens);
    }
}

namespace Jotunn.Managers
{
    public class LocalizationManager
    {
        private static LocalizationManager s_instance;
        public static LocalizationManager Instance => s_instance ??= new LocalizationManager();

        public CustomLocalization GetLocalization() => new CustomLocalization();
    }
}
