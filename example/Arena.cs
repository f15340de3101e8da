/*
 * Builds a test copy of the game's arena and drives the loader one frame at a time. Load passes
 * Build to Loader.LoadScene, so the objects are created after the old scene is cleared and before
 * the mod is told the scene loaded. Those objects are the rig, camera, controllers, physics hands,
 * time managers and two stickmen. Build fills the public fields that the other methods and the
 * caller read, so it must run first. Play, Press and Swing advance time only through Loader.Frame
 * with FrameTime.
 */
using Il2Cpp;
using Il2CppActiveRagdoll;
using Il2CppHurricaneVR.Framework.Core.Utils;
using Il2CppHurricaneVR.Framework.Shared;
using MelonLoader;
using UnityEngine;

namespace ParryExample
{
    // Una escena de juego como la tiene el juego: el rig HexaBody con su cámara, mandos y manos,
    // los gestores de tiempo y dos stickmen. El jugador se mueve frame a frame, a 90 por segundo.
    public sealed class Arena
    {
        public const float FrameTime = 1f / 90f;

        public readonly Loader Loader;
        public Transform Rig, LeftHand, RightHand;
        public HVRController LeftController, RightController;
        public HVRTimeManager TimeManager;
        public SlowmoManager Slowmo;
        public Camera Camera;
        public StickHealth[] Enemies;

        public Arena(Loader loader)
        {
            Loader = loader;
        }

        public void Load()
        {
            Loader.LoadScene(1, "Arena", Build);
        }

        public void Build()
        {
            Rig = new GameObject("Hexa4Rig26.10.23").transform;
            GameObject head = Child("Camera", Rig, new Vector3(0f, 1.6f, 0f));
            // The tag is what lets Camera.main pick this camera.
            head.tag = "MainCamera";
            Camera = head.AddComponent<Camera>();

            HVRHexaBodyInputs inputs = Rig.gameObject.AddComponent<HVRHexaBodyInputs>();
            // The chained assignment stores one controller both in the inputs component and in
            // this Arena's field, so Press drives the same object the inputs component holds.
            inputs.LeftController = LeftController = Child("LeftController", Rig, Vector3.zero).AddComponent<HVRController>();
            inputs.RightController = RightController = Child("RightController", Rig, Vector3.zero).AddComponent<HVRController>();

            FistPunchManager fist = Rig.gameObject.AddComponent<FistPunchManager>();
            LeftHand = Hand("Physics LeftHand", -0.3f);
            RightHand = Hand("Physics RightHand", 0.3f);
            fist.lHandForceManager = LeftHand.GetComponent<Rigidbody>();
            fist.rHandForceManager = RightHand.GetComponent<Rigidbody>();

            TimeManager = new GameObject("HVRTimeManager").AddComponent<HVRTimeManager>();
            Slowmo = new GameObject("SlowmoManager").AddComponent<SlowmoManager>();
            Enemies = new[] { Enemy("Stickman A", -0.4f), Enemy("Stickman B", 0.6f) };
        }

        public void Play(float seconds)
        {
            // Steps are counted by summing floats, so 0.2 s gives about 18 frames; rounding in the
            // sum can add one more.
            for (float t = 0f; t < seconds; t += FrameTime) Loader.Frame(FrameTime);
        }

        public void Press(HVRController controller)
        {
            // The button is held for exactly one frame and released on the next, giving one press
            // and one release.
            controller.SecondaryButtonState.Active = true;
            Loader.Frame(FrameTime);
            controller.SecondaryButtonState.Active = false;
            Loader.Frame(FrameTime);
        }

        public void Swing(Transform hand, Vector3 to, int frames)
        {
            Vector3 from = hand.position;
            // Starting at i = 1 means the first frame already moves; with 6 frames the hand moves
            // a sixth of the way each frame and lands exactly on the target in the last.
            for (int i = 1; i <= frames; i++)
            {
                hand.position = from + (to - from) * ((float)i / frames);
                Loader.Frame(FrameTime);
            }
        }

        // Delante del pecho del enemigo, dentro del radio del golpe
        public static Vector3 Front(Component enemy)
        {
            // For Stickman A, rooted at (-0.4, 1, 1.3), this gives (-0.35, 1.25, 1.0), about 0.18
            // in front of the torso box, whose front face is at z 1.175.
            return enemy.transform.position + new Vector3(0.05f, 0.25f, -0.3f);
        }

        public static float Aura(Transform hand)
        {
            // Needs a direct child named ParryAura carrying a Light; otherwise Find gives null and
            // the GetComponent call throws.
            return hand.Find("ParryAura").GetComponent<Light>().intensity;
        }

        private Transform Hand(string name, float x)
        {
            GameObject hand = Child(name, Rig, new Vector3(x, 1.2f, 0.3f));
            hand.AddComponent<Rigidbody>();
            hand.AddComponent<BoxCollider>().size = new Vector3(0.1f, 0.1f, 0.1f);
            return hand.transform;
        }

        private static StickHealth Enemy(string name, float x)
        {
            GameObject root = new GameObject(name);
            root.transform.position = new Vector3(x, 1f, 1.3f);
            // Torso is added first so that GetComponentInChildren<Rigidbody> on the root, as
            // Program uses it, returns the torso rather than the head.
            Body("Torso", root.transform, new Vector3(0f, 0.3f, 0f), new Vector3(0.4f, 0.6f, 0.25f), 5f);
            Body("Head", root.transform, new Vector3(0f, 0.75f, 0f), new Vector3(0.25f, 0.25f, 0.25f), 1f);
            return root.AddComponent<StickHealth>();
        }

        private static void Body(string name, Transform parent, Vector3 local, Vector3 size, float mass)
        {
            GameObject part = Child(name, parent, local);
            part.AddComponent<BoxCollider>().size = size;
            part.AddComponent<Rigidbody>().mass = mass;
        }

        private static GameObject Child(string name, Transform parent, Vector3 local)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.transform.localPosition = local;
            return go;
        }
    }
}
