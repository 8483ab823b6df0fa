// Stand-in for the TORTENEX DLC JALTANIX core plugin, plain: the pirate API that the add-on calls,
// with the progression that the start sets. The minigun clips are blank placeholders.
using System;
using UnityEngine;

namespace TORTENEX.DLC.JALTANIX.Core
{
    public static class JaltanixPirateApi
    {
        static readonly AudioClip[] minigun = { Clip("run"), Clip("spin-up"), Clip("stop") };
        static int progression, destination;
        static AudioClip Clip(string name) { return AudioClip.Create("JALTANIX minigun " + name, 44100, 1, 44100, false); }

        /// <summary>Stand-in only: the progression that the core plugin keeps for the save.</summary>
        public static void SetProgression(int tier, int destinationTier) { progression = tier; destination = destinationTier; }
        public static int GetProgressionTier() { return progression; }
        public static int GetDestinationTier() { return destination; }
        public static int DestinationBaseWorth(int tier) { return tier > 0 ? 400 * tier : 0; }
        /// <summary>From tier 6 on, a quarter of the motors more for each tier, capped at the fastest.</summary>
        public static int PirateMotorIndex(int motorCount, int tier) { return Math.Max(0, Math.Min(motorCount - 1, (tier - 6) * motorCount / 4)); }
        public static void ConfigurePirateBoat(Boat boat, int tier) { boat.name = "JALTANIX T" + tier + " pirate boat"; }
        /// <summary>0 is the run loop, 1 the spin-up and 2 the stop; any other index has none.</summary>
        public static AudioClip MinigunAudio(int index) { return index >= 0 && index < minigun.Length ? minigun[index] : null; }
    }
}
