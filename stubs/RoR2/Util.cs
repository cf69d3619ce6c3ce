// Stand-in for the game's luck-weighted rolls, its sounds (a sound bank the host fills; what plays is
// recorded) and its pickup messages in the chat (printed and recorded).
using System;
using System.Collections.Generic;
using UnityEngine;

namespace RoR2
{
    public static class Util
    {
        private static readonly System.Random random = new System.Random();

        // (host) The sound bank's events, and the events played.
        public static readonly HashSet<string> soundBank = new HashSet<string>();
        public static readonly List<string> playedSounds = new List<string>();

        // Rolls 1 + ceil(|luck|) times: with good luck any pass will do, with bad luck all must pass.
        public static bool CheckRoll(float percentChance, CharacterMaster master)
        {
            float luck = master ? master.luck : 0f;
            int rolls = 1 + Mathf.CeilToInt(Mathf.Abs(luck));
            int passed = 0;
            for (int i = 0; i < rolls; i++)
            {
                if (random.NextDouble() * 100.0 < percentChance) passed++;
            }
            return luck > 0f ? passed > 0 : passed == rolls;
        }

        public static uint PlaySound(string soundString, GameObject gameObject)
        {
            if (!soundBank.Contains(soundString)) return 0u;
            playedSounds.Add(soundString);
            return (uint)playedSounds.Count;
        }
    }

    public struct UniquePickup
    {
        public PickupIndex pickupIndex;
    }

    public static class GenericPickupController
    {
        // (host) The pickup messages sent: who, what and how many.
        public static readonly List<(CharacterMaster master, UniquePickup pickup, int count)> pickupMessages = new List<(CharacterMaster, UniquePickup, int)>();

        public static void SendPickupMessage(CharacterMaster master, UniquePickup pickup, int count)
        {
            pickupMessages.Add((master, pickup, count));
            PickupDef def = PickupCatalog.GetPickupDef(pickup.pickupIndex);
            Console.WriteLine($"[Chat] {master.gameObject.name} picked up {Language.GetString(def?.nameToken, "en")} ({count})");
        }
    }
}

namespace RoR2.Audio
{
    public enum NetworkSoundEventIndex { Invalid = -1 }

    public static class NetworkSoundEventCatalog
    {
        internal static readonly List<string> events = new List<string>();

        // (host) Registers a network sound event.
        public static NetworkSoundEventIndex Register(string eventName)
        {
            events.Add(eventName);
            return (NetworkSoundEventIndex)(events.Count - 1);
        }

        public static NetworkSoundEventIndex FindNetworkSoundEventIndex(string eventName) =>
            (NetworkSoundEventIndex)events.IndexOf(eventName);
    }

    public static class EntitySoundManager
    {
        public static void EmitSoundServer(NetworkSoundEventIndex index, UnityEngine.Networking.NetworkIdentity networkIdentity) =>
            Util.playedSounds.Add(NetworkSoundEventCatalog.events[(int)index]);
    }
}
