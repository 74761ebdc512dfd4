// Stand-in for the game's character movement: RoR2.CharacterMotor (velocity, gravity, ground, forces,
// root motion) and the KinematicCharacterController motor it drives. All motors move once per tick,
// after every FixedUpdate has run (GameHost.Host.BeforeUpdate), as the game's character system does.
using System.Collections.Generic;
using KinematicCharacterController;
using UnityEngine;

namespace KinematicCharacterController
{
    public class KinematicCharacterMotor : MonoBehaviour
    {
        public bool CapsuleCollisionsActivated { get; private set; } = true;
        public bool MovementCollisionsSolvingActivated { get; private set; } = true;
        public bool GroundSolvingActivated { get; private set; } = true;
        internal float ungroundTimer;

        private RoR2.CharacterMotor Owner => GetComponent<RoR2.CharacterMotor>();
        public Vector3 TransientPosition => transform.position;
        public Vector3 BaseVelocity
        {
            get { var m = Owner; return m ? m.velocity : Vector3.zero; }
            set { var m = Owner; if (m) m.velocity = value; }
        }

        public void SetPosition(Vector3 position, bool bypassInterpolation = true) => transform.position = position;

        // Stops ground snapping for a while, so a launch leaves the ground.
        public void ForceUnground(float time = 0.1f)
        {
            ungroundTimer = Mathf.Max(ungroundTimer, time);
            var m = Owner;
            if (m) m.isGrounded = false;
        }

        /// <summary>
        /// These two flags are only stored, and the motion here never sweeps the capsule against
        /// walls; in KinematicCharacterController they switch the capsule's collisions and the
        /// motor's movement collision solving on and off.
        /// </summary>
        public void SetCapsuleCollisionsActivation(bool collisionsActive) => CapsuleCollisionsActivated = collisionsActive;
        public void SetMovementCollisionsSolvingActivation(bool movementCollisionsSolvingActive) => MovementCollisionsSolvingActivated = movementCollisionsSolvingActive;
        public void SetGroundSolvingActivation(bool stabilitySolvingActive) => GroundSolvingActivated = stabilitySolvingActive;
    }
}

namespace RoR2
{
    public class CharacterMotor : MonoBehaviour
    {
        public const float Gravity = -30f;
        public const float FallDamageSpeed = 38f;

        public Vector3 velocity;
        public Vector3 rootMotion;   // added to the position once, then cleared
        public float mass = 100f;
        public float airControl = 0.25f;
        public float walkSpeedPenaltyCoefficient = 1f;
        public int jumpCount;
        public bool disableAirControlUntilCollision;
        private Vector3 _moveDirection;
        public Vector3 moveDirection { get => _moveDirection; set => _moveDirection = Vector3.ClampMagnitude(value, 1f); }
        public bool useGravity { get; set; } = true;
        public bool isFlying { get; set; }
        public bool isGrounded { get; internal set; }

        private KinematicCharacterMotor motor;
        public KinematicCharacterMotor Motor
        {
            get
            {
                if (!motor) motor = GetComponent<KinematicCharacterMotor>();
                if (!motor) motor = gameObject.AddComponent<KinematicCharacterMotor>();
                return motor;
            }
        }
        private CharacterBody Body => GetComponent<CharacterBody>();

        private static readonly List<CharacterMotor> active = new List<CharacterMotor>();
        private static bool hooked;

        private void Awake() { _ = Motor; }
        private void OnEnable()
        {
            if (!hooked) { hooked = true; GameHost.Host.BeforeUpdate += SimulateAll; }
            if (!active.Contains(this)) active.Add(this);
        }
        private void OnDisable() => active.Remove(this);

        // velocity += force / mass; an upward force lifts the body off the ground.
        public void ApplyForce(Vector3 force, bool alwaysApply = false, bool disableAirControlUntilCollision = false)
        {
            if (mass <= 0f) return;
            if (force.y > 0f) Motor.ForceUnground();
            velocity += force / mass;
            if (disableAirControlUntilCollision) this.disableAirControlUntilCollision = true;
        }

        private static void SimulateAll()
        {
            foreach (var m in active.ToArray())
                if (m && m.enabled && m.gameObject.activeInHierarchy) m.Simulate(Time.fixedDeltaTime);
        }

        private void Simulate(float dt)
        {
            var body = Body;
            var kcm = Motor;
            float speed = (body ? body.moveSpeed : 7f) * walkSpeedPenaltyCoefficient;
            float accel = body ? body.acceleration : 80f;
            if (isFlying)
                velocity = Vector3.MoveTowards(velocity, moveDirection * speed, accel * dt);
            else
            {
                if (!isGrounded) accel *= disableAirControlUntilCollision ? 0f : airControl;
                var flat = Vector3.MoveTowards(new Vector3(velocity.x, 0f, velocity.z), new Vector3(moveDirection.x, 0f, moveDirection.z) * speed, accel * dt);
                velocity.x = flat.x; velocity.z = flat.z;
                if (useGravity && !isGrounded) velocity.y += Gravity * dt;
            }

            Vector3 start = transform.position;
            Vector3 step = velocity * dt + rootMotion;
            rootMotion = Vector3.zero;
            Vector3 pos = start + step;
            if (kcm.ungroundTimer > 0f) kcm.ungroundTimer -= dt;

            bool wasGrounded = isGrounded;
            bool grounded = false;
            if (kcm.GroundSolvingActivated && velocity.y <= 0.01f)
            {
                float snap = wasGrounded ? 0.3f : 0.02f;
                float up = 1f + Mathf.Max(0f, start.y - pos.y);
                if (FindGround(pos + Vector3.up * up, up + snap, out float groundY) && groundY >= pos.y - snap)
                {
                    pos.y = groundY;
                    // Forced off the ground it still stops on the floor, but does not stand on it yet.
                    grounded = kcm.ungroundTimer <= 0f;
                    if (!grounded && velocity.y < 0f) velocity.y = 0f;
                }
            }
            transform.position = pos;
            isGrounded = grounded;
            if (!grounded) return;
            if (!wasGrounded) OnLanded(body, -velocity.y);
            if (velocity.y < 0f) velocity.y = 0f;
        }

        // Highest world-collider top under the point, within distance (ignores this body's own colliders).
        private bool FindGround(Vector3 from, float distance, out float groundY)
        {
            groundY = 0f;
            if (!Physics.Raycast(from, Vector3.down, out RaycastHit hit, distance, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)) return false;
            if (hit.collider && hit.collider.transform.IsChildOf(transform)) return false;
            groundY = hit.point.y;
            return true;
        }

        private void OnLanded(CharacterBody body, float fallSpeed)
        {
            jumpCount = 0;
            disableAirControlUntilCollision = false;
            if (!body || fallSpeed <= FallDamageSpeed || (body.bodyFlags & CharacterBody.BodyFlags.IgnoreFallDamage) != 0) return;
            var health = body.healthComponent;
            if (!health || !health.alive) return;
            health.TakeDamage(new DamageInfo
            {
                damage = health.fullCombinedHealth * Mathf.Clamp01((fallSpeed - FallDamageSpeed) / 60f), position = transform.position,
                damageType = DamageType.NonLethal | DamageType.BypassArmor | DamageType.FallDamage, procCoefficient = 0f
            });
        }
    }
}
