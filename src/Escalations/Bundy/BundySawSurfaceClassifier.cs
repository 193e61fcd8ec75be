/*
 * Sorts what a saw blade hit into a surface material using the tag, the collider name and the
 * material names. It also throttles how often contact updates are sent. Last, it runs a two-voice
 * gain envelope that crossfades the cutting loop between materials. The sender and the envelope
 * are plain mutable structs with no Unity dependency; the caller owns them and steps them. The
 * chop-mark spacing code uses DistanceSquared from the sender.
 */
using System;
using UnityEngine;

namespace TelviVia.Escalations.Bundy
{
    internal static class BundySawSurfaceClassifier
    {
        static readonly string[] MetalTags = { "Catwalk", "Aluminum", "Metal" };
        static readonly string[] WoodTags = { "Wood", "Tree" };
        static readonly string[] FleshTags = { "Player", "PlayerBody", "PlayerBody1", "PlayerBody2", "PlayerBody3",
            "PlayerRagdoll", "PlayerRagdoll1", "PlayerRagdoll2", "PlayerRagdoll3", "Enemy" };
        static readonly string[] MetalTagWords = { "metal", "steel", "alumin", "catwalk", "grate" };
        static readonly string[] WoodTagWords = { "wood", "plank", "tree" };
        static readonly string[] MetalNameWords = { "railing", "pipe", "vent", "girder",
            "shipinside", "shiphull", "metal", "steel", "alumin", "catwalk", "grate" };
        static readonly string[] WoodNameWords = { "wood", "plank", "timber" };

        /// <summary>
        /// Checks run in order: exact tags for metal, then wood, then flesh. After that come tag
        /// substrings for metal, then wood. Next come name substrings, metal before wood, across
        /// the collider, physic material and renderer material names. Anything left is Concrete.
        /// For example, a collider named "WoodenRailing" with an untagged surface is Metal, because
        /// "railing" is checked before "wood".
        /// </summary>
        internal static BundySawContactMaterial Classify(string tag, string colliderName,
            string physicMaterialName, string rendererMaterialName)
        {
            if (EqualsAny(tag, MetalTags)) return BundySawContactMaterial.Metal;
            if (EqualsAny(tag, WoodTags)) return BundySawContactMaterial.Wood;
            if (EqualsAny(tag, FleshTags)) return BundySawContactMaterial.Flesh;
            if (ContainsAny(tag, MetalTagWords)) return BundySawContactMaterial.Metal;
            if (ContainsAny(tag, WoodTagWords)) return BundySawContactMaterial.Wood;
            if (ContainsAny(colliderName, MetalNameWords) || ContainsAny(physicMaterialName, MetalNameWords)
                || ContainsAny(rendererMaterialName, MetalNameWords)) return BundySawContactMaterial.Metal;
            if (ContainsAny(colliderName, WoodNameWords) || ContainsAny(physicMaterialName, WoodNameWords)
                || ContainsAny(rendererMaterialName, WoodNameWords)) return BundySawContactMaterial.Wood;
            return BundySawContactMaterial.Concrete;
        }

        /// <summary>
        /// Null or empty values never match; comparison ignores case.
        /// </summary>
        static bool EqualsAny(string value, string[] candidates)
        {
            if (string.IsNullOrEmpty(value)) return false;
            for (int i = 0; i < candidates.Length; i++)
                if (string.Equals(value, candidates[i], StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        /// <summary>
        /// A case-insensitive substring search, so "SteelBeam" matches "steel".
        /// </summary>
        static bool ContainsAny(string value, string[] words)
        {
            if (string.IsNullOrEmpty(value)) return false;
            for (int i = 0; i < words.Length; i++)
                if (value.IndexOf(words[i], StringComparison.OrdinalIgnoreCase) >= 0) return true;
            return false;
        }
    }

    /// <summary>
    /// Decides when a saw contact update should go out, remembering the last sent material,
    /// position and time.
    /// </summary>
    internal struct BundySawContactSender
    {
        internal const float MinUpdateIntervalSeconds = 0.2F;
        internal const float MinMoveMetres = 0.1F;
        internal const float FleshHoldSeconds = 0.35F;
        internal const float WallHoldSecondsWithoutStall = 0.45F;
        internal const float SweepProbeIntervalSeconds = 0.1F;
        internal const float SweepReleaseSeconds = 0.25F;
        internal bool Active => _active;

        bool _active;
        BundySawContactMaterial _material;
        float _sentX, _sentY, _sentZ, _sentAt;

        /// <summary>
        /// The first call after End always sends and sets the NewContact flag. After that, a send
        /// needs at least 0.2 s since the last one. It also needs a material change or a move of at
        /// least 0.1 m. For example, the same material moved 0.08 m after 0.3 s sends nothing.
        /// </summary>
        internal bool TryUpdate(BundySawContactMaterial material, float x, float y, float z, float now,
            out BundySawContactFlags flags)
        {
            flags = BundySawContactFlags.None;
            if (_active)
            {
                if (now - _sentAt < MinUpdateIntervalSeconds) return false;
                if (material == _material
                    && DistanceSquared(_sentX, _sentY, _sentZ, x, y, z) < MinMoveMetres * MinMoveMetres)
                    return false;
            }
            else
            {
                _active = true;
                flags = BundySawContactFlags.NewContact;
            }
            _material = material;
            // The remembered state changes only when a send happens, so small moves add up until
            // they pass the threshold.
            _sentX = x; _sentY = y; _sentZ = z; _sentAt = now;
            return true;
        }

        // Returns whether a message must be released (false when there was nothing to release).
        internal bool End()
        {
            bool released = _active;
            // Resets every field, so the next TryUpdate is treated as a new contact.
            this = default;
            return released;
        }

        /// <summary>
        /// Squared distance avoids a square root; callers compare it with squared thresholds.
        /// </summary>
        internal static float DistanceSquared(float ax, float ay, float az, float bx, float by, float bz)
        {
            float dx = bx - ax, dy = by - ay, dz = bz - az;
            return (dx * dx) + (dy * dy) + (dz * dz);
        }
    }

    /// <summary>
    /// Holds two voices so one material's loop can fade out while another fades in. _active is the
    /// voice that is rising; _target is the material wanted now.
    /// </summary>
    internal struct BundySawCutLoopEnvelope
    {
        internal const float AttackSeconds = 0.05F;
        internal const float CrossfadeSeconds = 0.12F;
        internal const float ReleaseSeconds = 0.25F;
        const float MaxStepSeconds = 0.1F;
        const float GainEpsilon = 0.0001F;

        BundySawContactMaterial _material0, _material1;
        float _gain0, _gain1;
        int _active;
        BundySawContactMaterial _target;
        bool _crossfading;

        internal BundySawContactMaterial VoiceMaterial(int voice) => voice == 0 ? _material0 : _material1;
        internal float VoiceGain(int voice) => voice == 0 ? _gain0 : _gain1;

        // Returns the voice whose loop must be primed at zero gain, or -1 when no (re)start is needed.
        internal int Apply(BundySawContactMaterial material)
        {
            _target = material;
            // None only changes the target, which makes Step release every voice. Asking again for
            // the current material changes nothing.
            if (material == BundySawContactMaterial.None || VoiceMaterial(_active) == material)
                return -1;
            int incoming = 1 - _active;
            // The other voice still holds this material while it fades out, so it becomes active
            // again without restarting its loop.
            if (VoiceMaterial(incoming) == material)
            {
                _active = incoming;
                _crossfading = true;
                return -1;
            }
            // With the active voice silent, the new material starts on it with the short attack
            // and no crossfade. Otherwise it moves to the other voice and crossfades.
            if (VoiceMaterial(_active) == BundySawContactMaterial.None)
            {
                _crossfading = false;
            }
            else
            {
                _active = incoming;
                _crossfading = true;
            }
            SetVoice(_active, material, 0F);
            return _active;
        }

        internal void Step(float dt)
        {
            // Frames longer than 0.1 s are clamped, so one long frame cannot jump a gain from 0 to
            // 1 at once.
            dt = Math.Min(dt, MaxStepSeconds);
            if (dt <= 0F) return;
            // Gains are added per step. Releasing to silence takes 0.25 s, and fading out during a
            // crossfade takes 0.12 s. At dt = 0.016, a fresh attack adds 0.32 per step and hits 1
            // on the fourth step.
            float release = dt / (_target == BundySawContactMaterial.None ? ReleaseSeconds : CrossfadeSeconds);
            float attack = dt / (_crossfading ? CrossfadeSeconds : AttackSeconds);
            for (int voice = 0; voice < 2; voice++)
            {
                bool target = voice == _active && _target != BundySawContactMaterial.None;
                float gain = target ? VoiceGain(voice) + attack : VoiceGain(voice) - release;
                // Values within 1e-4 of full gain snap to 1.
                if (gain >= 1F - 1.0e-4F) gain = 1F;
                BundySawContactMaterial material = VoiceMaterial(voice);
                // A voice that has gone silent and is not the target also loses its material, so
                // Apply treats it as free.
                if (gain <= GainEpsilon)
                {
                    gain = 0F;
                    if (!target) material = BundySawContactMaterial.None;
                }
                SetVoice(voice, material, gain);
            }
        }

        void SetVoice(int voice, BundySawContactMaterial material, float gain)
        {
            if (voice == 0) { _material0 = material; _gain0 = gain; }
            else { _material1 = material; _gain1 = gain; }
        }
    }
}
