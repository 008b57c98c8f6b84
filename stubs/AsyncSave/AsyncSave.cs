// Stand-in for the AsyncSave mod (assembly AsyncSave), which Clan Wars looks up by assembly name
// (src/Client/WagerTransfers.cs), written from that lookup: AsyncSave.Profile.ProfileSave with its static DrainToDisk()
// and ForceSync, and AsyncSave.Profile.SaveIo with its static Busy. Its plain part: a character save
// (PlayerProfile.Save) is taken off the game thread: the profile's bytes are copied and written by a background worker,
// one save after another, unless ForceSync is set; DrainToDisk waits until every queued save is on disk.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;
using BepInEx;
using HarmonyLib;

namespace AsyncSave
{
    [BepInPlugin("org.bepinex.plugins.asyncsave", "AsyncSave", "1.0.0")]
    public class AsyncSavePlugin : BaseUnityPlugin
    {
        private Harmony _harmony;

        private void Awake()
        {
            _harmony = new Harmony(Info.Metadata.GUID);
            _harmony.PatchAll(typeof(AsyncSavePlugin).Assembly);
        }

        private void OnDestroy()
        {
            Profile.ProfileSave.DrainToDisk();
            _harmony?.UnpatchAll(_harmony.Id);
        }
    }
}

namespace AsyncSave.Profile
{
    public static class SaveIo
    {
        private static int _writing;
        // A background write is queued or running.
        public static bool Busy => Volatile.Read(ref _writing) > 0;
        // How long a background write takes (a slow disk), in milliseconds.
        public static int WriteMilliseconds = 200;
        internal static void Begin() => Interlocked.Increment(ref _writing);
        internal static void End() => Interlocked.Decrement(ref _writing);
    }

    public static class ProfileSave
    {
        public static bool ForceSync;
        // What the saver did, in order: "queued", "written", "drained", "sync".
        public static readonly List<string> Journal = new List<string>();
        private static readonly object Lock = new object();
        private static readonly Queue<PlayerProfile> Queue = new Queue<PlayerProfile>();
        private static Thread _worker;

        internal static void Enqueue(PlayerProfile copy)
        {
            lock (Lock)
            {
                SaveIo.Begin();
                Queue.Enqueue(copy);
                Note("queued");
                if (_worker == null) { _worker = new Thread(Work) { IsBackground = true, Name = "AsyncSave" }; _worker.Start(); }
                Monitor.PulseAll(Lock);
            }
        }

        private static void Work()
        {
            while (true)
            {
                PlayerProfile next;
                lock (Lock)
                {
                    while (Queue.Count == 0) Monitor.Wait(Lock);
                    next = Queue.Peek();
                }
                Thread.Sleep(SaveIo.WriteMilliseconds);
                Saving.Write(next);
                lock (Lock)
                {
                    Queue.Dequeue();
                    SaveIo.End();
                    Note("written");
                    Monitor.PulseAll(Lock);
                }
            }
        }

        // Waits until every queued save is on disk.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void DrainToDisk()
        {
            lock (Lock)
            {
                while (Queue.Count > 0) Monitor.Wait(Lock);
                Note("drained");
            }
        }

        private static readonly BepInEx.Logging.ManualLogSource Logger = new BepInEx.Logging.ManualLogSource("AsyncSave");

        internal static void Note(string what)
        {
            lock (Journal) Journal.Add(what);
            Logger.LogInfo("character save " + what);
        }
    }

    // PlayerProfile.Save goes to the background worker with a copy of the profile, unless ForceSync is set.
    [HarmonyPatch(typeof(PlayerProfile), nameof(PlayerProfile.Save))]
    internal static class Saving
    {
        [System.ThreadStatic] private static bool _writing;

        private static bool Prefix(PlayerProfile __instance, ref bool __result)
        {
            if (_writing) return true;
            if (ProfileSave.ForceSync) { ProfileSave.Note("sync"); return true; }
            ProfileSave.Enqueue((PlayerProfile)AccessTools.Method(typeof(object), "MemberwiseClone").Invoke(__instance, null));
            __result = true;
            return false;
        }

        internal static void Write(PlayerProfile copy)
        {
            _writing = true;
            try { copy.Save(); } finally { _writing = false; }
        }
    }
}
