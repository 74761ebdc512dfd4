// Stand-in for the helper library FaintAnimeUtilities (small working replacement): KiChargeState, hold to
// refill Ki with the charge aura and sounds.
using UnityEngine;

namespace FaintAnimeUtilities
{
    // While the key is held: Ki fills at ChargePerSecond x FormChargeSpeed, the body stands (or hovers
    // in the air), the charge aura shows and FormController.IsChargingKi is true. Ends on release.
    public class KiChargeState : FighterSkillState
    {
        public const float ChargePerSecond = 20f; // Ki per second before FormChargeSpeed

        protected virtual string VoiceSound => null;

        private GameObject aura;
        private uint loopSound;

        public override void OnEnter()
        {
            base.OnEnter();
            allowHover = true;
            if (Forms) Forms.IsChargingKi = true;
            if (ModelController) ModelController.SetStraining(true);
            PlayAnim("Body", "KiCharge", 0.1f);

            // The base form charges with the survivor's aura; a form with its own aura shows that.
            var form = Forms ? Forms.CurrentForm : null;
            var auraPrefab = form != null && Forms.CurrentFormIndex > 0 && !form.noAura && form.auraEffect
                ? form.auraEffect : Survivor?.BaseChargeAura;
            if (auraPrefab) aura = FighterUtil.SpawnLocal(auraPrefab, transform.position, transform.rotation, -1f, transform);

            var audio = Audio;
            if (audio != null)
            {
                FighterUtil.PlaySound(audio.kiChargeStart, gameObject);
                loopSound = FighterUtil.PlaySound(audio.kiChargeLoop, gameObject);
            }
            if (!string.IsNullOrEmpty(VoiceSound)) FighterUtil.PlayVoice(VoiceSound, gameObject);
            if (isAuthority) StopMovement();
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (!isAuthority) return;
            if (characterMotor)
            {
                characterMotor.moveDirection = Vector3.zero;
                characterMotor.velocity = new Vector3(0f, characterMotor.velocity.y, 0f);
            }
            if (Energy) Energy.Add(ChargePerSecond * FormChargeSpeed * Time.fixedDeltaTime);
            if (!IsSkillKeyDown()) outer.SetNextStateToMain();
        }

        public override void OnExit()
        {
            if (Forms) Forms.IsChargingKi = false;
            if (ModelController) ModelController.SetStraining(false);
            FighterUtil.StopSound(ref loopSound);
            if (aura) Destroy(aura);
            PlayAnim("Body", "Idle", 0.2f);
            base.OnExit();
        }
    }
}
