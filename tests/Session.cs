/*
 * Starts a fresh mod for each test, captures its console output, and offers counting and setup
 * helpers; the shared console, Time and scene state is why parallel test runs are turned off.
 */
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
            // Split leaves one more piece than there are matches, so a log holding two 'Parry
            // ready' lines splits into three pieces and returns 2.
            return Log.ToString().Split(text).Length - 1;
        }

        public static Arena Charged()
        {
            Arena arena = Start();
            arena.Load();
            arena.Press(arena.RightController);
            return arena;
        }

        public static float FlashAlpha()
        {
            return GameObject.Find("ParryFlash").GetComponent<MeshRenderer>().material.color.a;
        }
    }
}
