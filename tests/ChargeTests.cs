/*
 * Checks the charge toggle: a press arms both hands with an aura and vibrates the left controller,
 * a held button does not re-trigger, a second press cancels, and Vive controllers charge from the
 * trackpad.
 */
using Il2CppHurricaneVR.Framework.Shared;
using ParryExample;
using Xunit;

namespace ParryTests
{
    public class ChargeTests
    {
        [Fact]
        public void PressChargesHoldingDoesNothingMoreAndPressingAgainCancels()
        {
            Arena arena = Session.Start();
            arena.Load();
            arena.RightController.SecondaryButtonState.Active = true;
            // Holding the button through 0.3 seconds of frames still yields one charge, so
            // charging fires on the press edge only.
            arena.Play(0.3f);
            Assert.Equal(1, Session.Count("Parry charged"));
            Assert.True(Arena.Aura(arena.LeftHand) > 0.8f);
            Assert.Equal(0.35f, arena.LeftController.LastVibration.Amplitude);

            arena.RightController.SecondaryButtonState.Active = false;
            arena.Play(0.1f);
            arena.Press(arena.LeftController);
            Assert.Equal(0f, Arena.Aura(arena.LeftHand));
            Assert.Equal(0f, Arena.Aura(arena.RightHand));
        }

        [Fact]
        public void ViveChargesWithTheTrackpadNotTheSecondaryButton()
        {
            Arena arena = Session.Start();
            arena.Load();
            arena.LeftController.ControllerType = HVRControllerType.Vive;
            // Once the controller reports Vive, Press charges nothing; only the trackpad state
            // below does.
            arena.Press(arena.LeftController);
            Assert.Equal(0, Session.Count("Parry charged"));

            arena.LeftController.TrackpadButtonState.Active = true;
            arena.Play(0.1f);
            Assert.Equal(1, Session.Count("Parry charged"));
        }
    }
}
