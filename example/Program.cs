/*
 * Plays a scripted session against the mod and prints what it changed. Main loads Parry.dll from
 * the program's folder, shows the menu for one frame and checks for a ParryAura object. It then
 * loads the arena, presses the right controller's secondary button, punches each stickman with the
 * matching hand, and presses again before quitting. Punch, ShowEnemy and ShowTime read the shared
 * _arena, which Main sets before calling them.
 */
using System;
using System.IO;
using MelonLoader;
using UnityEngine;

namespace ParryExample
{
    // Hace la parte del anfitrión: MelonLoader carga Parry dentro del juego, que juega una escena.
    public static class Program
    {
        private static Arena _arena;

        public static void Main()
        {
            Loader loader = new Loader(Path.Combine(AppContext.BaseDirectory, "Parry.dll"));
            loader.LoadScene(0, "MainMenuScene");
            // One frame lets the mod's per-frame callbacks run once in the menu before the check.
            loader.Frame(Arena.FrameTime);
            Console.WriteLine("> main menu: aura bound = " + (GameObject.Find("ParryAura") != null));

            _arena = new Arena(loader);
            _arena.Load();
            _arena.Play(0.2f);
            Console.WriteLine("> press B");
            _arena.Press(_arena.RightController);
            Console.WriteLine("  aura L=" + Arena.Aura(_arena.LeftHand) + " R=" + Arena.Aura(_arena.RightHand) +
                " vibration=" + _arena.RightController.LastVibration.Amplitude);

            // The left hand hits enemy 0 (Stickman A at x -0.4) and the right hand enemy 1
            // (Stickman B at x 0.6).
            Punch("left", _arena.LeftHand, 0);
            Punch("right", _arena.RightHand, 1);

            Console.WriteLine("> press B again");
            _arena.Press(_arena.RightController);
            Console.WriteLine("  aura L=" + Arena.Aura(_arena.LeftHand) + " R=" + Arena.Aura(_arena.RightHand));
            loader.Quit();
        }

        private static void Punch(string side, Transform hand, int index)
        {
            Transform enemy = _arena.Enemies[index].transform;
            ShowEnemy(index);
            Console.WriteLine("> " + side + " fist swings into '" + enemy.name + "'");
            _arena.Swing(hand, Arena.Front(enemy), 6);
            ShowEnemy(index);
            ShowTime();
            // Half a second is about 45 frames, letting whatever the hit started run on before the
            // state is shown again.
            _arena.Play(0.5f);
            Console.WriteLine("> after the freeze");
            ShowTime();
        }

        private static void ShowEnemy(int index)
        {
            Il2CppActiveRagdoll.StickHealth enemy = _arena.Enemies[index];
            Console.WriteLine("  " + enemy.name + ": health=" + enemy.health + " isDead=" + enemy.isDead +
                " torso velocity=" + enemy.GetComponentInChildren<Rigidbody>().velocity);
        }

        private static void ShowTime()
        {
            GameObject flash = GameObject.Find("ParryFlash");
            // A missing ParryFlash object prints alpha 0.00.
            Console.WriteLine("  timeScale=" + Time.timeScale + " HVRTimeManager.enabled=" + _arena.TimeManager.enabled +
                " SlowmoManager.enabled=" + _arena.Slowmo.enabled +
                " flash alpha=" + (flash == null ? 0f : flash.GetComponent<MeshRenderer>().material.color.a).ToString("F2"));
        }
    }
}
