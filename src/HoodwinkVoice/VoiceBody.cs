/*
 * Turns the local player's body events into voice cues for VoiceRuntime.Emit: spawn or respawn
 * when first seen alive, level ups, sustained walking, the primary, utility and special skills,
 * and death. Update polls health, level and movement every frame. Skill cues arrive through the
 * authority skill-activated event, which is subscribed in OnEnable and removed in OnDisable.
 * OnEnable clears the flags, so each enable can announce a spawn and report a death again.
 */
using RoR2;
using UnityEngine;

namespace HoodwinkVoice {
    public sealed class VoiceBody : MonoBehaviour {
        private CharacterBody body;
        /// <summary>
        /// hasHealth and wasAlive carry the previous frame's state so that death is detected as an
        /// alive-to-dead transition.
        /// </summary>
        private bool subscribed, announced, deathReported, hasHealth, wasAlive;
        private bool moving, movementRequested;
        private float previousLevel, movementStarted;
        private void OnEnable() {
            // previousLevel is seeded from the current level so an existing level is not announced
            // as a level up.
            body = GetComponent<CharacterBody>(); announced = deathReported = hasHealth = wasAlive = moving = movementRequested = false; previousLevel = body ? body.level : 0f;
            if (body && !subscribed) { body.onSkillActivatedAuthority += OnSkill; subscribed = true; }
        }
        private void Update() {
            if (!body || !VoiceOwnership.IsLocalBody(body) || !body.healthComponent) return;
            bool alive = body.healthComponent.alive;
            if (!announced && alive) {
                announced = true; previousLevel = body.level;
                // BeginLocalBody's result chooses between the respawn and spawn cues.
                VoiceRuntime.Emit(VoiceHooks.BeginLocalBody(body) ? "respawn" : "spawn", transform, 0f);
            }
            // A body first seen already dead never reports death here, because the check needs an
            // alive frame before the dead one.
            if (hasHealth && wasAlive && !alive) ReportDeath();
            hasHealth = true; wasAlive = alive;
            // Pause, death or zero delta clears movement state, so walking must begin again before
            // "move" can fire.
            if (!alive || !announced || Time.timeScale <= 0f || Time.deltaTime <= 0f) { moving = movementRequested = false; return; }
            // The level must rise by more than 0.01 since the last frame.
            if (body.level > previousLevel + .01f) VoiceRuntime.Emit("levelup", transform, 0f);
            previousLevel = body.level;
            CharacterMotor motor = body.characterMotor;
            Vector3 velocity = motor ? motor.velocity : Vector3.zero;
            // Walking requires being grounded, a move input longer than 0.2 (0.04 squared) and a
            // horizontal speed above 0.5 (0.25 squared).
            bool walking = motor && motor.isGrounded && body.inputBank && body.inputBank.moveVector.sqrMagnitude > .04f && new Vector2(velocity.x, velocity.z).sqrMagnitude > .25f;
            if (!walking) { moving = movementRequested = false; return; }
            if (!moving) { moving = true; movementStarted = Time.time; movementRequested = false; }
            // "move" fires once per continuous walk, after 0.35 s of walking.
            if (!movementRequested && Time.time - movementStarted >= .35f) { movementRequested = true; VoiceRuntime.Emit("move", transform, 0f); }
        }
        private void OnSkill(GenericSkill skill) {
            if (!skill || !VoiceOwnership.IsLocalBody(body) || !body.healthComponent || !body.healthComponent.alive || !body.skillLocator) return;
            // The secondary skill and any other skill emit nothing.
            if (skill == body.skillLocator.primary) VoiceRuntime.Emit("attack", transform, 0f);
            else if (skill == body.skillLocator.utility) VoiceRuntime.Emit("scurry", transform, 0f);
            else if (skill == body.skillLocator.special) VoiceRuntime.Emit("r_charge", transform, 0f);
        }
        /// <summary>
        /// deathReported stops duplicate reports from both Update and outside callers, and
        /// RememberDeath runs before the cue is emitted.
        /// </summary>
        internal void ReportDeath() {
            if (deathReported || !VoiceOwnership.IsLocalBody(body)) return;
            deathReported = true; VoiceHooks.RememberDeath(body);
            VoiceRuntime.Emit("death", VoiceOwnership.DeathContext(body), 0f);
        }
        /// <summary>
        /// Unsubscribing here lets the next OnEnable subscribe again without doubling the handler.
        /// </summary>
        private void OnDisable() { if (body && subscribed) body.onSkillActivatedAuthority -= OnSkill; subscribed = false; moving = movementRequested = false; }
    }
}
