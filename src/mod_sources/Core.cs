/*
 * Lets the player toggle a charged state with a controller button and then parry enemies by
 * punching them, as a MelonLoader mod built on HurricaneVR types. Each frame, OnUpdate rebinds any
 * missing rig objects, samples hand speeds and edge-detects the button. While charged, it checks
 * fast hands for a nearby enemy that has a StickHealth. A hit starts a coroutine that plays sound
 * and haptics, damages and shoves the enemy, freezes time and fades a white flash over the camera.
 * The freeze is held by pinning Time.timeScale from Update, LateUpdate and OnGUI until an unscaled
 * deadline passes, and a scene load clears the cached scene objects and per-scene state.
 */
using Il2Cpp;
using Il2CppActiveRagdoll;
using Il2CppHurricaneVR.Framework.Core.Utils;
using Il2CppHurricaneVR.Framework.Shared;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using MelonLoader;
using System;
using System.Collections;
using System.IO;
using System.Reflection;
using UnityEngine;
using UnityEngine.Rendering;

[assembly: MelonInfo(typeof(ParryMod.Core), "Parry", "1.0.0", "SyreMex")]
[assembly: MelonGame(null, null)]

namespace ParryMod
{
    /// <summary>
    /// Two flags drive the behaviour. _armed flips on each button press and stays on across
    /// parries. _busy is true from the moment a parry fires until its coroutine finishes, and
    /// blocks both button reading and punch detection meanwhile.
    /// </summary>
    public class Core : MelonMod
    {
        /// <summary>
        /// Exact rig object name tried first; FindRigByPrefix is the fallback when no object has
        /// this name.
        /// </summary>
        private const string RigName          = "Hexa4Rig26.10.23";
        private const string SoundFolder      = "ParrySounds";
        private const string ParryFile        = "Parry.wav";
        private const string ArmFile          = "Arm.wav";
        /// <summary>
        /// Aliases under which LoadSounds opens the two files with Mci, and under which they are
        /// later played and closed.
        /// </summary>
        private const string ParryAlias       = "parry_snd";
        private const string ArmAlias         = "parry_arm_snd";

        /// <summary>
        /// Volumes passed to Mci.Open with each sound; the parry sound gets the larger value.
        /// </summary>
        private const int    ParryVolume      = 1000;
        private const int    ArmVolume        = 450;

        // Freeze cortísimo: el enemigo se congela ~300 ms reales y el jugador apenas
        // nota pausa en su propio cuerpo. timeScale muy bajo (casi parado pero no 0,
        // así Update sigue vivo) + pausar HVRTimeManager y SlowmoManager para que el
        // motor del juego no pelee contra el timeScale.
        private const float  FREEZE_TIME      = 0.32f;
        /// <summary>
        /// With FREEZE_TIME at 0.32 s of real time and this scale, game time advances only about
        /// 0.0032 s during the freeze.
        /// </summary>
        private const float  FREEZE_SCALE     = 0.01f;

        /// <summary>
        /// The flash outlasts the freeze (0.42 s against 0.32 s), so the world usually resumes
        /// while the flash is still fading.
        /// </summary>
        private const float  FLASH_TIME       = 0.42f;
        private const float  FLASH_ALPHA      = 0.50f;

        /// <summary>
        /// PUNCH_SPEED is the threshold on Hand.Speed, in world units per unscaled second, above
        /// which a hand counts as punching. HIT_RADIUS is the OverlapSphere radius around the hand.
        /// </summary>
        private const float  PUNCH_SPEED      = 1.40f;
        private const float  HIT_RADIUS       = 0.42f;

        /// <summary>
        /// PARRY_DAMAGE goes to HitByBullet. Force and lift build the per-rigidbody impulse, and
        /// torque scales a random spin impulse.
        /// </summary>
        private const float  PARRY_DAMAGE     = 1000f;
        private const float  PARRY_FORCE      = 210f;
        private const float  PARRY_LIFT       = 80f;
        private const float  PARRY_TORQUE     = 45f;

        /// <summary>
        /// Found by Bind and cleared on each scene load; OnUpdate retries Bind while the rig,
        /// inputs, fist manager or either hand root is missing.
        /// </summary>
        private HVRHexaBodyInputs _inputs;
        private FistPunchManager _fist;
        private Transform _rig;
        private HVRTimeManager _timeManager;
        private SlowmoManager _slowmo;
        /// <summary>
        /// Quad and renderer of the camera flash, created lazily by EnsureFlash and destroyed on
        /// scene load.
        /// </summary>
        private GameObject _flash;
        private MeshRenderer _flashMr;

        /// <summary>
        /// Set by LoadSounds only when the matching file opened; playback is skipped otherwise.
        /// </summary>
        private bool _parrySound, _armSound;
        /// <summary>
        /// _wasB holds the button state from the previous processed frame, for edge detection.
        /// </summary>
        private bool _armed, _busy, _wasB;
        /// <summary>
        /// One-shot log guards. _errLogged is not reset on scene load, so only the first loop error
        /// of the session is logged.
        /// </summary>
        private bool _sceneReady, _boundLogged, _bindWarned, _errLogged, _flashWarned;
        private bool _freezeActive;
        /// <summary>
        /// _freezeEnd is a deadline in unscaled time; _savedTimeScale is the scale restored when
        /// the freeze ends.
        /// </summary>
        private float _freezeEnd, _savedTimeScale = 1f;
        /// <summary>
        /// Enabled states of the two time managers from before BeginFreeze disabled them; EndFreeze
        /// restores them.
        /// </summary>
        private bool _timeManagerWasEnabled, _slowmoWasEnabled;
        /// <summary>
        /// Unscaled time before which Bind is not retried. It is 0 after a scene load, so the first
        /// update with a missing object retries at once.
        /// </summary>
        private float _nextBind;
        private readonly Hand _left  = new Hand();
        private readonly Hand _right = new Hand();

        /// <summary>
        /// Per-hand tracking state, sampled once per OnUpdate in unscaled time.
        /// </summary>
        private sealed class Hand
        {
            public Transform Root;
            public HVRController Controller;
            /// <summary>
            /// LastPos is the latest sample and PrevPos the one before it; PrevPos feeds the sweep
            /// cast and the swing direction of a parry.
            /// </summary>
            public Vector3 LastPos, PrevPos;
            /// <summary>
            /// Speed is an exponentially smoothed speed; LastTime is the unscaled time of LastPos.
            /// </summary>
            public float LastTime, Speed;
            /// <summary>
            /// When HasLast is false, the next sample only seeds the position. NeedsReset is set
            /// for both hands by a parry and blocks further parries until that hand's speed falls
            /// below PUNCH_SPEED.
            /// </summary>
            public bool HasLast, NeedsReset;
            /// <summary>
            /// Child point light whose intensity shows the charged state.
            /// </summary>
            public Light Aura;
        }

        public override void OnInitializeMelon()
        {
            LoggerInstance.Msg("========================================");
            LoggerInstance.Msg("PARRY v0.3.0");
            LoggerInstance.Msg("B: charge the fists. Every punch parries while charged.");
            LoggerInstance.Msg("Press B again to cancel. Vive: trackpad or menu.");
            LoggerInstance.Msg("========================================");
            // Sounds are opened once at startup and stay open until the application quits.
            LoadSounds();
        }

        public override void OnApplicationQuit()
        {
            Mci.Close(ParryAlias);
            Mci.Close(ArmAlias);
        }

        public override void OnSceneWasLoaded(int buildIndex, string sceneName)
        {
            // EndFreeze must run before the time manager references are dropped, because it needs
            // them to re-enable the managers and it restores the time scale.
            EndFreeze();
            _inputs = null; _fist = null; _rig = null; _timeManager = null; _slowmo = null;
            _left.Root = null; _right.Root = null;
            _left.Controller = null; _right.Controller = null;
            _left.HasLast = false; _right.HasLast = false;
            _left.Speed = 0f; _right.Speed = 0f;
            _left.NeedsReset = false; _right.NeedsReset = false;
            _left.Aura = null; _right.Aura = null;
            _armed = false; _busy = false; _wasB = false;
            _boundLogged = false; _bindWarned = false; _flashWarned = false;
            _nextBind = 0f;
            // The flash quad hangs under the previous scene's camera, so its reference is dropped
            // and a new quad is built on first use.
            DestroyFlash();
            // The mod stays idle in the main menu and intro scenes; any other scene starts binding
            // immediately.
            _sceneReady = sceneName != "MainMenuScene" && sceneName != "IntroScene";
            if (!_sceneReady) return;
            Bind();
        }

        public override void OnUpdate()
        {
            if (!_sceneReady) return;
            try
            {
                // Freeze expiry is checked first, so the time scale is restored even if later
                // steps in the loop throw.
                UpdateFreeze();
                if (_rig == null || _inputs == null || _fist == null ||
                    _left.Root == null || _right.Root == null)
                {
                    // Retries at most every 0.5 s of unscaled time, so a rig that spawns late is
                    // picked up without searching the scene every frame.
                    if (Time.unscaledTime >= _nextBind) { _nextBind = Time.unscaledTime + 0.5f; Bind(); }
                }
                // Warns once per scene if binding is still incomplete and unscaled time since
                // startup exceeds 5 s.
                if (!_boundLogged && !_bindWarned && Time.unscaledTime > 5f)
                {
                    _bindWarned = true;
                    LoggerInstance.Warning("Parry bind incomplete: rig=" + (_rig != null) +
                        " inputs=" + (_inputs != null) + " fist=" + (_fist != null) +
                        " L=" + (_left.Root != null) + " R=" + (_right.Root != null));
                }
                // Hands are sampled even while disarmed or busy, so their speed is current when
                // the player arms.
                UpdateHands();
                if (_busy) return;
                bool now = ReadParryButton();
                // Toggles only on the press edge, so holding the button across several frames
                // flips the state once.
                if (now && !_wasB)
                {
                    if (_armed) Disarm();
                    else Arm();
                }
                _wasB = now;
                if (!_armed) return;
                // The aura pulses between 0.85 and 1.55, with a period of about 0.9 s (2π/7) of
                // real time.
                float pulse = 1.20f + 0.35f * Mathf.Sin(Time.unscaledTime * 7f);
                SetAura(_left, pulse);
                SetAura(_right, pulse);
                // A parry does not clear the charged state, so every punch that meets the rules
                // parries until the button is pressed again.
                DetectPunch();
            }
            catch (Exception ex)
            {
                if (_errLogged) return;
                _errLogged = true;
                LoggerInstance.Warning("Parry loop error: " + ex.Message);
            }
        }

        // LateUpdate corre después que HVRTimeManager, SlowmoManager y el update
        // del juego han tocado Time.timeScale. Así garantizamos que el freeze gane
        // en el mismo frame.
        public override void OnLateUpdate()
        {
            if (!_freezeActive) return;
            if (Time.unscaledTime >= _freezeEnd) { EndFreeze(); return; }
            Time.timeScale = FREEZE_SCALE;
        }

        // OnGUI también se ejecuta después de Update; lo usamos como tercer
        // clavador del timeScale, por si algún sistema locomotor o cinemática
        // arrastra la escala entre Update y rendering.
        public override void OnGUI()
        {
            if (_freezeActive) Time.timeScale = FREEZE_SCALE;
        }

        /// <summary>
        /// Runs the same check as OnLateUpdate at the start of OnUpdate; once EndFreeze has run,
        /// the later hooks return at their first check.
        /// </summary>
        private void UpdateFreeze()
        {
            if (!_freezeActive) return;
            if (Time.unscaledTime >= _freezeEnd) { EndFreeze(); return; }
            Time.timeScale = FREEZE_SCALE;
        }

        private void BeginFreeze()
        {
            float now = Time.unscaledTime;
            // A call during an active freeze only pushes the deadline later, never earlier, and
            // keeps the scale saved at the start. For example, at time 10.0 with an end of 10.1,
            // the end becomes 10.32.
            if (_freezeActive)
            {
                if (now + FREEZE_TIME > _freezeEnd) _freezeEnd = now + FREEZE_TIME;
                Time.timeScale = FREEZE_SCALE;
                return;
            }

            // A near-zero current scale, such as during a pause, is saved as 1, so ending the
            // freeze cannot leave the game stopped.
            _savedTimeScale = Time.timeScale > 0.001f ? Time.timeScale : 1f;
            _freezeActive = true;
            _freezeEnd    = now + FREEZE_TIME;

            if (_timeManager == null) _timeManager = FindTimeManager();
            if (_slowmo == null)      _slowmo      = UnityEngine.Object.FindObjectOfType<SlowmoManager>();

            // If touching a manager throws, its reference is dropped, so EndFreeze leaves that
            // manager alone.
            try
            {
                if (_timeManager != null)
                {
                    _timeManagerWasEnabled = _timeManager.enabled;
                    _timeManager.enabled   = false;
                }
            }
            catch (Exception) { _timeManager = null; }

            try
            {
                if (_slowmo != null)
                {
                    _slowmoWasEnabled = _slowmo.enabled;
                    _slowmo.enabled   = false;
                }
            }
            catch (Exception) { _slowmo = null; }

            Time.timeScale = FREEZE_SCALE;
            LoggerInstance.Msg("Parry freeze: saved=" + _savedTimeScale.ToString("F2") +
                " timeMgr=" + (_timeManager != null) + " slowmo=" + (_slowmo != null));
        }

        private void EndFreeze()
        {
            if (!_freezeActive) return;
            _freezeActive = false;

            // Uses the same guard as on save, so a near-zero scale is never restored.
            Time.timeScale = _savedTimeScale > 0.001f ? _savedTimeScale : 1f;
            LoggerInstance.Msg("Parry freeze end: scale=" + Time.timeScale.ToString("F2"));

            // Each manager returns to its own prior enabled state, and failures are ignored so one
            // cannot stop the other.
            try
            {
                if (_timeManager != null) _timeManager.enabled = _timeManagerWasEnabled;
            }
            catch (Exception) { }

            try
            {
                if (_slowmo != null) _slowmo.enabled = _slowmoWasEnabled;
            }
            catch (Exception) { }
        }

        private void Bind()
        {
            // Fills in only what is still missing and can be called repeatedly; nothing already
            // found is searched for again.
            if (_rig == null)
            {
                GameObject rigGo = GameObject.Find(RigName);
                if (rigGo == null) rigGo = FindRigByPrefix();
                if (rigGo != null) _rig = rigGo.transform;
            }
            if (_rig == null) return;
            // Components under the rig are preferred, and a scene-wide search is the fallback.
            if (_inputs == null) _inputs = _rig.GetComponentInChildren<HVRHexaBodyInputs>();
            if (_inputs == null) _inputs = UnityEngine.Object.FindObjectOfType<HVRHexaBodyInputs>();
            if (_fist == null) _fist = _rig.GetComponentInChildren<FistPunchManager>();
            if (_fist == null) _fist = UnityEngine.Object.FindObjectOfType<FistPunchManager>();

            // Controllers are reassigned on every call while the inputs exist.
            if (_inputs != null)
            {
                _left.Controller  = _inputs.LeftController;
                _right.Controller = _inputs.RightController;
            }

            // Each hand root comes from the first non-null of force manager, grabber and hand, in
            // that order.
            if (_fist != null)
            {
                if (_left.Root == null && _fist.lHandForceManager != null)
                    _left.Root = _fist.lHandForceManager.transform;
                if (_left.Root == null && _fist.leftHandGrabber != null)
                    _left.Root = _fist.leftHandGrabber.transform;
                if (_left.Root == null && _fist.leftHand != null)
                    _left.Root = _fist.leftHand.transform;
                if (_right.Root == null && _fist.rHandForceManager != null)
                    _right.Root = _fist.rHandForceManager.transform;
                if (_right.Root == null && _fist.rightHandGrabber != null)
                    _right.Root = _fist.rightHandGrabber.transform;
                if (_right.Root == null && _fist.rightHand != null)
                    _right.Root = _fist.rightHand.transform;
            }
            // Last fallback: a rig child with this exact name, then any scene object with that
            // name.
            if (_left.Root == null)
            {
                Transform t = _rig.Find("Physics LeftHand");
                if (t == null) t = GameObject.Find("Physics LeftHand")?.transform;
                if (t != null) _left.Root = t;
            }
            if (_right.Root == null)
            {
                Transform t = _rig.Find("Physics RightHand");
                if (t == null) t = GameObject.Find("Physics RightHand")?.transform;
                if (t != null) _right.Root = t;
            }

            // Each aura is created once per hand root and parented to it, so it is destroyed along
            // with the root.
            if (_left.Root != null && _left.Aura == null) _left.Aura = CreateAura(_left.Root);
            if (_right.Root != null && _right.Aura == null) _right.Aura = CreateAura(_right.Root);
            if (_timeManager == null) _timeManager = FindTimeManager();
            if (_slowmo == null) _slowmo = UnityEngine.Object.FindObjectOfType<SlowmoManager>();

            // The ready message is logged once per scene, and only when the inputs, the fist
            // manager and both hands are all bound.
            if (_boundLogged) return;
            if (_inputs != null && _fist != null && _left.Root != null && _right.Root != null)
            {
                _boundLogged = true;
                LoggerInstance.Msg("Parry ready: L='" + _left.Root.name + "' R='" +
                    _right.Root.name + "' sound=" + _parrySound);
            }
        }

        private void UpdateHands()
        {
            UpdateHand(_left);
            UpdateHand(_right);
        }

        private void UpdateHand(Hand hand)
        {
            if (hand.Root == null) return;
            // Speed is measured in unscaled time, so it keeps working while the freeze holds
            // timeScale at 0.01.
            Vector3 pos = hand.Root.position;
            float now = Time.unscaledTime;

            if (!hand.HasLast)
            {
                hand.LastPos  = pos;
                hand.LastTime = now;
                hand.HasLast  = true;
                hand.Speed    = 0f;
                return;
            }
            float dt = now - hand.LastTime;
            // Samples less than 1 ms apart are skipped, leaving LastPos and PrevPos unchanged.
            if (dt <= 0.001f) return;

            hand.PrevPos = hand.LastPos;
            float cappedDt = Mathf.Min(dt, 0.05f); // a pausa larga no inventa velocidad al despausar
            // For 0.07 units moved in 0.02 s, raw is 3.5. From a Speed of 0, the blend gives 0.55
            // × 3.5 = 1.925, above PUNCH_SPEED, so one fast frame can trigger a parry.
            float raw = Vector3.Distance(pos, hand.LastPos) / cappedDt;
            hand.Speed = Mathf.Lerp(hand.Speed, raw, 0.55f);
            hand.LastPos  = pos;
            hand.LastTime = now;
        }

        private bool ReadParryButton()
        {
            if (_inputs == null) return false;
            // The button on either controller counts, so either hand can toggle.
            return IsParryPressed(_inputs.LeftController) || IsParryPressed(_inputs.RightController);
        }

        private bool IsParryPressed(HVRController controller)
        {
            if (controller == null) return false;
            try
            {
                // For this controller type, the trackpad or menu button counts; every other type
                // uses the secondary button, and an exception reads as not pressed.
                if (controller.ControllerType == HVRControllerType.Vive)
                {
                    return controller.TrackpadButtonState.Active ||
                           controller.MenuButtonState.Active;
                }
                return controller.SecondaryButtonState.Active;
            }
            catch (Exception) { return false; }
        }

        private void Arm()
        {
            _armed = true;
            // Clearing HasLast makes speed build from fresh samples after arming.
            _left.HasLast = false; _right.HasLast = false;
            _left.Speed = 0f; _right.Speed = 0f;
            SetAura(_left, 1.40f);
            SetAura(_right, 1.40f);
            // Short pulse on both controllers; the arguments are amplitude, duration and
            // frequency.
            TryVibrate(_left.Controller, 0.35f, 0.08f, 1f);
            TryVibrate(_right.Controller, 0.35f, 0.08f, 1f);
            if (_armSound) Mci.Play(ArmAlias);
            LoggerInstance.Msg("Parry charged until the next enemy hit");
        }

        private void Disarm()
        {
            _armed = false;
            // Disarm only turns the auras off; hand tracking and NeedsReset are left as they are.
            SetAura(_left, 0f); SetAura(_right, 0f);
        }

        private void DetectPunch()
        {
            // The left hand is checked first; if it parries, the right hand is not tested this
            // frame.
            if (TryHand(_left)) return;
            TryHand(_right);
        }

        private bool TryHand(Hand hand)
        {
            if (hand.Root == null) return false;
            // Dropping below the threshold clears NeedsReset, so after a parry a hand must slow
            // down before it can parry again. A hand still fast from the last punch cannot chain
            // hits.
            if (hand.Speed < PUNCH_SPEED) { hand.NeedsReset = false; return false; }
            if (hand.NeedsReset) return false;

            if (!FindEnemy(hand, out StickHealth enemy, out Vector3 point)) return false;
            TriggerParry(hand, enemy, point);
            return true;
        }

        private bool FindEnemy(Hand hand, out StickHealth enemy, out Vector3 point)
        {
            // The nearest valid hit is chosen by squared distance from the hand to each collider's
            // closest point. The point defaults to the hand position.
            enemy = null;
            point = hand.Root.position;
            float best = float.MaxValue;

            Il2CppReferenceArray<Collider> hits = Physics.OverlapSphere(
                hand.Root.position,
                HIT_RADIUS,
                Physics.AllLayers,
                QueryTriggerInteraction.Ignore);
            if (hits != null)
            {
                for (int i = 0; i < hits.Length; i++)
                {
                    Collider col = hits[i];
                    // Colliders under the player rig are skipped, so the player's own body and
                    // hands never count.
                    if (col == null || IsPlayer(col.transform)) continue;
                    StickHealth health = col.GetComponentInParent<StickHealth>();
                    // The health component may sit on any parent of the collider, and dead enemies
                    // are ignored.
                    if (health == null || health.isDead) continue;
                    Vector3 p = col.ClosestPoint(hand.Root.position);
                    float d = (p - hand.Root.position).sqrMagnitude;
                    // The strict comparison keeps the first of equally near colliders.
                    if (d >= best) continue;
                    best = d;
                    enemy = health;
                    point = p;
                }
            }
            if (enemy != null) return true;

            // Frame rápido entre dos posiciones detectadas cada update.
            Vector3 delta = hand.Root.position - hand.PrevPos;
            // If nothing overlaps, a thin sphere cast along the hand's last step from PrevPos
            // catches an enemy passed through between two samples. Steps under 2 cm are ignored.
            float dist = delta.magnitude;
            if (dist < 0.02f) return false;
            if (!Physics.SphereCast(
                    hand.PrevPos,
                    0.09f,
                    delta / dist,
                    out RaycastHit hit,
                    dist,
                    Physics.AllLayers,
                    QueryTriggerInteraction.Ignore)) return false;
            // Only the closest hit of the sweep counts, so a player or non-enemy collider in front
            // ends the search.
            if (hit.collider == null || IsPlayer(hit.collider.transform)) return false;
            StickHealth sweepHealth = hit.collider.GetComponentInParent<StickHealth>();
            if (sweepHealth == null || sweepHealth.isDead) return false;
            enemy = sweepHealth;
            point = hit.point;
            return true;
        }

        private bool IsPlayer(Transform t)
        {
            if (_rig == null || t == null) return false;
            // IsChildOf is also true for the rig itself.
            return t.IsChildOf(_rig);
        }

        private void TriggerParry(Hand hand, StickHealth enemy, Vector3 point)
        {
            // _busy is set before the coroutine starts, so no second parry or button toggle can
            // slip in between.
            _busy = true;
            // Both hands need a reset, not only the one that struck.
            _left.NeedsReset = true; _right.NeedsReset = true;
            Vector3 center = GetCenter(enemy);
            Vector3 playerPos = Camera.main != null ? Camera.main.transform.position : _rig.position;
            // The push is the horizontal line from the camera to the enemy center, bent by 0.35 of
            // the swing with its vertical part damped. An enemy straight ahead along x and a swing
            // along z give (1, 0, 0.35) before normalizing, about 19° toward the swing.
            Vector3 push = center - playerPos;
            push.y = 0f;
            Vector3 swing = hand.Root.position - hand.PrevPos;
            swing.y *= 0.35f;
            push = push.normalized + swing.normalized * 0.35f;
            // If the two parts nearly cancel (squared length under 0.1), the camera forward is
            // used, or the hand forward when there is no main camera.
            if (push.sqrMagnitude < 0.1f) push = Camera.main != null ? Camera.main.transform.forward : hand.Root.forward;
            push = push.normalized;
            LoggerInstance.Msg("PARRY hit '" + enemy.gameObject.name +
                "' speed=" + hand.Speed.ToString("F1"));
            MelonCoroutines.Start(ParryRoutine(enemy, point, push, hand.Controller, hand));
        }

        private IEnumerator ParryRoutine(StickHealth enemy, Vector3 point, Vector3 push,
                                         HVRController controller, Hand hand)
        {
            // Sound, haptics and light come first, then damage and force, then the freeze, so the
            // impulses are applied before time slows.
            if (_parrySound) Mci.Play(ParryAlias);
            TryVibrate(controller, 1.00f, 0.20f, 1f);
            SpawnImpactLight(point);
            ApplyDamage(enemy, point, push);
            BeginFreeze();

            // Flash blanco fortísimo encima de la cámara, se difumina en FLASH_TIME.
            // El resto del mundo sigue congelado por timeScale ~0.01.
            SetFlash(FLASH_ALPHA);
            // Counting unscaled delta time lets the flash fade at real speed while the freeze
            // holds timeScale low.
            float elapsed = 0f;
            while (elapsed < FLASH_TIME)
            {
                elapsed += Time.unscaledDeltaTime;
                float t = Mathf.Clamp01(elapsed / FLASH_TIME);
                // Alpha falls as 0.5 × (1 − t)^2.1. Halfway through it is about 0.12, and it
                // reaches 0 at FLASH_TIME.
                SetFlash(FLASH_ALPHA * Mathf.Pow(1f - t, 2.1f));
                yield return null;
            }
            // Ends the freeze if its deadline has passed and no frame hook has ended it yet.
            if (_freezeActive && Time.unscaledTime >= _freezeEnd) EndFreeze();
            SetFlash(0f);

            // The striking hand re-seeds its position, so its speed restarts from zero instead of
            // measuring movement made during the parry.
            if (hand != null) hand.HasLast = false;
            _busy = false;
        }

        private Vector3 GetCenter(StickHealth enemy)
        {
            // Returns the center of the union of all child collider bounds, falling back to the
            // enemy's transform position when there are none.
            if (enemy == null) return Vector3.zero;
            Collider[] cols = enemy.GetComponentsInChildren<Collider>();
            if (cols == null || cols.Length == 0) return enemy.transform.position;
            Bounds b = new Bounds(enemy.transform.position, Vector3.zero);
            bool init = false;
            for (int i = 0; i < cols.Length; i++)
            {
                Collider col = cols[i];
                if (col == null) continue;
                // The first collider's bounds seed b, because encapsulating into the zero-size
                // starting bounds would pull the center toward the transform position.
                if (!init) { b = col.bounds; init = true; }
                else b.Encapsulate(col.bounds);
            }
            if (!init) return enemy.transform.position;
            return b.center;
        }

        private void ApplyDamage(StickHealth enemy, Vector3 point, Vector3 push)
        {
            if (enemy == null) return;
            // Damage is applied through reflection by method name, each call in its own try, so a
            // missing or failing method does not stop the other call or the physical push.
            Type t = enemy.GetType();

            try
            {
                MethodInfo bullet = t.GetMethod("HitByBullet");
                // The arguments are the hit point, PARRY_DAMAGE and false.
                if (bullet != null) bullet.Invoke(enemy, new object[] { point, PARRY_DAMAGE, false });
            }
            catch (Exception) { }

            try
            {
                MethodInfo general = t.GetMethod("ReceivedGeneralDamage");
                if (general != null)
                {
                    // The damage type is looked up as a nested enum. "Explosion" is used when it
                    // parses, otherwise a fallback of 1.
                    Type dmgType = t.GetNestedType("DamageType");
                    object value = 1;
                    if (dmgType != null && dmgType.IsEnum)
                    {
                        try { value = Enum.Parse(dmgType, "Explosion"); }
                        catch (Exception) { value = Convert.ChangeType(1, dmgType); }
                    }
                    // Fixed 500 damage to "torso", with a null last argument.
                    general.Invoke(enemy, new object[] { 500f, value, "torso", null });
                }
            }
            catch (Exception) { }

            Rigidbody[] bodies = enemy.GetComponentsInChildren<Rigidbody>();
            if (bodies == null) return;
            // Every enemy rigidbody gets the same impulse, 210 along push plus 80 straight up, and
            // each also gets a random spin of magnitude 45.
            Vector3 impulse = push.normalized * PARRY_FORCE + Vector3.up * PARRY_LIFT;
            for (int i = 0; i < bodies.Length; i++)
            {
                Rigidbody body = bodies[i];
                if (body == null) continue;
                body.AddForce(impulse, ForceMode.Impulse);
                body.AddTorque(UnityEngine.Random.onUnitSphere * PARRY_TORQUE, ForceMode.Impulse);
            }
        }

        private void SpawnImpactLight(Vector3 position)
        {
            // Temporary warm point light at the hit point; FadeLight destroys it.
            GameObject go = new GameObject("ParryImpactLight");
            go.transform.position = position;
            Light light = go.AddComponent<Light>();
            light.type = LightType.Point;
            light.color = new Color(1f, 0.86f, 0.50f);
            light.range = 7f;
            light.intensity = 22f;
            light.shadows = LightShadows.None;
            MelonCoroutines.Start(FadeLight(light, go));
        }

        private IEnumerator FadeLight(Light light, GameObject go)
        {
            float elapsed = 0f;
            const float fadeTime = 0.35f;
            while (elapsed < fadeTime)
            {
                elapsed += Time.unscaledDeltaTime;
                // Intensity falls as 22 × (1 − t)², for example 5.5 halfway through the 0.35 s of
                // real time.
                if (light != null) light.intensity = 22f * Mathf.Pow(1f - Mathf.Clamp01(elapsed / fadeTime), 2f);
                yield return null;
            }
            if (go != null) UnityEngine.Object.Destroy(go);
        }

        private Light CreateAura(Transform parent)
        {
            // The aura starts at intensity 0 at the hand root's origin, and its 0.65 range keeps
            // it local to the hand.
            GameObject go = new GameObject("ParryAura");
            go.transform.SetParent(parent, false);
            go.transform.localPosition = Vector3.zero;
            Light light = go.AddComponent<Light>();
            light.type = LightType.Point;
            light.color = Color.white;
            light.range = 0.65f;
            light.intensity = 0f;
            light.shadows = LightShadows.None;
            return light;
        }

        private void SetAura(Hand hand, float intensity)
        {
            // Hands without an aura, such as before binding, are skipped.
            if (hand == null || hand.Aura == null) return;
            hand.Aura.intensity = intensity;
        }

        private void TryVibrate(HVRController controller, float amplitude, float duration, float frequency)
        {
            if (controller == null) return;
            // Haptic failures are ignored.
            try { controller.Vibrate(amplitude, duration, frequency); }
            catch (Exception) { }
        }

        private HVRTimeManager FindTimeManager()
        {
            try
            {
                // The singleton is tried first; if it is null or throws, a scene search is used.
                HVRTimeManager manager = HVRTimeManager.Instance;
                if (manager != null) return manager;
            }
            catch (Exception) { }
            return UnityEngine.Object.FindObjectOfType<HVRTimeManager>();
        }

        private void EnsureFlash()
        {
            // Builds the quad once and reuses it until the next scene load.
            if (_flash != null) return;

            Camera main = Camera.main;
            if (main == null)
            {
                // Without a main camera, the first active camera that targets a headset eye is
                // used.
                Camera[] cameras = UnityEngine.Object.FindObjectsOfType<Camera>();
                for (int i = 0; i < cameras.Length; i++)
                {
                    Camera cam = cameras[i];
                    if (cam == null || !cam.isActiveAndEnabled) continue;
                    if (cam.stereoTargetEye == StereoTargetEyeMask.None) continue; // VR head camera only
                    main = cam;
                    break;
                }
            }
            if (main == null)
            {
                // Warns once per scene, while each SetFlash call keeps retrying the search as long
                // as no camera exists.
                if (!_flashWarned)
                {
                    _flashWarned = true;
                    LoggerInstance.Warning("Parry flash: no active camera found");
                }
                return;
            }

            Shader shader = Shader.Find("Sprites/Default");
            if (shader == null) return;

            _flash = GameObject.CreatePrimitive(PrimitiveType.Quad);
            // The quad's collider is removed, so the quad has no physics presence near the head.
            UnityEngine.Object.Destroy(_flash.GetComponent<Collider>());
            _flash.name = "ParryFlash";
            _flashMr = _flash.GetComponent<MeshRenderer>();
            Material m = new Material(shader);
            // The material starts fully transparent; SetFlash only ever changes its alpha.
            m.color = new Color(1f, 1f, 1f, 0f);
            _flashMr.material = m;
            _flashMr.shadowCastingMode = ShadowCastingMode.Off;
            _flashMr.receiveShadows = false;

            // Parent a la cámara: la quad sigue la cabeza en VR
            // sin tener que recalcularla cada frame.
            _flash.transform.SetParent(main.transform, false);
            // Placed 0.35 in front of the camera and scaled to 1.8, so it covers the view at that
            // distance.
            _flash.transform.localPosition = new Vector3(0f, 0f, 0.35f);
            _flash.transform.localRotation = Quaternion.identity;
            _flash.transform.localScale    = new Vector3(1.8f, 1.8f, 1f);
            LoggerInstance.Msg("Parry flash attached to camera '" + main.name + "'");
        }

        private void SetFlash(float alpha)
        {
            EnsureFlash();
            // If the flash could not be built, the call does nothing.
            if (_flashMr == null || _flashMr.material == null) return;
            Color c = Color.white;
            // Alpha is clamped to the 0 to 1 range, and the color stays white.
            c.a = Mathf.Clamp01(alpha);
            _flashMr.material.color = c;
        }

        private void DestroyFlash()
        {
            if (_flash != null) UnityEngine.Object.Destroy(_flash);
            _flash = null; _flashMr = null;
        }

        private void LoadSounds()
        {
            try
            {
                // Sound files are looked up in a ParrySounds folder beside the mod's own assembly.
                string dir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                if (string.IsNullOrEmpty(dir))
                    dir = Path.GetDirectoryName(typeof(Core).Assembly.Location);
                string parry = Path.Combine(Path.Combine(dir, SoundFolder), ParryFile);
                string arm   = Path.Combine(Path.Combine(dir, SoundFolder), ArmFile);

                if (File.Exists(parry))
                {
                    _parrySound = Mci.Open(ParryAlias, parry, ParryVolume);
                    if (_parrySound) LoggerInstance.Msg("Parry sound ready: " + parry);
                    else LoggerInstance.Warning("Parry sound could not be opened: " + parry);
                }
                else
                {
                    LoggerInstance.Warning("Parry sound not found: " + parry);
                }

                // The arm sound logs nothing on failure, and _armSound stays false.
                if (File.Exists(arm)) _armSound = Mci.Open(ArmAlias, arm, ArmVolume);
            }
            catch (Exception ex)
            {
                LoggerInstance.Warning("Parry sound error: " + ex.Message);
            }
        }

        private GameObject FindRigByPrefix()
        {
            // Scans active transforms only. The first name that starts with "Hexa4Rig", compared
            // case-insensitively, wins, and the scan order is not specified.
            Transform[] all = UnityEngine.Object.FindObjectsOfType<Transform>(false);
            for (int i = 0; i < all.Length; i++)
            {
                Transform t = all[i];
                if (t == null) continue;
                if (t.name.StartsWith("Hexa4Rig", StringComparison.OrdinalIgnoreCase))
                    return t.gameObject;
            }
            return null;
        }
    }
}
