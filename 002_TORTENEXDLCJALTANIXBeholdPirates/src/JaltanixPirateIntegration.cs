/*
 * Bridges an optional pirate plugin into the JALTANIX core. The BepInEx plugin waits for the
 * pirate plugin to be loaded at exactly version 0.14.1, patched under the compatibility Harmony
 * ID, and holding its settings, boundary and encounter controller. It then installs the
 * integration and ticks it each frame. Settings pins chosen config entries to fixed values and
 * reverts later edits until Shutdown. Rules map a tier to health, weapon pool and firing profiles.
 * Signal drives a light, rotor and looping audio from phase updates that expire after half a
 * second.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using FishNet.Broadcast;
using FishNet.Managing;
using HarmonyLib;
using TORTENEX.DLC.JALTANIX.Core;
using UnityEngine;
namespace TORTENEX.DLC.JALTANIX.BeholdPiratesAddon {
    [BepInPlugin("jaltanix.tortenex.dlc.behold.addon","TORTENEX DLC JALTANIX - Behold Pirates Addon","0.1.3")]
    [BepInDependency("jaltanix.tortenex.dlc",BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("behold.howtofish.pirates",BepInDependency.DependencyFlags.SoftDependency)]
    public sealed class Plugin : BaseUnityPlugin {
        /// <summary>
        /// reported makes the inactive or version warning log only once per plugin lifetime, even
        /// though activation is retried many times.
        /// </summary>
        bool active, reported;
        float nextCheck;
        void Awake(){TryActivate();}
        /// <summary>
        /// Every failure path returns with active still false, so Update keeps retrying.
        /// </summary>
        void TryActivate(){if(!BepInEx.Bootstrap.Chainloader.PluginInfos.TryGetValue("behold.howtofish.pirates",out var info)||!info.Instance||!info.Instance.isActiveAndEnabled){ReportInactive();return;}
            // The version must match exactly, so any other version, newer ones included, keeps the
            // integration off.
            if(info.Metadata.Version != new Version(0,14,1) || !Harmony.HasAnyPatches("jaltanix.behold.startup.compatibility")){if(!reported){reported=true;Logger.LogWarning("Behold 0.14.1 and the addon's startup compatibility patcher are required; pirate integration inactive.");}return;}
            // A missing field or a null value means the pirate plugin is not yet initialized,
            // which is treated like absence.
            var instance = info.Instance; var type=instance.GetType(); foreach(var need in new[]{"_settings","_openSeaBoundary","_pirateEncounterController"}){var field=AccessTools.Field(type,need); if(field==null||field.GetValue(instance)==null){ReportInactive();return;}}
            // If Install returns false, active stays false and the next retry comes two seconds
            // later. If it throws, Shutdown runs first and retries continue the same way.
            try{if(JaltanixPirateIntegration.Install()){active=true;Logger.LogInfo("Optional Behold integration activated after framework initialization");}}catch(Exception ex){JaltanixPirateIntegration.Shutdown();Logger.LogWarning("Optional Behold integration remains disabled: "+ex.Message);}}
        void ReportInactive(){if(!reported){reported=true;Logger.LogInfo("Behold is absent or not initialized; pirate addon inactive. Core JALTANIX is independent.");}}
        /// <summary>
        /// Retries use unscaled time, so they continue while the game's timeScale is zero. Tick
        /// runs only when exactly one NetworkManager exists; with zero or several, nothing happens
        /// that frame.
        /// </summary>
        void Update(){if(!active){if(Time.unscaledTime>=nextCheck){nextCheck=Time.unscaledTime+2f;TryActivate();}return;}if(NetworkManager.Instances.Count==1)JaltanixPirateIntegration.Tick(NetworkManager.Instances[0]);}
        void OnDestroy(){JaltanixPirateIntegration.Shutdown();active=false;}
    }
    internal struct JaltanixPirateState : IBroadcast{internal int Boat; internal int Health; internal byte[] Weapons; internal byte Shooter,Phase; internal Vector3 Aim;}
    internal static class JaltanixPirateSettings {
        /// <summary>
        /// Maps each pinned entry to its forced value. Being present in the map also means a
        /// SettingChanged handler is attached.
        /// </summary>
        static readonly Dictionary<BepInEx.Configuration.ConfigEntryBase,object> enforced=new Dictionary<BepInEx.Configuration.ConfigEntryBase,object>();
        /// <summary>
        /// Each key must name a property holding a ConfigEntryBase. The first unsupported one
        /// throws, and entries enforced before it stay pinned.
        /// </summary>
        internal static void Configure(object config,bool enabled){
            var values=new Dictionary<string,object>{
                {"PiratesEnabled",enabled},{"DistanceBeyondIsland",110f},{"DifficultyMultiplier",0.5f},
                {"MaximumActiveBoats",2},{"BoundaryMarkersEnabled",false}};
            foreach(var value in values){
                var property=AccessTools.Property(config.GetType(),value.Key);
                var entry=property==null?null:property.GetValue(config,null) as BepInEx.Configuration.ConfigEntryBase;
                if(entry==null) throw new InvalidOperationException("Unsupported Behold setting: "+value.Key);
                Enforce(entry,value.Value);
            }
        }
        internal static void ConfigureBoundary(object boundary){
            var field=AccessTools.Field(boundary.GetType(),"_distanceBeyondIsland");
            var entry=field==null?null:field.GetValue(boundary) as BepInEx.Configuration.ConfigEntry<float>;
            if(entry==null) throw new InvalidOperationException("Unsupported Behold boundary distance setting");
            Enforce(entry,110f);
        }
        static void Enforce(BepInEx.Configuration.ConfigEntryBase entry,object value){
            // The handler is attached only the first time an entry is enforced, so later calls
            // just replace the value without stacking handlers.
            if(!enforced.ContainsKey(entry))entry.GetType().GetEvent("SettingChanged").AddEventHandler(entry,new EventHandler(Changed));
            enforced[entry]=value;entry.BoxedValue=value;
        }
        static void Changed(object sender,EventArgs args){
            // The equality check makes the handler do nothing when its own BoxedValue assignment
            // raises SettingChanged again, which ends the recursion.
            if(sender is BepInEx.Configuration.ConfigEntryBase entry && enforced.TryGetValue(entry,out var value) && !Equals(entry.BoxedValue,value))entry.BoxedValue=value;
        }
        /// <summary>
        /// A new delegate over the same static method compares equal to the one that was added, so
        /// RemoveEventHandler detaches it.
        /// </summary>
        internal static void Shutdown(){foreach(var entry in enforced.Keys)entry.GetType().GetEvent("SettingChanged").RemoveEventHandler(entry,new EventHandler(Changed));enforced.Clear();}
    }
    internal static class JaltanixPirateRules {
        /// <summary>
        /// Example: tier 8 gives 3600. Tiers below 7, negatives included, give 1600.
        /// </summary>
        internal static int Health(int tier){return tier>=9?5200:tier>=8?3600:tier>=7?2400:1600;}
        /// <summary>
        /// Example: a baseline of 1000 gives 1500, and 3 gives 4 because the division truncates.
        /// Long arithmetic keeps large baselines from overflowing before the clamp. A baseline of
        /// zero or less gives 0.
        /// </summary>
        internal static int SaleWorth(int baseline){return baseline>0?(int)Math.Min(int.MaxValue,(long)baseline*3/2):0;}
        internal static byte[] Pool(int tier){return tier>=9?new byte[]{246,244}:tier>=8?new byte[]{244,242}:new byte[]{242,54};}
        internal struct FireProfile {internal int Damage,Magazine;internal float Interval,Spread,Range,Prepare,Fire,Recovery,Tracking;internal FireProfile(int damage,int magazine,float interval,float spread,float range,float prepare,float fire,float recovery,float tracking){Damage=damage;Magazine=magazine;Interval=interval;Spread=spread;Range=range;Prepare=prepare;Fire=fire;Recovery=recovery;Tracking=tracking;}}
        /// <summary>
        /// Ids without a case, such as 54 from the lowest pool, get the default profile.
        /// </summary>
        internal static FireProfile Profile(byte id){switch(id){case 242:return new FireProfile(26,12,.15f,3.8f,62,.65f,.9f,1.6f,48);case 244:return new FireProfile(32,24,.13f,4.2f,72,.95f,2.1f,2.7f,32);case 246:return new FireProfile(24,48,.08f,4.8f,78,1.6f,3.2f,4.2f,22);default:return new FireProfile(22,10,.18f,3.4f,58,.55f,.75f,1.5f,52);}}
    }
    internal sealed class JaltanixPirateSignal : MonoBehaviour {
        Light lamp; Transform rotor; AudioSource motor; byte phase; float until;
        /// <summary>
        /// Each call pushes expiry half a second ahead. The light is created on the first call
        /// whatever the weapon is.
        /// </summary>
        internal void Show(byte value,byte weapon){var previous=phase;phase=value;until=Time.time+.5f;
            if(!lamp){var lampObject=new GameObject("JALTANIX firing preparation light");lampObject.transform.SetParent(transform,false);lampObject.transform.localPosition=new Vector3(0,.8f,.25f);lamp=lampObject.AddComponent<Light>();lamp.type=LightType.Point;lamp.range=2;lamp.color=new Color(1,.42f,.08f);lamp.shadows=LightShadows.None;}
            if(weapon!=246)return;
            // The search includes inactive children. If no "Rotor" is found, the search runs again
            // on the next call.
            if(!rotor)rotor=GetComponentsInChildren<Transform>(true).FirstOrDefault(t=>t.name=="Rotor");
            var run=JaltanixPirateApi.MinigunAudio(0);var spin=JaltanixPirateApi.MinigunAudio(1);var stop=JaltanixPirateApi.MinigunAudio(2);
            // Without the looping clip, no audio component is created at all.
            if(!run)return;if(!motor){motor=gameObject.AddComponent<AudioSource>();motor.spatialBlend=1;motor.minDistance=3;motor.maxDistance=90;motor.volume=.32f;motor.loop=true;motor.clip=run;}
            // The spin and stop sounds play only when the phase changes. The motor loop starts
            // again in phases 1 and 2 when a lapse has stopped it.
            if(previous!=phase){if(phase==1){if(spin)motor.PlayOneShot(spin);motor.Play();}else if(phase==3){motor.Stop();if(stop)motor.PlayOneShot(stop);}}
            if(phase!=3&&!motor.isPlaying)motor.Play();}
        void Update(){bool lit=phase==1&&Time.time<until;if(lamp)lamp.intensity=lit?1.3f:0;
            // The rotor spins at 700 degrees per second in phase 1 and 1800 in phase 2, and only
            // while the last Show is still fresh.
            if(rotor&&Time.time<until)if(phase==1||phase==2)rotor.Rotate(0,0,(phase==1?700:1800)*Time.deltaTime,Space.Self);
            // Once Show calls stop for half a second, the motor stops.
            if(motor){motor.pitch=phase==1?.65f:1;if(Time.time>=until&&motor.isPlaying)motor.Stop();}}
    }
}
