using Il2Cpp;
using ParryExample;
using UnityEngine;
using Xunit;

namespace ParryTests
{
    public class BindTests
    {
        [Fact]
        public void BindsBothHandsInGameplayButNotInMainMenu()
        {
            Arena arena = Session.Start();
            // Build as the callback puts the rig in place before OnSceneWasLoaded, so a second of
            // play shows the menu scene alone blocks binding.
            arena.Loader.LoadScene(0, "MainMenuScene", arena.Build);
            arena.Play(1f);
            Assert.Equal(0, Session.Count("Parry ready"));
            Assert.Null(arena.LeftHand.Find("ParryAura"));

            arena.Load();
            Assert.Contains("Parry ready: L='Physics LeftHand' R='Physics RightHand'", Session.Log.ToString());
            Assert.NotNull(arena.RightHand.Find("ParryAura"));
        }

        [Fact]
        public void RetriesEveryHalfSecondAndWarnsOnceWhileIncomplete()
        {
            Arena arena = Session.Start();
            arena.Loader.LoadScene(1, "Arena");
            arena.Play(6f);
            Assert.Equal(1, Session.Count("Parry bind incomplete"));

            arena.Build();
            // 0.6 seconds spans one half-second retry.
            arena.Play(0.6f);
            Assert.Equal(1, Session.Count("Parry ready"));
        }

        [Fact]
        public void FindsRigByPrefixAndHandsByName()
        {
            Arena arena = Session.Start();
            arena.Loader.LoadScene(1, "Arena", () =>
            {
                arena.Build();
                arena.Rig.name = "Hexa4Rig (Clone)";
                FistPunchManager fist = arena.Rig.GetComponent<FistPunchManager>();
                fist.lHandForceManager = null;
                fist.rHandForceManager = null;
            });
            Assert.Contains("Parry ready: L='Physics LeftHand' R='Physics RightHand'", Session.Log.ToString());
        }
    }
}
