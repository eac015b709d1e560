/*
 * Keeps every player-facing text of the plugin as a token with its English and German wording.
 * Register hands those pairs to Jotunn's localization, and T and L resolve them later through the
 * game's Localization instance, so Register has to run before any text is shown. The tokens in the
 * table carry no "$": T adds that prefix itself, while L passes its input on unchanged.
 */
using System.Collections.Generic;
using Jotunn.Entities;
using Jotunn.Managers;

namespace ElderDragons
{
    /// <summary>
    /// Texts of the plugin. Jotunn's own localization API, English and German, shown in whatever
    /// the game is set to.
    /// </summary>
    public static class Lang
    {
        /// <summary>
        /// Placeholders such as {0} and {1} are filled by T. Singular wordings have their own
        /// tokens ending in _one, so the caller must choose the token from the count, since
        /// string.Format does not pluralise.
        /// </summary>
        private static readonly (string token, string en, string de)[] Texts =
        {
            ("ed_name_fire", "Elder Fire Dragon", "Elder-Feuerdrache"),
            ("ed_name_frost", "Elder Frost Dragon", "Elder-Frostdrache"),
            ("ed_name_lightning", "Elder Lightning Dragon", "Elder-Blitzdrache"),
            ("ed_name_poison", "Elder Poison Dragon", "Elder-Giftdrache"),
            ("ed_name_black", "Elder Black Dragon", "Schwarzer Elder-Drache"),

            ("ed_hover_maturing", "Matures into an Elder Dragon: {0} % · {1} days to go",
                "Reift zum Elder-Drachen: {0} % · noch {1} Tage"),
            ("ed_hover_maturing_one", "Matures into an Elder Dragon: {0} % · 1 day to go",
                "Reift zum Elder-Drachen: {0} % · noch 1 Tag"),
            ("ed_hover_maturing_due", "Matures into an Elder Dragon: about to awaken",
                "Reift zum Elder-Drachen: erwacht bald"),
            ("ed_hover_elder", "Elder Dragon · cannot die", "Elder-Drache · kann nicht sterben"),
            ("ed_hover_elder_mortal", "Elder Dragon", "Elder-Drache"),
            ("ed_hover_ko", "Unconscious · wakes in {0}", "Bewusstlos · erwacht in {0}"),

            ("ed_msg_awaken", "{0} awakens", "{0} erwacht"),
            ("ed_msg_ko", "{0} has fallen unconscious – it will wake up again",
                "{0} ist bewusstlos – er wird wieder erwachen"),
            ("ed_msg_wake", "{0} is awake again", "{0} ist wieder wach"),
            ("ed_ko_noride", "{0} is unconscious", "{0} ist bewusstlos"),
            ("ed_release_off", "The butcher knife cannot release an Elder Dragon here",
                "Das Metzgermesser kann hier keinen Elder-Drachen freigeben"),
            ("ed_release_notyours", "Only its owner can release this dragon",
                "Nur sein Besitzer kann diesen Drachen freigeben"),
            ("ed_release_awake", "{0} is awake – only an unconscious Elder Dragon can be released",
                "{0} ist wach – nur ein bewusstloser Elder-Drache kann freigegeben werden"),
            ("ed_released", "You release {0}", "Du gibst {0} frei"),

            ("ed_totem", "Elder Totem", "Elder-Totem"),
            ("ed_totem_desc", "A stone pillar crowned with Moder's head. Use it to call all your " +
                "Elder Dragons to it, wherever they are – awake or unconscious.",
                "Eine Steinsäule, gekrönt von Moders Kopf. Benutze sie, um alle deine Elder-Drachen " +
                "zu dir zu rufen, wo immer sie sind – wach oder bewusstlos."),
            ("ed_totem_call", "Call your Elder Dragons", "Deine Elder-Drachen rufen"),
            ("ed_totem_wait", "The totem's call still echoes", "Der Ruf des Totems hallt noch nach"),
            ("ed_totem_none", "No Elder Dragon answers your call",
                "Kein Elder-Drache folgt deinem Ruf"),
            ("ed_totem_called", "Your Elder Dragons answer: {0}",
                "Deine Elder-Drachen folgen dem Ruf: {0}"),
            ("ed_totem_called_ridden", "Your Elder Dragons answer: {0} · {1} carry a rider and stay",
                "Deine Elder-Drachen folgen dem Ruf: {0} · {1} tragen einen Reiter und bleiben"),
            ("ed_totem_called_ridden_one",
                "Your Elder Dragons answer: {0} · 1 carries a rider and stays",
                "Deine Elder-Drachen folgen dem Ruf: {0} · 1 trägt einen Reiter und bleibt"),

            ("ed_claw_grab", "Grab: {0}", "Greifen: {0}"),
            ("ed_claw_letgo", "Let go: {0}", "Loslassen: {0}"),
            ("ed_claw_none", "Nothing within reach of the claws",
                "Nichts in Reichweite der Klauen"),
            ("ed_claw_nothing", "The claws grasp at nothing", "Die Klauen greifen ins Leere"),
            ("ed_claw_slipped", "It slips out of the claws", "Es entgleitet den Klauen"),
            ("ed_claw_caught", "{0} has you in its claws", "{0} hält dich in seinen Klauen"),
            ("ed_claw_caught_free", "{0} has you in its claws – jump to break free",
                "{0} hält dich in seinen Klauen – spring, um dich loszureißen"),
        };

        /// <summary>Adds all texts to the game.</summary>
        public static void Register()
        {
            // Uses Jotunn's localization for the whole plugin; the language names passed below are
            // the keys under which the texts are added.
            var localization = LocalizationManager.Instance.GetLocalization();
            var english = new Dictionary<string, string>();
            var german = new Dictionary<string, string>();

            foreach (var (token, en, de) in Texts)
            {
                // Plain indexer assignment means a repeated token does not throw; the later entry
                // of the table wins.
                english[token] = en;
                german[token] = de;
            }
            // Only English and German are added; for any other game language the translations are
            // left to the game's own fallback.
            localization.AddTranslation("English", english);
            localization.AddTranslation("German", german);
        }

        /// <summary>The text of a token, localized and with values filled in.</summary>
        public static string T(string token, params object[] args)
        {
            // Without a Localization instance the bare token is returned, with no "$", rather than
            // any translated text.
            string text = Localization.instance != null ? Localization.instance.Localize("$" + token) : token;
            // With no arguments the text is returned unformatted, so placeholders such as {0} stay
            // in it literally.
            if (args == null || args.Length == 0)
            {
                return text;
            }
            try
            {
                // For example, T("ed_msg_awaken", "Elder Fire Dragon") gives "Elder Fire Dragon
                // awakens" in English.
                return string.Format(text, args);
            }
            catch (System.FormatException)
            {
                // A format error, such as ed_totem_called_ridden given only one argument for its
                // {1}, returns the localized text with its placeholders unfilled instead of
                // throwing.
                return text;
            }
        }

        /// <summary>Localizes a text as it is, without adding the "$" prefix.</summary>
        public static string L(string token)
        {
            // The input goes to Localize as it is, so it must already contain its "$" tokens, as
            // piece names like "$ed_totem" do.
            return Localization.instance != null ? Localization.instance.Localize(token) : token;
        }
    }
}
