using System.Collections.Generic;
using FaintAnimeUtilities;
using UnityEngine;

namespace BrolyMod
{
    // Picks the Ki-colour variant of Broly's effects by his current form: the *_Red copy in his red forms,
    // a burning copy in his Primal form, and the base prefab otherwise.
    internal static class BrolyKi
    {
        public const string RedSuffix = "_Red"; // Ki-colour swap

        public const string PrimalSuffix = "_Primal"; // Primal Ki variant

        static readonly Dictionary<string, GameObject> primalFx = new Dictionary<string, GameObject>();

        // The abbreviation of the fighter's current form, or null when there is none.
        static string Form(GameObject fighter)
        {
            // Unity's overloaded bool test treats a destroyed fighter as null too, not just a null
            // reference.
            FormController controller=fighter?fighter.GetComponent<FormController>():null;
            
            return controller&&controller.CurrentForm!=null?controller.CurrentForm.abbreviation:null;
        }


        public static bool IsRed(GameObject fighter)
        {
            string formAbbreviation=Form(fighter);
            
            // Exact matches only; other forms with "LSSJ" in the abbreviation use the base colour.
            return formAbbreviation=="LSSJ4"||formAbbreviation=="LBLSSJ4"||formAbbreviation=="LSSJ5";
        }
        
        
        // True when he's in his Primal form.
        public static bool IsPrimal(GameObject fighter) => (Form(fighter) == BrolyForms.Primal);


        // The ki prefab to draw for the fighter's current form.
        public static GameObject Fx(string name, GameObject fighter) => IsPrimal(fighter) ? PrimalFx(name) : Fx(name, IsRed(fighter));
        public static GameObject Fx(string name, bool red)
        {
            // Falls back to the base prefab when the "_Red" copy is missing from the bundle.
            GameObject redPrefab=red?BrolyAssets.Prefab(name+RedSuffix):null;
            return redPrefab?redPrefab:BrolyAssets.Prefab(name);
        }

        // The burning FX for a given base name when `primal` is set, otherwise the red or base prefab.
        public static GameObject Fx(string name, bool red, bool primal) => primal ? PrimalFx(name) : Fx(name, red);


        public static GameObject PrimalFx(string name)
        {
            // Null results are cached as well, so a missing base prefab is not looked up again.
            if (primalFx.TryGetValue(name, out GameObject cached)) return cached;

            GameObject prefab = BrolyAssets.Prefab(name);
            // The clone is named after the base name plus "_Primal", keeping clones per effect
            // distinct.
            GameObject burning = prefab ? Burning(prefab, name+PrimalSuffix) : null;
            primalFx[name] = burning;

            return burning;
        }


        public static GameObject Burning(GameObject prefab,string name)
        {
            // The false argument asks R2API not to register the clone for networking.
            GameObject burning=R2API.PrefabAPI.InstantiateClone(prefab,name,false);
            // Adds the fire component only if the source prefab does not already have one.
            if (!burning.GetComponent<PrimalKiFire>()) burning.AddComponent<PrimalKiFire>();
            return burning;
        }
    }


    // A set of Ki FX variants: green, red and Primal, where the red and Primal ones may be missing.
    internal class KiPair
    {
        public GameObject green, red, primal;

        /// <summary>
        /// Falls back to green when red is requested but not assigned.
        /// </summary>
        public GameObject Get(bool isRed) => (isRed && red) ? red : green;
        /// <summary>
        /// Primal takes priority over red; a missing Primal variant falls back to the red/green
        /// choice.
        /// </summary>
        public GameObject Get(bool isRed, bool isPrimal) => (isPrimal && primal) ? primal : Get(isRed);

        // Picks by the fighter's current form.
        public GameObject For(GameObject fighter) => Get(BrolyKi.IsRed(fighter), BrolyKi.IsPrimal(fighter));
    }
}
