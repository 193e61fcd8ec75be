/*
 * Runs the visual effects of one saw prop: a pooled contact emitter for each of three materials,
 * plus exhaust and engine glow placed on anchors under the prop. OnContact picks the emitter for
 * the contact material, places chop marks, and starts the emitter, snaps it to the point, or
 * schedules a short glide. Tick applies visibility, switches the exhaust and glow, advances the
 * rate ramp and the glide, and retires stopped emitters once their particles have died. Only one
 * contact emitter is live at a time; switching material stops the old one, which fades out at
 * raised simulation speed. TearDown destroys the contact emitters.
 */
using System.Collections.Generic;
using UnityEngine;

namespace TelviVia.Escalations.Bundy.AI
{
    // Drives the saw's contact sparks, exhaust and engine glow; the effects are
    // hidden while the body carrying the saw is hidden.
    internal sealed class BundySawFxPresenter
    {
        /// <summary>
        /// After Start, emission rates ramp from zero to their base values over RampSeconds, and
        /// each non-new contact glides the emitter to its new pose over MoveSeconds.
        /// </summary>
        private const float RampSeconds = 0.1f;
        private const float MoveSeconds = 0.1f;
        private const float NormalOffsetMetres = 0.01f;
        /// <summary>
        /// A stopped emitter runs at its longest start lifetime divided by RushSeconds, clamped to
        /// 1..MaxRushSpeed. A 1.2 s lifetime runs at 4x, so its particles finish in about 0.3 s; a
        /// 0.1 s lifetime stays at 1x.
        /// </summary>
        private const float RushSeconds = 0.3f;
        private const float MaxRushSpeed = 8f;
        private const float RetireIntervalSeconds = 0.25f;
        private const int ExhaustPuffCount = 12;
        /// <summary>
        /// Tick hides every effect renderer while the body renderer is disabled or sits on this
        /// layer.
        /// </summary>
        private const int HiddenEnemyLayer = 23;

        /// <summary>
        /// These values are in the prop's local space: they are turned into world directions with
        /// TransformDirection or used to place the anchors.
        /// </summary>
        private static readonly Vector3 BarLocalDirection = new Vector3(-0.6995f, -0.0224f, 0.7142f);
        private static readonly Vector3 ExhaustLocalPosition = new Vector3(-0.2249f, 0.1403f, 0.0781f);
        private static readonly Vector3 ExhaustLocalDirection = new Vector3(-0.9413f, -0.1429f, -0.3058f);
        private static readonly Vector3 GlowLocalPosition = new Vector3(-0.2043f, 0.1745f, 0.1442f);

        private readonly Transform _prop;
        private readonly SkinnedMeshRenderer _body;
        private readonly ParticleSystemRenderer[] _effectRenderers;
        /// <summary>
        /// Slot i belongs to the material whose byte value is i + 1. _live is the index of the
        /// emitting slot, or -1 when none is emitting.
        /// </summary>
        private readonly Emitter[] _emitters = new Emitter[3];
        private int _live = -1;
        private bool _ramping;
        private bool _moving;
        private float _startedAt;
        private float _movedAt;
        private Vector3 _fromPosition;
        private Vector3 _toPosition;
        private Quaternion _fromRotation;
        private Quaternion _toRotation;
        /// <summary>
        /// Each bit marks a slot that has stopped emitting but whose root is still active, waiting
        /// for RetireDead.
        /// </summary>
        private int _stoppedMask;
        private float _nextRetireAt;
        private BundySawChopMarkSpacing _markSpacing;
        private ParticleSystem _exhaust;
        private ParticleSystem[] _exhaustSystems;
        /// <summary>
        /// Base rates are read once so that SetRates can scale every system by a weight; a weight
        /// of 0 silences a system without stopping it.
        /// </summary>
        private float[] _exhaustBaseRates;
        private bool _exhaustOn;
        private ParticleSystem _glow;
        private bool _glowOn;
        /// <summary>
        /// Starts as true, so Tick touches the renderers only when the first visibility check finds
        /// the body hidden.
        /// </summary>
        private bool _effectsVisible = true;

        /// <summary>
        /// Contact emitters are created for material values 1 to 3 and stay unparented. The exhaust
        /// and glow are instantiated under anchors that are children of the prop.
        /// </summary>
        private BundySawFxPresenter(Transform prop, ulong id)
        {
            _prop = prop;
            _body = prop.GetComponentInChildren<SkinnedMeshRenderer>(true);
            for (int i = 0; i < _emitters.Length; i++)
            {
                _emitters[i] = CreateEmitter((BundySawContactMaterial)(byte)(i + 1), id);
            }

            // The anchors get the inverse of the prop's x scale so that the effects keep their
            // prefab size. For example, a prop scale of 2 gives an anchor scale of 0.5. A
            // near-zero scale falls back to 1 to avoid dividing by it.
            float scale = prop.lossyScale.x;
            Vector3 antiScale = Vector3.one * (scale > 0.0001f ? 1f / scale : 1f);
            Transform exhaustAnchor = CreateAnchor("StrangerSaw_ExhaustAnchor", ExhaustLocalPosition, ExhaustLocalDirection, antiScale);
            Transform glowAnchor = CreateAnchor("StrangerSaw_GlowAnchor", GlowLocalPosition, BarLocalDirection, antiScale);
            GameObject exhaust = InstantiateAtAnchor(BundySawFxAssets.Exhaust, exhaustAnchor);
            _exhaust = exhaust.GetComponent<ParticleSystem>();
            if (_exhaust != null)
            {
                _exhaustSystems = exhaust.GetComponentsInChildren<ParticleSystem>(true);
                _exhaustBaseRates = ReadBaseRates(_exhaustSystems);
                // The exhaust plays from the start with zero rates, so SetExhaust only scales its
                // rates and pullStart puffs can be emitted at any time.
                SetRates(_exhaustSystems, _exhaustBaseRates, 0f);
                _exhaust.Play(true);
            }
            _glow = InstantiateAtAnchor(BundySawFxAssets.EngineGlow, glowAnchor).GetComponent<ParticleSystem>();
            // Renderers are gathered from the prop, which includes the exhaust and glow, and from
            // each emitter root, because those roots are not children of the prop.
            List<ParticleSystemRenderer> renderers = new List<ParticleSystemRenderer>(prop.GetComponentsInChildren<ParticleSystemRenderer>(true));
            for (int i = 0; i < _emitters.Length; i++)
            {
                if (_emitters[i] != null && _emitters[i].Root != null)
                {
                    renderers.AddRange(_emitters[i].Root.GetComponentsInChildren<ParticleSystemRenderer>(true));
                }
            }
            _effectRenderers = renderers.ToArray();
        }

        /// <summary>
        /// Returns null when there is no prop or the assets are not ready, so callers must be ready
        /// for no presenter.
        /// </summary>
        internal static BundySawFxPresenter Create(Transform prop, ulong id)
        {
            if (prop == null || !BundySawFxAssets.Ready)
            {
                return null;
            }
            return new BundySawFxPresenter(prop, id);
        }

        /// <summary>
        /// A new contact, or material None, resets the mark spacing so that the next mark is not
        /// spaced from an earlier stroke. A material whose value falls outside 1..3 gives a slot
        /// outside the array and only stops the live emitter.
        /// </summary>
        internal void OnContact(BundySawContactMaterial material, Vector3 point, Vector3 normal, BundySawContactFlags flags, float now)
        {
            if ((flags & BundySawContactFlags.NewContact) != 0 || material == BundySawContactMaterial.None)
            {
                _markSpacing.Reset();
            }
            int slot = (byte)material - 1;
            if (slot < 0 || slot >= _emitters.Length || _prop == null)
            {
                StopLive(now);
                return;
            }
            // A material change stops the old emitter first, which lets it fade while the new one
            // starts.
            if (_live != slot)
            {
                StopLive(now);
            }
            Vector3 bar = _prop.TransformDirection(BarLocalDirection).normalized;
            ChopMarkPlacer placer = new ChopMarkPlacer(material, normal, bar);
            // Chop marks are placed even when the emitter for this material could not be created.
            _markSpacing.Place(material, flags, point.x, point.y, point.z, ref placer);
            Emitter emitter = _emitters[slot];
            if (emitter == null || emitter.Root == null)
            {
                return;
            }
            // The emitter is lifted 1 cm along the surface normal; a zero normal leaves the point
            // unchanged.
            Vector3 worldPoint = normal.sqrMagnitude > 1e-8f
                ? point + normal.normalized * NormalOffsetMetres
                : point;
            Quaternion rotation = Quaternion.LookRotation(EmitDirection(bar, normal), Vector3.up);
            // There are three cases: a newly live emitter is started at the point, a new contact
            // on the live emitter snaps it there, and a continuing contact glides toward the
            // point.
            if (_live != slot)
            {
                Start(slot, emitter, worldPoint, rotation, now);
            }
            else if ((flags & BundySawContactFlags.NewContact) != 0)
            {
                emitter.Transform.SetPositionAndRotation(worldPoint, rotation);
                _moving = false;
            }
            else
            {
                // The glide starts from the current pose, so a new target that arrives mid-glide
                // continues from the in-between position.
                _fromPosition = emitter.Transform.position;
                _fromRotation = emitter.Transform.rotation;
                _toPosition = worldPoint;
                _toRotation = rotation;
                _movedAt = now;
                _moving = true;
            }
        }

        /// <summary>
        /// Visibility is applied only when it changes. pullStart emits a fixed burst of exhaust
        /// puffs whether or not the saw is running.
        /// </summary>
        internal void Tick(float now, bool running, bool pullStart)
        {
            bool visible = _body == null
                || (_body.enabled && _body.gameObject.layer != HiddenEnemyLayer);
            if (visible != _effectsVisible)
            {
                _effectsVisible = visible;
                for (int i = 0; i < _effectRenderers.Length; i++)
                {
                    if (_effectRenderers[i] != null)
                    {
                        _effectRenderers[i].enabled = visible;
                    }
                }
            }
            if (pullStart && _exhaust != null)
            {
                _exhaust.Emit(ExhaustPuffCount);
            }
            SetExhaust(running);
            SetGlow(running);
            if (_live >= 0)
            {
                Emitter emitter = _emitters[_live];
                if (emitter == null || emitter.Root == null)
                {
                    _live = -1;
                }
                else
                {
                    if (_ramping)
                    {
                        // For example, 0.05 s after Start the weight is 0.5, so every system emits
                        // at half its base rate. At 0.1 s or later the ramp ends.
                        float weight = Mathf.Clamp01((now - _startedAt) / RampSeconds);
                        SetRates(emitter.Systems, emitter.BaseRates, weight);
                        _ramping = weight < 1f;
                    }
                    if (_moving)
                    {
                        float weight = Mathf.Clamp01((now - _movedAt) / MoveSeconds);
                        emitter.Transform.SetPositionAndRotation(
                            Vector3.Lerp(_fromPosition, _toPosition, weight),
                            Quaternion.Slerp(_fromRotation, _toRotation, weight));
                        _moving = weight < 1f;
                    }
                }
            }
            // Retiring is checked only while some slot is stopped, and no more often than
            // RetireIntervalSeconds.
            if (_stoppedMask != 0 && now >= _nextRetireAt)
            {
                RetireDead(now);
            }
        }

        /// <summary>
        /// The exhaust and glow objects stay under the prop and are only switched off. Later
        /// OnContact calls find null emitters and place chop marks only.
        /// </summary>
        internal void TearDown()
        {
            for (int i = 0; i < _emitters.Length; i++)
            {
                Emitter emitter = _emitters[i];
                _emitters[i] = null;
                if (emitter != null && emitter.Root != null)
                {
                    Object.Destroy(emitter.Root);
                }
            }
            _live = -1;
            _ramping = false;
            _moving = false;
            _stoppedMask = 0;
            SetExhaust(false);
            SetGlow(false);
        }

        /// <summary>
        /// The copy is inactive and named after its material and the id. If the prefab root has no
        /// ParticleSystem, the copy is destroyed and the slot stays null. The rush speed is derived
        /// from the longest start lifetime among all child systems.
        /// </summary>
        private static Emitter CreateEmitter(BundySawContactMaterial material, ulong id)
        {
            GameObject root = Object.Instantiate(BundySawFxAssets.Contact(material));
            root.name = string.Format("StrangerSaw_Contact_{0}_{1}", material, id);
            root.SetActive(false);
            ParticleSystem system = root.GetComponent<ParticleSystem>();
            if (system == null)
            {
                Object.Destroy(root);
                return null;
            }
            ParticleSystem[] systems = root.GetComponentsInChildren<ParticleSystem>(true);
            float maxLifetime = 0f;
            for (int i = 0; i < systems.Length; i++)
            {
                maxLifetime = Mathf.Max(maxLifetime, MaxStartLifetime(systems[i]));
            }
            return new Emitter
            {
                Root = root,
                Transform = root.transform,
                System = system,
                Systems = systems,
                BaseRates = ReadBaseRates(systems),
                RushSpeed = Mathf.Clamp(maxLifetime / RushSeconds, 1f, MaxRushSpeed),
            };
        }

        /// <summary>
        /// SetParent with false keeps the given local values relative to the prop rather than to
        /// the world.
        /// </summary>
        private Transform CreateAnchor(string name, Vector3 localPosition, Vector3 localDirection, Vector3 localScale)
        {
            Transform anchor = new GameObject(name).transform;
            anchor.SetParent(_prop, false);
            anchor.localPosition = localPosition;
            anchor.localRotation = Quaternion.LookRotation(localDirection);
            anchor.localScale = localScale;
            return anchor;
        }

        /// <summary>
        /// The local transform is reset so that the prefab sits exactly on the anchor, whatever
        /// transform the prefab asset carries.
        /// </summary>
        private static GameObject InstantiateAtAnchor(GameObject prefab, Transform anchor)
        {
            GameObject obj = Object.Instantiate(prefab, anchor, false);
            Transform transform = obj.transform;
            transform.localPosition = Vector3.zero;
            transform.localRotation = Quaternion.identity;
            transform.localScale = Vector3.one;
            return obj;
        }

        /// <summary>
        /// Rates are zeroed before Play so that the ramp starts from nothing. The speed is reset to
        /// 1 because StopLive may have left the rush speed in place. Clearing the stopped bit keeps
        /// RetireDead from deactivating an emitter that is live again.
        /// </summary>
        private void Start(int slot, Emitter emitter, Vector3 position, Quaternion rotation, float now)
        {
            emitter.Transform.SetPositionAndRotation(position, rotation);
            SetRates(emitter.Systems, emitter.BaseRates, 0f);
            SetSimulationSpeed(emitter, 1f);
            emitter.Root.SetActive(true);
            emitter.System.Play(true);
            _stoppedMask &= ~(1 << slot);
            _live = slot;
            _ramping = true;
            _startedAt = now;
            _moving = false;
        }

        /// <summary>
        /// StopEmitting lets existing particles live on, and the rush speed makes them finish
        /// quickly. The root stays active until RetireDead sees that nothing is left.
        /// </summary>
        private void StopLive(float now)
        {
            if (_live < 0)
            {
                return;
            }
            int slot = _live;
            _live = -1;
            _ramping = false;
            _moving = false;
            Emitter emitter = _emitters[slot];
            if (emitter == null || emitter.Root == null)
            {
                return;
            }
            emitter.System.Stop(true, ParticleSystemStopBehavior.StopEmitting);
            SetSimulationSpeed(emitter, emitter.RushSpeed);
            _stoppedMask |= 1 << slot;
            _nextRetireAt = now + RetireIntervalSeconds;
        }

        /// <summary>
        /// Slots whose root was destroyed are simply dropped from the mask. Slots with no living
        /// particles are deactivated so that Start can reuse them.
        /// </summary>
        private void RetireDead(float now)
        {
            _nextRetireAt = now + RetireIntervalSeconds;
            for (int i = 0; i < _emitters.Length; i++)
            {
                int bit = 1 << i;
                if ((_stoppedMask & bit) == 0)
                {
                    continue;
                }
                Emitter emitter = _emitters[i];
                if (emitter == null || emitter.Root == null)
                {
                    _stoppedMask &= ~bit;
                }
                else if (!emitter.System.IsAlive(true))
                {
                    emitter.Root.SetActive(false);
                    _stoppedMask &= ~bit;
                }
            }
        }

        /// <summary>
        /// Acts only on a change. The exhaust stays playing, and only its rates move between zero
        /// and full.
        /// </summary>
        private void SetExhaust(bool on)
        {
            if (on == _exhaustOn || _exhaust == null)
            {
                return;
            }
            _exhaustOn = on;
            SetRates(_exhaustSystems, _exhaustBaseRates, on ? 1f : 0f);
        }

        /// <summary>
        /// While the glow stays on, a single particle is re-emitted whenever the count reaches
        /// zero, which keeps the glow showing. Turning it on plays and emits at once; turning it
        /// off clears and stops it.
        /// </summary>
        private void SetGlow(bool on)
        {
            if (on && _glowOn && _glow != null && _glow.particleCount == 0)
            {
                _glow.Emit(1);
            }
            if (on == _glowOn || _glow == null)
            {
                return;
            }
            _glowOn = on;
            if (on)
            {
                _glow.Play();
                _glow.Emit(1);
            }
            else
            {
                _glow.Clear();
                _glow.Stop();
            }
        }

        private static float[] ReadBaseRates(ParticleSystem[] systems)
        {
            float[] rates = new float[systems.Length];
            for (int i = 0; i < systems.Length; i++)
            {
                rates[i] = systems[i].emission.rateOverTimeMultiplier;
            }
            return rates;
        }

        private static void SetRates(ParticleSystem[] systems, float[] baseRates, float weight)
        {
            for (int i = 0; i < systems.Length; i++)
            {
                ParticleSystem.EmissionModule emission = systems[i].emission;
                emission.rateOverTimeMultiplier = baseRates[i] * weight;
            }
        }

        private static void SetSimulationSpeed(Emitter emitter, float speed)
        {
            for (int i = 0; i < emitter.Systems.Length; i++)
            {
                ParticleSystem.MainModule main = emitter.Systems[i].main;
                main.simulationSpeed = speed;
            }
        }

        /// <summary>
        /// For curve modes the curve multiplier is used as the estimate of the longest lifetime.
        /// </summary>
        private static float MaxStartLifetime(ParticleSystem system)
        {
            ParticleSystem.MinMaxCurve curve = system.main.startLifetime;
            switch (curve.mode)
            {
                case ParticleSystemCurveMode.Constant:
                    return curve.constant;
                case ParticleSystemCurveMode.TwoConstants:
                    return curve.constantMax;
                default:
                    return curve.curveMultiplier;
            }
        }

        // The spray follows the bar's reflection off the surface; when that reflection
        // would point into the surface, it follows the surface normal instead.
        private static Vector3 EmitDirection(Vector3 bar, Vector3 normal)
        {
            // For example, with the bar pointing along the normal, the reflection points into the
            // surface (dot product -1), so the normal is returned. A bar driven straight into the
            // surface reflects back out and is used as it is.
            float normalMagnitude = normal.magnitude;
            if (normalMagnitude < 1e-6f)
            {
                return Vector3.up;
            }
            Vector3 surfaceNormal = normal / normalMagnitude;
            float barMagnitude = bar.magnitude;
            if (barMagnitude < 1e-6f)
            {
                return surfaceNormal;
            }
            Vector3 reflected = Vector3.Reflect(bar / barMagnitude, surfaceNormal);
            return Vector3.Dot(reflected, surfaceNormal) < 0f ? surfaceNormal : reflected.normalized;
        }

        /// <summary>
        /// Systems and BaseRates are index-aligned, and System is the root's own particle system,
        /// which is used for Play, Stop and IsAlive.
        /// </summary>
        private sealed class Emitter
        {
            public GameObject Root;
            public Transform Transform;
            public ParticleSystem System;
            public ParticleSystem[] Systems;
            public float[] BaseRates;
            public float RushSpeed;
        }

        /// <summary>
        /// Passes the positions chosen by the mark spacing to BundySawChopMarks, together with the
        /// material, the surface normal and the bar direction as the strike.
        /// </summary>
        private readonly struct ChopMarkPlacer : IBundySawChopMarkPlacer
        {
            private readonly BundySawContactMaterial _material;
            private readonly Vector3 _normal;
            private readonly Vector3 _strike;

            internal ChopMarkPlacer(BundySawContactMaterial material, Vector3 normal, Vector3 strike)
            {
                _material = material;
                _normal = normal;
                _strike = strike;
            }

            public bool TryPlace(float x, float y, float z)
            {
                return BundySawChopMarks.TryPlace(_material, new Vector3(x, y, z), _normal, _strike);
            }
        }
    }
}
