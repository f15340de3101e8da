// Stand-in de MelonLoader: los atributos y la clase base del mod, su logger, sus corrutinas,
// y la parte del cargador que dentro del juego crea el mod y lo llama en cada frame.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace MelonLoader
{
    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class MelonInfoAttribute : Attribute
    {
        public MelonInfoAttribute(Type type, string name, string version, string author)
        {
            SystemType = type; Name = name;
        }

        public Type SystemType { get; }
        public string Name { get; }
    }

    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class MelonGameAttribute : Attribute
    {
        public MelonGameAttribute(string developer, string name)
        {
        }
    }

    public static class MelonLogger
    {
        public sealed class Instance
        {
            private readonly string _name;

            public Instance(string name)
            {
                _name = name;
            }

            public void Msg(string text) => Console.WriteLine("[" + _name + "] " + text);

            public void Warning(string text) => Console.WriteLine("[" + _name + "] [WARNING] " + text);
        }
    }

    public abstract class MelonMod
    {
        public MelonLogger.Instance LoggerInstance { get; internal set; }

        public virtual void OnInitializeMelon() { }
        public virtual void OnSceneWasLoaded(int buildIndex, string sceneName) { }
        public virtual void OnUpdate() { }
        public virtual void OnLateUpdate() { }
        public virtual void OnGUI() { }
        public virtual void OnApplicationQuit() { }
    }

    public static class MelonCoroutines
    {
        private static readonly List<IEnumerator> _running = new List<IEnumerator>();

        // Como StartCoroutine de Unity: corre hasta su primer yield en el acto
        public static object Start(IEnumerator routine)
        {
            if (routine.MoveNext()) _running.Add(routine);
            return routine;
        }

        internal static List<IEnumerator> Running() => _running.ToList();

        // Un paso a cada una de las que esperaban desde el frame anterior (yield return null)
        internal static void Step(List<IEnumerator> waiting)
        {
            foreach (IEnumerator routine in waiting)
            {
                if (!routine.MoveNext()) _running.Remove(routine);
            }
        }

        internal static void Clear() => _running.Clear();
    }

    // El cargador dentro del juego: crea el mod que nombra el MelonInfo de su ensamblado y lo llama.
    public sealed class Loader
    {
        public Loader(string modPath)
        {
            UnloadScene();
            MelonCoroutines.Clear();
            Time.timeScale = 1f;
            Time.unscaledTime = 0f;
            MelonInfoAttribute info = Assembly.LoadFrom(modPath).GetCustomAttribute<MelonInfoAttribute>();
            Mod = (MelonMod)Activator.CreateInstance(info.SystemType);
            Mod.LoggerInstance = new MelonLogger.Instance(info.Name);
            Mod.OnInitializeMelon();
        }

        public MelonMod Mod { get; }

        // Descarga la escena anterior, deja que el llamador arme la nueva y avisa al mod
        public void LoadScene(int buildIndex, string sceneName, Action build = null)
        {
            UnloadScene();
            build?.Invoke();
            Mod.OnSceneWasLoaded(buildIndex, sceneName);
        }

        public void Frame(float seconds)
        {
            Time.unscaledDeltaTime = seconds;
            Time.unscaledTime += seconds;
            List<IEnumerator> waiting = MelonCoroutines.Running();
            Mod.OnUpdate();
            MelonCoroutines.Step(waiting);
            Mod.OnLateUpdate();
            Mod.OnGUI();
        }

        public void Quit() => Mod.OnApplicationQuit();

        private static void UnloadScene()
        {
            foreach (GameObject go in GameObject.Scene.ToList()) UnityEngine.Object.Destroy(go);
        }
    }
}
