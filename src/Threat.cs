/*
 * Carries the data between the checks and the code that shows and applies their results: a Threat
 * is one finding with an optional Fix that returns a message or throws, and an AvProduct is one
 * Security Center product whose packed State is read through bit masks.
 */
using System;

namespace OptiCare
{
    class Threat
    {
        public int Level;                   // 1 Moyen · 2 Élevé · 3 Critique
        public string Kind, Item, Detail, ActionText;
        public string FilePath;             // élément concret à nettoyer (peut être null)
        public Func<string> Fix;
        public bool Done;
        /// <summary>
        /// Any Level other than 1 to 3, including the 0 used for notes, reads as "Info".
        /// </summary>
        public string LevelText { get { return Level == 3 ? "Critique" : Level == 2 ? "Élevé" : Level == 1 ? "Moyen" : "Info"; } }
    }

    class AvProduct
    {
        public string Name;
        public string Path;
        public uint State;
        /// <summary>
        /// Enabled reads bits 12–15 and UpToDate bits 4–7; State 0x1010 gives 1 for both, so the
        /// product is enabled but not up to date.
        /// </summary>
        public bool Enabled { get { return (((State >> 12) & 0xF) == 1); } }
        public bool UpToDate { get { return (((State >> 4) & 0xF) == 0); } }

        /// <summary>L'exécutable référencé n'existe plus : résidu d'un ancien
        /// antivirus.</summary>
        public bool Stale
        {
            get
            {
                // An empty path is never stale; environment variables are expanded before the
                // existence test, and errors count as not stale.
                try { return !String.IsNullOrEmpty(Path) && !System.IO.File.Exists(Environment.ExpandEnvironmentVariables(Path)); }
                catch { return false; }
            }
        }
    }
}
