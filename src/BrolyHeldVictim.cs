using RoR2;
using UnityEngine;

namespace BrolyMod {
  /// While Broly holds this victim (Gigantic Throw's grab and wind-up) its body
  /// pulls no weight: capsule, movement and ground collisions between the two
  /// bodies are dropped, so the grip point can settle wherever the hand is and
  /// the arm is not countered by the victim's own collision stepping.
  /// Called as a fixed-update stream: the holding state refreshes it every fixed
  /// tick and the component lets go once the stream stops.
  public class BrolyHeldVictim : MonoBehaviour {
    /// <summary>
    /// The hold lapses once this many seconds pass without a Hold call, so a holder that exits
    /// without calling Release still frees the victim within a few fixed ticks.
    /// </summary>
    const float LetGoAfter = 0.2f;

    CharacterBody body;
    float lastHeld;
    bool released;

    /// Refreshes — creating if needed — the no-collision hold on a victim.
    public static void Hold(GameObject victim) {
      if (!victim) return;
      // Reusing an existing component keeps repeated Hold calls from stacking components, and a
      // fresh one disables collisions in Awake.
      var held = victim.GetComponent<BrolyHeldVictim>() ?? victim.AddComponent<BrolyHeldVictim>();
      held.lastHeld = Time.fixedTime;
    }

    /// Gives the victim back its collisions — called the instant Broly lets go.
    public static void Release(GameObject victim) {
      var held = victim ? victim.GetComponent<BrolyHeldVictim>() : null;
      if (held) held.LetGo();
    }

    void Awake() {
      body = GetComponent<CharacterBody>();
      lastHeld = Time.fixedTime;
      SetCollisions(false);
    }

    void FixedUpdate() {
      if (Time.fixedTime - lastHeld > LetGoAfter) LetGo();
    }

    void LetGo() {
      // Both Release and the timeout can reach here in one tick; the flag keeps collisions from
      // being restored and the AI woken twice.
      if (released) return;
      released = true;
      SetCollisions(true);
      GiganticRage.ServerWakeAI(gameObject);
      Destroy(this);
    }

    void SetCollisions(bool on) {
      if (!body) return;
      // Kinematic-motor bodies get their three solver switches toggled; only bodies without a
      // motor fall back to the rigidbody collision flag.
      if (body.characterMotor && body.characterMotor.Motor) {
        body.characterMotor.Motor.SetCapsuleCollisionsActivation(on);
        body.characterMotor.Motor.SetMovementCollisionsSolvingActivation(on);
        body.characterMotor.Motor.SetGroundSolvingActivation(on);
      } else if (body.rigidbody) {
        body.rigidbody.detectCollisions = on;
      }
    }
  }
}
