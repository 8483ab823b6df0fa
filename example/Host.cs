// The start: does the host's part for the two mods (the BepInEx preloader and chainloader, the game
// and its network), then runs frames of game time and prints now and then what a player would see.
//   server PORT TIER [DESTINATION] [SECONDS]    client PORT [SECONDS]
//   options: --no-patcher, --no-behold (as for a user who has not installed them)
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using BepInEx;
using BepInEx.Bootstrap;
using FishNet.Managing;
using HarmonyLib;
using JALTANIX.BeholdCompatibility;
using Mono.Cecil;
using TORTENEX.DLC.JALTANIX.Core;
using UnityEngine;

public static class Host
{
    public const float Step = .02f;

    public static void Main(string[] args)
    {
        var options = args.Where(a => a.StartsWith("--")).ToArray();
        args = args.Except(options).ToArray();
        var server = args[0] == "server";
        var rest = args.Skip(server ? 3 : 2).Select(float.Parse).ToArray();
        var net = Start(server, ushort.Parse(args[1]), server ? int.Parse(args[2]) : 0, server && rest.Length > 0 ? (int)rest[0] : 5,
            !options.Contains("--no-patcher"), !options.Contains("--no-behold"));
        Run(net, rest.Length > (server ? 1 : 0) ? rest.Last() : 30, true);
    }

    public static NetworkManager Start(bool server, ushort port, int tier, int destination, bool patcher = true, bool behold = true)
    {
        // Preloader: the patchers run before the game's assemblies load.
        Paths.PluginPath = behold ? AppContext.BaseDirectory : Directory.CreateTempSubdirectory("plugins").FullName;
        if (patcher)
        {
            Patcher.Initialize();
            foreach (var dll in Patcher.TargetDLLs)
                using (var assembly = AssemblyDefinition.ReadAssembly(Path.Combine(AppContext.BaseDirectory, dll))) Patcher.Patch(assembly);
        }
        Console.WriteLine("Preloader: Behold startup compatibility " + (Harmony.HasAnyPatches("jaltanix.behold.startup.compatibility") ? "installed" : "not installed"));

        // Game: the network, the weapons, and on the server the progression and one player.
        var net = new GameObject("NetworkManager").AddComponent<NetworkManager>();
        if (server) net.ServerManager.StartConnection("127.0.0.1", port);
        else net.ClientManager.StartConnection("127.0.0.1", port);
        foreach (var id in new byte[] { 54, 242, 244, 246 })
        {
            var weapon = new GameObject("Weapon " + id).AddComponent<Weapon>();
            weapon.ID = id;
            weapon.gameObject.SetActive(false);
            GameInfo.Register(id, weapon);
        }
        if (server)
        {
            JaltanixPirateApi.SetProgression(tier, destination);
            var player = new GameObject("Player").AddComponent<Player>();
            player.gameObject.AddComponent<SphereCollider>().radius = 1.5f;
            net.ServerManager.Spawn(player);
            PlayerManager.Players.Add(player);
        }

        // Chainloader: Behold first, then the add-on, each entered and then added as a component.
        if (behold) Load(Assembly.Load("Behold.Pirates").GetType("Behold.Pirates.Plugin", true));
        Load(typeof(TORTENEX.DLC.JALTANIX.BeholdPiratesAddon.Plugin));
        return net;
    }

    static void Load(Type type)
    {
        var info = new PluginInfo { Metadata = type.GetCustomAttribute<BepInPlugin>() };
        Chainloader.PluginInfos[info.Metadata.GUID] = info;
        info.Instance = (BaseUnityPlugin)new GameObject(info.Metadata.Name).AddComponent(type);
    }

    /// <summary>Frames for the given span of game time, at most as fast as the wall clock when paced.</summary>
    public static void Run(NetworkManager net, float seconds, bool paced)
    {
        var clock = Stopwatch.StartNew();
        for (var frame = 1; frame * Step <= seconds; frame++)
        {
            Engine.Frame(Step);
            if (frame % (int)(2.5f / Step) == 0) Console.WriteLine(Status(net));
            var ahead = frame * Step - clock.Elapsed.TotalSeconds;
            if (paced && ahead > 0) Thread.Sleep(TimeSpan.FromSeconds(ahead));
        }
    }

    static string Status(NetworkManager net)
    {
        var player = UnityEngine.Object.FindObjectsByType<Player>(FindObjectsInactive.Exclude).FirstOrDefault();
        var boats = UnityEngine.Object.FindObjectsByType<Boat>(FindObjectsInactive.Exclude);
        var line = string.Format("t={0:F1}s {1}: {2} pirate boat(s)", Time.time, net.IsServerStarted ? "server" : net.IsClientStarted ? "client" : "offline", boats.Length);
        foreach (var boat in boats)
            line += string.Format("; boat #{0} at {1:F0} m, crew [{2}]", boat.ObjectId, player ? Vector3.Distance(boat.VisualBoat.position, player.Transform.position) : 0, Crew(boat));
        return net.IsServerStarted ? line + "; projectiles fired " + ProjectileManager.Fired.Count : line;
    }

    static string Crew(Boat boat)
    {
        return string.Join(", ", boat.GetComponentsInChildren<Behold.Pirates.PirateWeaponVisual>(true).Select(gunner =>
        {
            var lamps = gunner.GetComponentsInChildren<Light>(true);
            var rotor = gunner.GetComponentsInChildren<Transform>(true).First(t => t.name == "Rotor");
            var minigun = gunner.GetComponentsInChildren<AudioSource>(true).Any(a => a.isPlaying);
            return string.Format("weapon {0}, lamp {1}, rotor {2:F0} deg, minigun sound {3}", gunner.Weapon.ID,
                lamps.Length == 0 ? "none" : lamps.Any(l => l.intensity > 0) ? "lit" : "off",
                rotor.localEulerAngles.z, minigun ? "playing" : "off");
        }));
    }
}
