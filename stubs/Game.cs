// Stand-in de los ensamblados del juego (IL2CPP): los tipos que Parry toca, como estado plano.
using UnityEngine;

namespace Il2CppActiveRagdoll
{
    public class StickHealth : MonoBehaviour
    {
        public enum DamageType { Explosion }

        public float health = 100f;
        public bool isDead;

        public void HitByBullet(Vector3 point, float damage, bool headshot) => TakeDamage(damage);

        public void ReceivedGeneralDamage(float damage, DamageType type, string bodyPart, GameObject source) => TakeDamage(damage);

        private void TakeDamage(float damage)
        {
            health = System.Math.Max(0f, health - damage);
            isDead = health <= 0f;
        }
    }
}

namespace Il2Cpp
{
    public class FistPunchManager : MonoBehaviour
    {
        public Component lHandForceManager, leftHandGrabber, leftHand;
        public Component rHandForceManager, rightHandGrabber, rightHand;
    }

    public class SlowmoManager : MonoBehaviour
    {
    }
}

namespace Il2CppHurricaneVR.Framework.Shared
{
    public enum HVRControllerType { Oculus, Vive }

    public struct HVRButtonState
    {
        public bool Active;
    }

    public class HVRController : MonoBehaviour
    {
        public HVRControllerType ControllerType;
        public HVRButtonState SecondaryButtonState, TrackpadButtonState, MenuButtonState;
        public (float Amplitude, float Duration, float Frequency) LastVibration;

        /// <summary>
        /// Only records the last arguments, which Program reads back; the HurricaneVR controller
        /// sends a haptic impulse instead.
        /// </summary>
        public void Vibrate(float amplitude, float duration, float frequency) => LastVibration = (amplitude, duration, frequency);
    }

    public class HVRHexaBodyInputs : MonoBehaviour
    {
        public HVRController LeftController, RightController;
    }
}

namespace Il2CppHurricaneVR.Framework.Core.Utils
{
    public class HVRTimeManager : MonoBehaviour
    {
        // Como su Awake en el juego: el último creado es la instancia
        public HVRTimeManager()
        {
            Instance = this;
        }

        public static HVRTimeManager Instance { get; private set; }
    }
}
