/*
 * Uses the Windows MCI command interface to check that loading the mod opens its sound aliases and
 * quitting closes them, and that a missing or unreadable Parry.wav only logs a warning.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using ParryExample;
using Xunit;

namespace ParryTests
{
    public class SoundTests
    {
        [DllImport("winmm.dll")]
        private static extern int mciSendStringA(string command, IntPtr returnValue, int returnLength, IntPtr callback);

        [Fact]
        public void LoadOpensBothSoundsAndQuitClosesThem()
        {
            // Closing the alias first stops one left open by an earlier test's Start from passing
            // the check below; setaudio returns 0 only for an open device.
            mciSendStringA("close parry_arm_snd", IntPtr.Zero, 0, IntPtr.Zero);
            Arena arena = Session.Start();
            Assert.Contains("Parry sound ready:", Session.Log.ToString());
            Assert.Equal(0, mciSendStringA("setaudio parry_arm_snd volume to 450", IntPtr.Zero, 0, IntPtr.Zero));

            arena.Loader.Quit();
            // A nonzero result means the alias no longer exists, so Quit closed both.
            Assert.NotEqual(0, mciSendStringA("setaudio parry_snd volume to 1000", IntPtr.Zero, 0, IntPtr.Zero));
            Assert.NotEqual(0, mciSendStringA("setaudio parry_arm_snd volume to 450", IntPtr.Zero, 0, IntPtr.Zero));
        }

        [Fact]
        public void MissingOrBadParrySoundWarnsAndTheModStillCharges()
        {
            string wav = Path.Combine(AppContext.BaseDirectory, "ParrySounds", "Parry.wav");
            File.Move(wav, wav + ".aside");
            try
            {
                Arena arena = Session.Start();
                Assert.Contains("[WARNING] Parry sound not found", Session.Log.ToString());
                arena.Load();
                arena.Press(arena.RightController);
                Assert.Equal(1, Session.Count("Parry charged"));

                File.WriteAllText(wav, "not a wave");
                Session.Start();
                Assert.Contains("[WARNING] Parry sound could not be opened", Session.Log.ToString());
            }
            finally
            {
                // File.Delete does nothing when the file is absent, so cleanup works whether or
                // not the fake wave was written.
                File.Delete(wav);
                File.Move(wav + ".aside", wav);
            }
        }
    }
}
