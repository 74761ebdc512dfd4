using RoR2;
using UnityEngine;
using FaintAnimeUtilities;
using EntityStates;

namespace BrolyMod {
  /// Grab-slam: the lunge/grip of Gigantic Rage into a yank down onto whatever it
  /// was aimed at — a ground leap while standing, a short reach upward mid-air.
  public class GiganticSlam : GiganticRageLunge {
    public const float EnergyCost = 25f;
    public const float Cooldown = 3f;
    public const float ImpactDamage = 12f;
    public const float BlastRadius = 11f;
    public const float StunDuration = 2f;

    public const float GroundLeapHeight = 7f;
    public const float AirRiseHeight = 2f;

    bool startedGrounded;

    protected override GiganticRageStateBase AfterGrab(GameObject grabbed)
      => new GiganticRageLeap { target = grabbed, height = startedGrounded ? GroundLeapHeight : AirRiseHeight, slamOnly = true };

    public override void OnEnter() {
      // Read before base.OnEnter, which may unground Broly for the lunge and would make every grab
      // look airborne.
      startedGrounded = characterMotor && characterMotor.isGrounded;
      base.OnEnter();
    }
  }

  /// The slam itself: victim held in the hand, then the impact — crater in the
  /// ground, particle + beam impact flash, shake + sound, AoE damage, stun.
  public class GiganticSlamImpact : GiganticRageStateBase {
    const float Duration = 0.55f;
    const float ImpactTime = 0.05f;

    bool exploded;

    public override void OnEnter() {
      base.OnEnter();
      PlayAnim("Body", "GiganticRage_Impact", 0.03f);
      FighterUtil.PlayVoice("Play_Broly_Grab_Voice", gameObject, 1f);
      AddArmor(80f);
      LandCamera();
      if (isAuthority) DisableGravity();
    }

    public override void FixedUpdate() {
      base.FixedUpdate();
      HoldInHand(true);
      // The blast fires once, a tick or so after entering, on every peer so crater, flash and
      // shake show locally; only the damage sphere is limited to the authority.
      if (!exploded && fixedAge >= ImpactTime) {
        exploded = true;
        Explode();
      }
      if (!isAuthority) return;
      StayPut();
      if (fixedAge >= Duration) outer.SetNextStateToMain();
    }

    void Explode() {
      var body = target ? target.GetComponent<CharacterBody>() : null;
      // A body too large to carry doesn't mark the impact spot; the blast lands 2 units ahead of
      // Broly instead.
      var point = (body && GiganticRage.CanBeCarried(body))
        ? body.footPosition
        : transform.position + characterDirection.forward * 2f;
      // Crater in the ground, under where they were standing
      Vector3 ground, normal;
      // Probing from one unit up lets the ground search start above a foot point that may sit
      // slightly below the surface.
      if (FighterCrater.FindGround(point + Vector3.up, out ground, out normal)) {
        point = ground;
        FighterCrater.SpawnLocal(ground, normal, 10f, BrolyContent.Crater);
      }
      // The flash's scale follows the hit radius, so with AreaMult 1.5 both cover 16.5 units.
      var blast = GiganticSlam.BlastRadius * AreaMult;
      FighterUtil.SpawnLocal(BrolyKi.Fx("GiganticRageSlamImpact", gameObject), point, Quaternion.identity, 2f);
      var flash = BrolyContent.BeamImpactEffect.For(gameObject);
      if (flash) EffectManager.SpawnEffect(flash, new EffectData { origin = point, scale = blast }, false);
      FighterUtil.PlaySound("Play_Broly_Grab_Finisher", gameObject, FighterSoundKind.Seated);
      FighterUtil.Shake(point, 1f, 0.6f, 50f, 100f);
      if (isAuthority) HitSphere(point + Vector3.up, blast, GiganticSlam.ImpactDamage, 1f, Vector3.up * 800f, 2500f,
        RoR2.DamageType.Stun1s, BrolyContent.MeleeHitEffect);
      StunTarget(GiganticSlam.StunDuration);
    }

    public override void OnExit() {
      PlayAnim("Body", "Idle", 0.25f);
      base.OnExit();
    }
  }
}
