using Il2CppActiveRagdoll;
using ParryExample;
using UnityEngine;
using Xunit;

namespace ParryTests
{
    public class ParryTests
    {
        [Fact]
        public void FastPunchDamagesAndKnocksBackTheEnemy()
        {
            Arena arena = Session.Charged();
            StickHealth enemy = arena.Enemies[0];
            // 2000 down to 500 is 1500 damage; enemy B keeps its 100.
            enemy.health = 2000f;
            // Six frames is a fast swing; the same distance over 90 frames counts as slow.
            arena.Swing(arena.LeftHand, Arena.Front(enemy), 6);

            Assert.Contains("PARRY hit 'Stickman A'", Session.Log.ToString());
            Assert.Equal(500f, enemy.health);
            Assert.Equal(100f, arena.Enemies[1].health);
            Vector3 velocity = enemy.GetComponentInChildren<Rigidbody>().velocity;
            // Knockback must push both away from the hand and upward.
            Assert.True(velocity.z > 30f && velocity.y > 10f);
            Assert.Equal(1f, arena.LeftController.LastVibration.Amplitude);
            Assert.NotNull(GameObject.Find("ParryImpactLight"));
            arena.Play(0.5f);
            // The impact light must be gone within half a second.
            Assert.Null(GameObject.Find("ParryImpactLight"));
        }

        [Fact]
        public void IgnoresASlowHandADeadEnemyAndThePlayersOwnBody()
        {
            Arena arena = Session.Charged();
            arena.Swing(arena.LeftHand, Arena.Front(arena.Enemies[0]), 90);
            Assert.Equal(0, Session.Count("PARRY hit"));

            arena = Session.Charged();
            arena.Enemies[0].isDead = true;
            arena.Swing(arena.LeftHand, Arena.Front(arena.Enemies[0]), 6);
            Assert.Equal(0, Session.Count("PARRY hit"));

            arena = Session.Charged();
            // A health component on the rig must not make the player's own body a target.
            arena.Rig.gameObject.AddComponent<StickHealth>();
            arena.Swing(arena.LeftHand, arena.LeftHand.position + new Vector3(0f, 0f, 0.3f), 6);
            Assert.Equal(0, Session.Count("PARRY hit"));
        }

        [Fact]
        public void SweepCatchesAHandThatPassesThroughAnEnemyBetweenFrames()
        {
            Arena arena = Session.Charged();
            Vector3 start = arena.LeftHand.position;
            // The first step stops 0.05 short of the enemy; the next jumps 1.75 in one frame, past
            // it, so only a sweep between the two positions registers a hit.
            arena.Swing(arena.LeftHand, start + new Vector3(-0.05f, 0f, 0.05f), 1);
            arena.Swing(arena.LeftHand, start + new Vector3(-0.05f, 0f, 1.8f), 1);
            Assert.Contains("PARRY hit 'Stickman A'", Session.Log.ToString());
        }

        [Fact]
        public void AHandThatStaysFastAfterAParryMustSlowBeforeItParriesAgain()
        {
            Arena arena = Session.Charged();
            Vector3 b = Arena.Front(arena.Enemies[1]);
            arena.LeftHand.position = Arena.Front(arena.Enemies[0]);
            for (int i = 0; i < 50; i++)
            {
                // Both hands move fast on the first frame: the left parries A, while the right
                // keeps swinging 0.1 per frame in front of B and must not hit it.
                arena.RightHand.position = b + new Vector3(i % 2 == 0 ? 0.05f : -0.05f, 0f, 0f);
                arena.Loader.Frame(Arena.FrameTime);
            }
            Assert.Equal(1, Session.Count("PARRY hit 'Stickman A'"));
            Assert.Equal(0, Session.Count("PARRY hit 'Stickman B'"));

            // Held still for 0.2 seconds, the right hand slows, so its next swing can parry B.
            arena.Play(0.2f);
            arena.Swing(arena.RightHand, b + new Vector3(0f, 0f, -0.2f), 2);
            Assert.Equal(1, Session.Count("PARRY hit 'Stickman B'"));
        }
    }
}
