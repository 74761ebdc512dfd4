/*
 * Holds the exact string keys used to fetch Broly's model, portrait, icons and effect prefabs from
 * the asset bundle, plus the event names for his soundbank. BrolyAssets.LoadModel passes Model to
 * Prefab, which caches the result per key, and LoadPortrait loads Portrait as a Texture2D. A few
 * helper methods build keys at run time from a form abbreviation, an ultimate's name or a body
 * part, so those assets must be named to match the pattern. Lookups are by exact string, so
 * changing a value here means renaming the asset or event to match.
 */
namespace BrolyMod
{
    // Asset-bundle lookup keys and sound event names, kept in one place.
    internal static class BrolyNames
    {
        // --- Model + portrait ---
        public const string Model = "mdlBroly";
        /// <summary>
        /// Loaded by BrolyAssets.LoadPortrait as a Texture2D; if it is absent, Get logs a
        /// missing-asset warning and the Commando body's portrait icon is returned instead.
        /// </summary>
        public const string Portrait = "texBrolyPortrait";

        // --- Skin ---
        public const string SkinIconDBS = "texBrolySkinDBS";

        // --- Skills: icons ---
        public const string IconPassive = "texBrolyPassiveIcon";
        /// <summary>
        /// If an icon key is fetched through BrolyAssets.Icon and the bundle holds neither a Sprite
        /// nor a Texture2D under it, a hash-tinted placeholder disc is generated and cached under
        /// this same string, so a misspelt key shows a coloured disc rather than failing.
        /// </summary>
        public const string IconCombo = "texSavageComboIcon";
        public const string IconEraserCannon = "texEraserCannonIcon";
        public const string IconGiganticThrow = "texGiganticThrowIcon";
        public const string IconKiCharge = "texBrolyKiChargeIcon";

        // --- Ultimates: icons ---
        public const string IconOmegaBlaster = "texOmegaBlasterIcon";
        public const string IconBlasterMeteor = "texBlasterMeteorIcon";
        public const string IconGiganticExplosion = "texGiganticExplosionIcon";
        public const string IconGiganticRage = "texGiganticRageIcon";
        public const string IconGiganticSlam = "texGiganticSlamIcon";
        public const string IconLariatRush = "texLariatRushIcon";
        public const string IconGiganticNova = "texGiganticNovaIcon";

        /// <summary>
        /// Builds an icon key from an ultimate's display name by deleting spaces only: "Omega
        /// Blaster" gives "texOmegaBlasterIcon", the same value as IconOmegaBlaster. Case and all
        /// other characters are kept, so the name must match the asset's spelling, and a null name
        /// throws on Replace.
        /// </summary>
        public static string IconUltimate(string ultimateName) => "tex" + ultimateName.Replace(" ", "") + "Icon";

        // --- FX prefabs ---
        public const string FxEraserCannonGhost = "EraserCannonGhost";
        /// <summary>
        /// When these keys go through BrolyKi.Fx in a red form, the name plus "_Red" is tried first
        /// (e.g. "EraserCannonGhost_Red") and the plain name is used if that prefab is missing. In
        /// Primal form no suffixed asset is loaded; the plain prefab is cloned as name plus
        /// "_Primal" with a PrimalKiFire component added, and the clone is cached.
        /// </summary>
        public const string FxEraserCannonExplosion = "EraserCannonExplosion";
        public const string FxOmegaBlasterCharge = "OmegaBlasterCharge";
        public const string FxOmegaBlasterBeam = "OmegaBlasterBeam";
        public const string FxMeteorGhost = "GiganticMeteorGhost";
        public const string FxMeteorExplosion = "GiganticMeteorExplosion";
        public const string FxRoar = "GiganticRoarEffect";
        public const string FxGiganticThrow = "GiganticThrowEffect";

        // Blaster Meteor.
        public const string FxBlasterMeteorSphere = "BlasterMeteorSphere";
        public const string FxBlasterMeteorGhost = "BlasterMeteorGhost";
        public const string FxBlasterMeteorExplosion = "BlasterMeteorExplosion";
        public const string FxGiganticExplosion = "GiganticExplosionDome";
        public const string FxGrabSlam = "GiganticRageSlamImpact";
        public const string FxNovaGhost = "GiganticNovaBall";
        public const string FxNovaExplosion = "GiganticNovaExplosion";
        public const string FxNovaPillar = "GiganticNovaPillar";
        public const string FxChargeTrail = "GiganticChargeTrail";

        // Ultimate casts.
        public const string FxDestructionCharge = "GiganticDestructionCharge";
        public const string FxDestructionBeam = "GiganticDestructionBeam";
        public const string FxCataclysmBeam = "GiganticCataclysmBeam";
        public const string FxBeamImpact = "GiganticBeamImpact";
        /// <summary>
        /// Per-form key from a form abbreviation: "LSSJ4" gives "Aura_LSSJ4". A null abbreviation,
        /// which BrolyKi reports when the fighter has no current form, yields just "Aura_" because
        /// concatenation treats null as empty.
        /// </summary>
        public static string FxAura(string abbr) => "Aura_" + abbr;
        /// <summary>
        /// Same pattern as FxAura: "LSSJ4" gives "TransformBurst_LSSJ4".
        /// </summary>
        public static string FxTransform(string abbr) => "TransformBurst_" + abbr;
        public const string FxRageAura = "RageAura";
        public const string FxRageBurst = "RageBurst";
        public const string FxRageEyeGlow = "RageEyeGlow";
        public const string FxRageEyeFlash = "RageEyeFlash";

        // Movement.
        public const string FxHover = "HoverEffect";
        public const string FxFlightBoost = "FlightBoostEffect";

        // Melee.
        public const string FxMeleeHit = "MeleeHitSpark";
        /// <summary>
        /// Key from a body-part name, e.g. "Fist" gives "PrimalFire_Fist".
        /// </summary>
        public static string FxPrimalFire(string part) => "PrimalFire_" + part;
        public const string FxCrater = "GroundCrater";
        public const string FxMeleeSwing = "MeleeSwingTrail";

        // --- Sound events ---
        // Combo (m1)
        public const string SndComboVoice = "Play_Broly_Combo_Voice_1|Play_Broly_Combo_Voice_2|Play_Broly_Combo_Voice_3|Play_Broly_Combo_Voice_4";
        /// <summary>
        /// Like SndComboVoice above, this packs several event names separated by '|', so the whole
        /// string is not one event and has to be split before any entry is played.
        /// </summary>
        public const string SndComboSwing = "Play_Broly_Swing_1|Play_Broly_Swing_2|Play_Broly_Swing_3";
        public const string SndComboHit = "Play_Broly_Hit_1|Play_Broly_Hit_2|Play_Broly_Hit_3";

        // Unique (secondary)
        public const string SndEraserFire = "Play_Broly_EraserCannon_Fire";
        /// <summary>
        /// Every Snd value is resolved against BrolySoundbank.bnk, which BrolyAssets.Load registers
        /// only if that file sits in the plugin folder; otherwise a warning is logged and these
        /// names have no bank behind them.
        /// </summary>
        public const string SndEraserExplode = "Play_Broly_EraserCannon_Explode";
        public const string SndGiganticThrowVoice = "Play_Broly_GiganticThrow_Voice";
        public const string SndLariatRushVoice = "Play_Broly_LariatRush_Voice";
        public const string SndLariatRushLoop = "Play_Broly_LariatRush_Loop";
        public const string SndOmegaCharge = "Play_Broly_OmegaBlaster_Charge";
        public const string SndOmegaFire = "Play_Broly_OmegaBlaster_Fire";
        public const string SndOmegaVoice = "Play_Broly_OmegaBlaster_Voice";
        public const string SndRoar = "Play_Broly_Roar";

        // Ultimates
        public const string SndBlasterMeteorCharge = "Play_Broly_BlasterMeteor_Charge";
        public const string SndBlasterMeteorVoice = "Play_Broly_BlasterMeteor_Voice";
        public const string SndBlasterMeteorFire = "Play_Broly_BlasterMeteor_Fire";
        public const string SndBlasterMeteorExplode = "Play_Broly_BlasterMeteor_Explode";
        public const string SndGiganticExplosionVoice = "Play_Broly_GiganticExplosion_Voice";
        public const string SndGiganticExplosionLoop = "Play_Broly_GiganticExplosion_Loop";
        public const string SndGrabVoice = "Play_Broly_Grab_Voice";
        public const string SndGrabSlam = "Play_Broly_Grab_Slam";
        public const string SndGrabFinisher = "Play_Broly_Grab_Finisher";
        public const string SndNovaCharge = "Play_Broly_Nova_Charge";
        public const string SndNovaVoice = "Play_Broly_Nova_Voice";
        public const string SndNovaThrow = "Play_Broly_Nova_Throw";
        public const string SndNovaExplode = "Play_Broly_Nova_Explode";
        public const string SndNovaPillar = "Play_Broly_Nova_Pillar";

        // Other skills
        public const string SndChargeCrouch = "Play_Broly_Charge_Crouch";
        public const string SndChargeLaunch = "Play_Broly_Charge_Launch";
        /// <summary>
        /// Per-form sound event: "LSSJ" gives "Play_Broly_Transform_LSSJ", so each form
        /// abbreviation needs a matching event in the soundbank to be heard.
        /// </summary>
        public static string SndTransform(string abbr) => "Play_Broly_Transform_" + abbr;
        /// <summary>
        /// The Stomp constants map to events spelt "Stamp"; only the string values must match the
        /// soundbank, so renaming a constant is harmless but editing a value is not.
        /// </summary>
        public const string SndStompVoice = "Play_Broly_Stamp_Voice";
        public const string SndStomp = "Play_Broly_Stamp";
        public const string SndStompBig = "Play_Broly_Stamp_Final";
        public const string SndDestructionCharge = "Play_Broly_Destruction_Charge";
        public const string SndDestructionVoice = "Play_Broly_Destruction_Voice";
        public const string SndDestructionFire = "Play_Broly_Destruction_Fire";
        public const string SndBeamImpact = "Play_Broly_Beam_Impact";
        public const string SndCataclysmCharge = "Play_Broly_Cataclysm_Charge";
        /// <summary>
        /// Holds the same event string as SndBlasterMeteorCharge, so both constants trigger one
        /// event; editing either value separates them.
        /// </summary>
        public const string SndChargeStart = "Play_Broly_BlasterMeteor_Charge";
        public const string SndCataclysmRelease = "Play_Broly_Cataclysm_Release";
        public const string SndCataclysmVoice = "Play_Broly_Cataclysm_Voice";
        public const string SndMeteorCharge = "Play_Broly_Meteor_Charge";
        public const string SndMeteorThrow = "Play_Broly_Meteor_Throw";
        public const string SndMeteorExplode = "Play_Broly_Meteor_Explode";
        public const string SndLegendaryVoice = "Play_Broly_Legendary_Voice";
        public const string SndAuraLoop = "Play_Broly_Aura_Loop";
        public const string SndRageStart = "Play_Broly_Rage_Start";
        public const string SndRageVoice = "Play_Broly_Rage_Voice";
        public const string SndRageLoop = "Play_Broly_Rage_Loop";
        public const string SndRageEnd = "Play_Broly_Rage_End";

        // Passive
        public const string SndKiChargeVoice = "Play_Broly_KiCharge_Voice";
        public const string SndKiChargeStart = "Play_Broly_KiCharge_Start";
        public const string SndKiChargeLoop = "Play_Broly_KiCharge_Loop";

        // Movement
        public const string SndFlightStart = "Play_Broly_Flight_Start";
        public const string SndFlightLoop = "Play_Broly_Flight_Loop";
        public const string SndFlightBoostStart = "Play_Broly_FlightBoost_Start";

        // Misc
        public const string SndFootstep = "Play_Broly_Footstep_1|Play_Broly_Footstep_2|Play_Broly_Footstep_3|Play_Broly_Footstep_4";
        public const string SndJump = "Play_Broly_Jump";
        public const string SndPowerDown = "Play_Broly_PowerDown";
        public const string SndDeath = "Play_Broly_Death";
        public const string SndLaugh = "Play_Broly_Laugh";
        /// <summary>
        /// Four '|'-separated select events; SndSelectDBS below packs two more, each ending in
        /// "_DBS".
        /// </summary>
        public const string SndSelect = "Play_Broly_Select_1|Play_Broly_Select_2|Play_Broly_Select_Joke|Play_Broly_Select_Joke_2";
        public const string SndSelectDBS = "Play_Broly_Select_1_DBS|Play_Broly_Select_2_DBS";
    }
}
