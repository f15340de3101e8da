using System;
using System.IO;
using MelonLoader;
using ParryExample;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ParryTests
{
    // Arranca Parry con el cargador stand-in y guarda lo que el mod escribe en el log.
    internal static class Session
    {
        public static StringWriter Log;

        public static Arena Start()
        {
            Log = new StringWriter();
            Console.SetOut(Log);
            return new Arena(new Loader(Path.Combine(AppContext.BaseDirectory, "Parry.dll")));
        }

        public static int Count(string text)
        {
            return Log.ToString().Split(text).Length - 1;
        }

        public static Arena Charged()
        {
            Arena arena = Start();
            arena.Load();
            arena.Press(arena.RightController);
            return arena;
        }

        // Delante del pecho del enemigo, dentro del radio del golpe
        public static Vector3 Front(Component enemy)
        {
            return enemy.transform.position + new Vector3(0.05f, 0.25f, -0.3f);
        }

        public static float Aura(Transform hand)
        {
            return hand.Find("ParryAura").GetComponent<Light>().intensity;
        }

        public static float FlashAlpha()
        {
            return GameObject.Find("ParryFlash").GetComponent<MeshRenderer>().material.color.a;
        }
    }
}
