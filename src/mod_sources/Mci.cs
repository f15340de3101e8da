/*
 * Plays sounds through Windows MCI command strings sent to winmm.dll. Open must succeed before
 * Play or Close is used with the same alias. It returns false if the open command fails, and
 * otherwise reports whether setting the volume worked.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace ParryMod
{
    // Sonido por MCI de Windows (winmm.dll): cada wav abierto bajo un alias, con su volumen (0-1000).
    internal static class Mci
    {
        [DllImport("winmm.dll", EntryPoint = "mciSendStringA", CharSet = CharSet.Ansi)]
        private static extern int mciSendString(string command, StringBuilder returnValue, int returnLength, IntPtr callback);

        public static bool Open(string alias, string path, int volume)
        {
            if (Send("open \"" + path + "\" type mpegvideo alias " + alias) != 0) return false;
            return Send("setaudio " + alias + " volume to " + volume) == 0;
        }

        public static void Play(string alias)
        {
            Send("play " + alias + " from 0");
        }

        public static void Close(string alias)
        {
            Send("close " + alias);
        }

        private static int Send(string command)
        {
            // No reply text is wanted, so the buffer is null; the result is the MCI error code, 0
            // on success.
            return mciSendString(command, null, 0, IntPtr.Zero);
        }
    }
}
