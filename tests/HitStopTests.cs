/*
 * Checks the hit stop of a parry swing: time freezes near zero, the time managers and the flash
 * are switched off and back on around it, the prior time scale returns, and the flash finds a
 * camera or warns once.
 */
using ParryExample;
using UnityEngine;
using Xunit;

namespace ParryTests
{
    public class HitStopTests
    {
        [Fact]
        public void ParryFreezesTimeThenRestoresItWithBothManagers()
        {
            Arena arena = Session.Charged();
            arena.TimeManager.enabled = false;
            Time.timeScale = 0.8f;
            arena.Swing(arena.LeftHand, Arena.Front(arena.Enemies[0]), 6);
            Assert.False(arena.Slowmo.enabled);
            Assert.True(Session.FlashAlpha() > 0.3f);

            Time.timeScale = 1f;
            // Overwriting timeScale and then calling OnLateUpdate directly shows the freeze is
            // re-applied on each late update, not set once.
            arena.Loader.Mod.OnLateUpdate();
            Assert.Equal(0.01f, Time.timeScale);
            arena.Play(0.2f);
            Assert.Equal(0.01f, Time.timeScale);

            arena.Play(0.3f);
            // After 0.5 seconds in all the scale returns to 0.8, the value before the parry, not
            // the 1 written meanwhile.
            Assert.Equal(0.8f, Time.timeScale);
            Assert.False(arena.TimeManager.enabled);
            Assert.True(arena.Slowmo.enabled);
            Assert.Equal(0f, Session.FlashAlpha());
        }

        [Fact]
        public void FlashFallsBackToTheVrEyeCameraElseWarnsOnce()
        {
            Arena arena = Session.Charged();
            arena.Camera.gameObject.tag = "Untagged";
            arena.Swing(arena.LeftHand, Arena.Front(arena.Enemies[0]), 6);
            Assert.Contains("Parry flash attached to camera 'Camera'", Session.Log.ToString());

            arena = Session.Charged();
            arena.Camera.gameObject.tag = "Untagged";
            arena.Camera.stereoTargetEye = StereoTargetEyeMask.None;
            arena.Swing(arena.LeftHand, Arena.Front(arena.Enemies[0]), 6);
            arena.Play(0.5f);
            Assert.Equal(1, Session.Count("Parry flash: no active camera found"));
        }
    }
}
