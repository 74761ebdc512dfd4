using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using FaintAnimeUtilities;
using EntityStates;

namespace BrolyMod {
  /// Gigantic Throw: Broly lunges straight ahead and grabs whatever first comes
  /// across; once latched he carries them until the skill key is released, ramming
  /// whatever he runs into, then throws them along his aim.
  /// Empty lunge ends in a short skid.
  public class GiganticThrow : FighterSkillState {
    public const float EnergyCost = 20f;
    public const float ContactDamageCoefficient = 4f;
    public const float ImpactDamageCoefficient = 6f;  // the thrown body's hit
    public const float Cooldown = 3f;
    public const float RamDamagePerSpeed = 0.15f;  // ram damage scales with how fast Broly is moving
    public const float RamMinSpeed = 6f;
    public const float RamMaxDamage = 8f;

    // Where the grip settles on the victim, measured from its hurtbox colliders.
    const float GripHeight = 0.35f;  // fraction up from the core to the top of the body
    const float GripDrop = 0.1f;     // fraction of the body's own height taken back off
    const float LungeDuration = 0.4f;
    const float LungeSpeed = 34f;
    const float GrabRadius = 3f;

    Vector3 direction;

    /// Where the held victim's origin goes so the grip point lands just ahead of
    /// the hand. The offset from origin to core is backed out, so the grip — not
    /// the origin — is what sits at the hand.
    public static Vector3 HoldPoint(GameObject victim, Vector3 hand, Vector3 forward) {
      var body = victim ? victim.GetComponent<CharacterBody>() : null;
      // With no CharacterBody the victim's origin just goes 0.4 units ahead of the hand, reusing
      // the lunge duration as a distance.
      if (!body) return hand + forward * LungeDuration;
      Vector3 originToCore = body.corePosition - victim.transform.position;
      // The reach ahead is 60% of the body's radius but never under 0.3, so thin bodies don't clip
      // into the hand.
      Vector3 grip = hand + forward * Mathf.Max(0.3f, body.radius * 0.6f)
        - Vector3.up * GripAboveCore(body);
      // Subtracting the origin-to-core offset puts the victim's origin where the grip must be,
      // e.g. core 1 unit above origin lowers the origin by 1.
      return grip - originToCore;
    }

    // Distance from the core up to the grip: a fraction of the span from core to
    // the top of the hurtboxes, less a fraction of the body's whole height. With
    // no hurtbox above the core, the top is guessed from the core-to-feet gap.
    static float GripAboveCore(CharacterBody body) {
      float core = body.corePosition.y;
      float top = float.MinValue;
      float bottom = body.footPosition.y;
      var group = body.hurtBoxGroup;
      if (group && group.hurtBoxes != null) {
        foreach (var hurtBox in group.hurtBoxes) if (hurtBox && hurtBox.collider) {
          top = Mathf.Max(top, hurtBox.collider.bounds.max.y);
          bottom = Mathf.Min(bottom, hurtBox.collider.bounds.min.y);
        }
      }
      // Example: core at y=1, feet at y=0, no hurtbox above the core gives top 2; grip =
      // max(0.3,1)*0.35 - max(0.6,2)*0.1 = 0.15 above core.
      if (top <= core) top = core + Mathf.Max(0.3f, core - bottom);
      return Mathf.Max(0.3f, top - core) * GripHeight
        - Mathf.Max(0.6f, top - bottom) * GripDrop;
    }

    /// The same grip for the wind-up pose, where the victim hangs at the side
    /// instead of thrust out.
    public static Vector3 SwingPoint(GameObject victim, Vector3 hand, Vector3 direction) {
      var body = victim ? victim.GetComponent<CharacterBody>() : null;
      if (!body) return hand + direction * LungeDuration;
      Vector3 originToCore = body.corePosition - victim.transform.position;
      return hand + direction * GripAboveCore(body) - originToCore;
    }

    public override void OnEnter() {
      base.OnEnter();
      PlayAnim("Body", "GiganticThrow_Grab", 0.05f);
      AddArmor(40f);
      if (isAuthority) {
        direction = AimDirection;
        var tracker = Tracker;
        // A tracked target overrides the aim, so the lunge heads straight at it, including its
        // vertical offset.
        if (tracker && tracker.Target) direction = (tracker.Target.transform.position - transform.position).normalized;
        // Facing is kept flat so a lunge aimed up or down doesn't tilt the character.
        characterDirection.forward = new Vector3(direction.x, 0f, direction.z);
        DisableGravity();
        ForceUnground();
      }
    }

    public override void FixedUpdate() {
      base.FixedUpdate();
      if (!isAuthority) return;

      characterMotor.velocity = direction * LungeSpeed;

      // The grab probe sits 1.5 units ahead along the lunge, so the first enemy met is caught
      // before Broly passes through it.
      var grabbed = GiganticRage.FindGrabTarget(gameObject, GetTeam(), transform.position + direction * 1.5f, GrabRadius);
      if (grabbed) {
        var hold = new GiganticThrowHold { target = grabbed };
        // The hold state needs the skill's activator to read whether the key is still down.
        CopyActivator(this, hold);
        outer.SetNextState(hold);
      } else if (fixedAge >= LungeDuration) {
        outer.SetNextState(new GiganticThrowEnd { direction = direction });
      }
    }

    public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Pain;
  }

  /// Shared controls for Broly while carrying: holding jump in the air he floats
  /// — move to steer, aim to climb or sink, draining Flight's energy. Otherwise
  /// gravity is back and jump is Broly's normal jump from the ground.
  public abstract class GiganticThrowCarry : GiganticRageStateBase {
    Vector3 lastPosition;
    string currentBodyAnim;

    protected override bool HoldsCamera => false;

    public override void OnEnter() {
      base.OnEnter();
      lastPosition = transform.position;
    }

    /// The body anim, decided from what Broly actually does. Velocity is measured
    /// from his own transform between frames.
    public override void Update() {
      base.Update();
      float dt = Mathf.Max(Time.deltaTime, 0.0001f);
      // Velocity comes from frame-to-frame motion, so it reflects the actual displacement whatever
      // the motor's velocity says; dt is floored to avoid dividing by zero.
      Vector3 velocity = (transform.position - lastPosition) / dt;
      lastPosition = transform.position;

      bool grounded = characterMotor && characterMotor.isGrounded;
      bool flying = new Vector3(velocity.x, 0f, velocity.z).magnitude > 1f;
      string anim = grounded ? "Idle"
        : velocity.y > -6f ? (flying ? "Flight_Forward" : "Flight_Idle")
        : "Fall";
      if (anim != currentBodyAnim) {
        currentBodyAnim = anim;
        PlayAnim("Body", anim, 0.15f);
      }
    }

    protected void CarryMovement() {
      bool grounded = characterMotor.isGrounded;
      // Flight needs jump held, airborne and energy left; once energy hits zero he drops back to
      // normal movement with gravity.
      bool flying = !grounded && inputBank.jump.down && Energy && Energy.Current > 0f;
      if (flying) {
        DisableGravity();
        Vector3 back = inputBank.moveVector;
        // Aim pitch is added only while steering, so standing still in the air neither climbs nor
        // sinks.
        if (back != Vector3.zero) back += new Vector3(0f, AimDirection.y, 0f);
        characterMotor.moveDirection = Vector3.zero;
        characterMotor.velocity = back * (characterBody.moveSpeed * 1.66f);
        characterDirection.moveVector = AimDirectionFlat;
        if (Flight) Energy.Add(-Flight.DrainPerSecond * Time.fixedDeltaTime);
      } else {
        RestoreGravity();
        ProcessMovement();
        // Broly's own jump is grounded-only; in the air only the hold-jump flight raises him
        if (grounded && inputBank.jump.justPressed) {
          characterMotor.velocity.y = characterBody.jumpPower;
          ForceUnground();
        }
      }
    }
  }

  /// Latched: held in the grip until skill key up. If the target becomes invalid
  /// the hold ends.
  public class GiganticThrowHold : GiganticThrowCarry {
    const float MinHoldTime = 0.2f;   // don't chain an instant throw off the skill press
    const float RamInterval = 0.1f;
    const float RamRadius = 3.6f;
    const float RamShoveSpeed = 22f;  // least speed the rammed body is shoved aside at
    const float RamCooldown = 0.6f;

    GameObject loopEffect;
    Vector3 serverLastPosition;
    Vector3 serverVelocity;
    float ramTimer;
    readonly System.Collections.Generic.Dictionary<HealthComponent, float> rammed
      = new System.Collections.Generic.Dictionary<HealthComponent, float>();

    public override void OnEnter() {
      base.OnEnter();
      PlayAnim("Gesture", "GiganticThrow", RamInterval);
      loopEffect = FighterUtil.SpawnLocal(BrolyKi.Fx("GiganticThrowEffect", gameObject), transform.position,
        transform.rotation, -1f, transform);
      AddArmor(60f);
      serverLastPosition = transform.position;
    }

    public override void FixedUpdate() {
      base.FixedUpdate();
      // Keep the victim in Broly's hand.
      GiganticRage.ServerHoldVictim(target, GiganticThrow.HoldPoint(target,
        RightHandPosition, characterDirection.forward));

      // Ramming: moving at speed through the held body hits whoever is in the
      // way, a little harder the faster Broly is going.
      if (NetworkServer.active) {
        // Velocity is taken from server-side position change, since on the server the owner's
        // motor velocity may not be the one driving the body.
        serverVelocity = (transform.position - serverLastPosition) / Time.fixedDeltaTime;
        serverLastPosition = transform.position;
        ramTimer -= Time.fixedDeltaTime;
        // Hits land at most every 0.1 seconds and only while moving at least 6 units per second.
        if (ramTimer <= 0f && serverVelocity.magnitude >= GiganticThrow.RamMinSpeed) {
          ramTimer = RamInterval;
          ServerRam();
        }
      }

      if (!isAuthority) return;

      if (!GiganticRage.IsValidTarget(target)) {
        outer.SetNextStateToMain();
        return;
      }
      var body = target.GetComponent<CharacterBody>();
      if (!GiganticRage.CanBeCarried(body)) {      // too big to carry: throw it at once
        outer.SetNextState(Throw());
        return;
      }

      FaceAim(0.5f);
      CarryMovement();
      if (fixedAge >= MinHoldTime && !IsSkillKeyDown()) outer.SetNextState(Throw());
    }

    void ServerRam() {
      float speed = serverVelocity.magnitude;
      // speed is at least RamMinSpeed here, so this division is never by zero.
      var moveDir = serverVelocity / speed;
      var ramCenter = transform.position + moveDir * 1.8f;   // ahead of Broly, along his movement
      // Example: at 30 units per second, 30*0.15 = 4.5 times damage; the coefficient caps at 8
      // from about 53.3 upward.
      float ramDamage = Mathf.Min(GiganticThrow.RamMaxDamage, speed * GiganticThrow.RamDamagePerSpeed);
      var team = GetTeam();
      foreach (var collider in Physics.OverlapSphere(ramCenter, RamRadius, LayerIndex.entityPrecise.mask)) {
        var hurtBox = collider.GetComponent<RoR2.HurtBox>();
        bool match = hurtBox && hurtBox.healthComponent && hurtBox.teamIndex != team;
        if (!match) continue;

        var health = hurtBox.healthComponent;
        if (health.gameObject == target || health.gameObject == gameObject || !health.alive) continue;
        // Each enemy is hit at most once per 0.6 seconds, however many of its hurtboxes overlap or
        // ram ticks pass.
        if (rammed.TryGetValue(health, out float at) && fixedAge - at < RamCooldown) continue;
        rammed[health] = fixedAge;

        var body = health.body;
        Vector3 contact = body ? body.corePosition : hurtBox.transform.position;

        var blow = new DamageInfo {
          attacker = gameObject,
          inflictor = gameObject,
          damage = damageStat * ramDamage,
          crit = RollCrit(),
          position = contact,
          procCoefficient = 1f,
          damageType = RoR2.DamageType.Stun1s,
          damageColorIndex = RoR2.DamageColorIndex.Default,
        };
        health.TakeDamage(blow);
        GlobalEventManager.instance.OnHitEnemy(blow, health.gameObject);
        GlobalEventManager.instance.OnHitAll(blow, health.gameObject);
        if (BrolyContent.MeleeHitEffect)
          EffectManager.SimpleImpactEffect(BrolyContent.MeleeHitEffect, contact, -moveDir, true);
        // Champions and bodies without a CharacterBody take the damage but are never shoved.
        if (!body || body.isChampion) continue;

        // Shove them aside, off the line Broly is moving along, and a little up.
        var away = contact - transform.position;
        var side = Vector3.ProjectOnPlane(moveDir, Vector3.up).normalized;
        var lateral = Vector3.ProjectOnPlane(away - Vector3.Project(away, side), Vector3.up);
        // An enemy dead on the line of travel has no sideways part, so a random side is picked to
        // push it off either way.
        if (lateral.sqrMagnitude < 0.01f) lateral = Vector3.Cross(Vector3.up, side) * (Random.value < 0.5f ? 1f : -1f);
        // The push combines sideways, some forward and a slight lift, at no less than 22 units per
        // second or Broly's speed when faster.
        var shove = (lateral.normalized + moveDir * RamCooldown + Vector3.up * 0.35f).normalized *
          Mathf.Max(RamShoveSpeed, speed);
        if (body.characterMotor) {
          body.characterMotor.Motor.ForceUnground(RamInterval);
          // Force is scaled by mass so every motor body gets the same change in velocity.
          body.characterMotor.ApplyForce(shove * body.characterMotor.mass, true, false);
        } else if (body.rigidbody) {
          body.rigidbody.AddForce(shove, ForceMode.VelocityChange);
        }
      }
    }

    GiganticThrowLaunch Throw() => Next(new GiganticThrowLaunch { throwDirection = AimDirection });

    public override void Update() {
      base.Update();
      if (loopEffect) loopEffect.transform.rotation = Quaternion.LookRotation(characterDirection.forward);
    }

    public override void OnExit() {
      if (loopEffect) Destroy(loopEffect);
      PlayAnim("Gesture", "BufferEmpty", RamInterval);
      base.OnExit();
    }

    public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Pain;
  }

  /// Released: the wind-up ("GiganticThrow_Throw"), then the throw.
  public class GiganticThrowLaunch : GiganticThrowCarry {
    const float Duration = 0.9f;
    const float ThrowTime = 0.52f;
    const float SwingOutTime = 0.15f; // the victim swings from hanging below up to the hand's direction
    const float ThrowSpeed = 48f;

    public Vector3 throwDirection;
    bool thrown;

    protected override bool HoldingTarget => !thrown;

    public override void OnSerialize(NetworkWriter writer) {
      base.OnSerialize(writer);
      writer.Write(throwDirection);
    }

    public override void OnDeserialize(NetworkReader reader) {
      base.OnDeserialize(reader);
      throwDirection = reader.ReadVector3();
    }

    public override void OnEnter() {
      base.OnEnter();
      PlayAnim("Gesture", "GiganticThrow_Throw", 0.05f);
      AddArmor(60f);
      // A zero throw direction, as from an empty deserialized vector, falls back to where Broly
      // faces before normalizing.
      if (throwDirection == Vector3.zero) throwDirection = characterDirection.forward;
      throwDirection.Normalize();
    }

    public override void FixedUpdate() {
      base.FixedUpdate();

      var flat = new Vector3(throwDirection.x, 0f, throwDirection.z);
      // Nearly vertical aims have no usable flat part, so the character's facing is used instead.
      flat = flat.sqrMagnitude > 0.01f ? flat.normalized : characterDirection.forward;

      if (!thrown) {
        // The grip swings from hanging straight down out along the arm, from
        // shoulder to hand.
        var hand = RightHandPosition;
        var shoulder = RightShoulderPosition;
        var shoulderToHand = hand - shoulder;
        Vector3 handDirection = shoulderToHand.sqrMagnitude > 0.0001f ? shoulderToHand.normalized : flat;
        // Over the first 0.15 seconds the grip turns from straight down to along the arm, while
        // its small forward offset shrinks to nothing.
        float swing = Mathf.Clamp01(fixedAge / SwingOutTime);
        var handDir = Vector3.Slerp(Vector3.down, handDirection, swing);
        GiganticRage.ServerHoldVictim(target, GiganticThrow.SwingPoint(target,
          hand + flat * 0.3f * (1f - swing), handDir));
      }

      if (!thrown && fixedAge >= ThrowTime) {
        thrown = true;
        // The victim gets its collisions back as it leaves the hand
        BrolyHeldVictim.Release(target);
        FighterUtil.PlayVoice("Play_Broly_GiganticThrow_Voice", gameObject, 0.5f);
        FighterUtil.Shake(transform.position, 0.5f, 0.3f, 50f, 100f);
        if (NetworkServer.active && GiganticRage.IsValidTarget(target)) {
          // The throw lifts a little, 0.15 up added to the aim before normalizing, then sets speed
          // 48.
          var horizontal = (throwDirection + Vector3.up * SwingOutTime).normalized * ThrowSpeed;
          GiganticRage.ServerLaunchVictim(target, horizontal);
          // The thrown body hurts whatever it hits on the way.
          var thrownEnemy = target.GetComponent<BrolyThrownEnemy>() ?? target.AddComponent<BrolyThrownEnemy>();
          thrownEnemy.Setup(gameObject, damageStat * GiganticThrow.ImpactDamageCoefficient, damageStat * 4, RollCrit(), horizontal);
        }
      }

      if (!isAuthority) return;

      FaceAim(0.5f);
      // Broly keeps the carry controls through the wind-up and the throw
      CarryMovement();
      if (fixedAge >= Duration) outer.SetNextStateToMain();
    }

    public override void OnExit() {
      PlayAnim("Gesture", "BufferEmpty", SwingOutTime);
      base.OnExit();
    }

    /// <summary>
    /// After release the wind-up may be cut by anything; before it, only Pain or stronger
    /// interrupts keep the victim from being dropped mid-swing.
    /// </summary>
    public override InterruptPriority GetMinimumInterruptPriority() => thrown ? InterruptPriority.Any : InterruptPriority.Pain;
  }

  /// Lunge came up empty: a short back-and-down skid, then gravity.
  public class GiganticThrowEnd : FighterSkillState {
    const float Duration = 0.45f;

    public Vector3 direction;

    public override void OnEnter() {
      base.OnEnter();
      PlayAnim("Body", "GiganticThrow_End", 0.1f);
      if (isAuthority) {
        if (direction == Vector3.zero) direction = characterDirection.forward;
        direction.y = 0f;
        direction.Normalize();
        ForceUnground();
      }
    }

    public override void FixedUpdate() {
      base.FixedUpdate();
      if (!isAuthority) return;
      float progress = Mathf.Clamp01(fixedAge / Duration);
      // Example: halfway through the skid he drifts back at 6 units per second with zero vertical
      // speed, ending with a 10 unit fall.
      characterMotor.velocity = -direction * Mathf.Lerp(12f, 0f, progress) +
        Vector3.up * Mathf.Lerp(10f, -10f, progress);
      if (fixedAge >= Duration) outer.SetNextStateToMain();
    }

    public override void OnExit() {
      PlayAnim("Body", "Idle", 0.15f);
      base.OnExit();
    }

    public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Skill;
  }
}
