/*
 * Drives the pirate add-on against one host that xUnit builds once per collection. Each test moves
 * the stub clock with Engine.Frame and calls the encounter controller directly, then reads boats,
 * patches and settings back. Dispose runs after every test and removes all active boats, so boat
 * caps and registrations start empty, although clocks, tiers and cooldowns carry over between
 * tests. ProcessTests start example.dll as separate processes and check the lines they print.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Behold.Pirates;
using BepInEx.Bootstrap;
using FishNet.Managing;
using FishNet.Object.Synchronizing;
using FishNet.Serializing;
using HarmonyLib;
using JALTANIX.BeholdCompatibility;
using TORTENEX.DLC.JALTANIX.Core;
using UnityEngine;
using Xunit;
using AddonPlugin = TORTENEX.DLC.JALTANIX.BeholdPiratesAddon.Plugin;
using State = TORTENEX.DLC.JALTANIX.BeholdPiratesAddon.JaltanixPirateState;

namespace TORTENEX.DLC.JALTANIX.BeholdPiratesAddon
{
    /// <summary>The add-on's broadcast as it goes over the wire, so that a test can send what a faulty server would.</summary>
    public struct JaltanixPirateState : FishNet.Broadcast.IBroadcast { public int Boat, Health; public byte Phase; public byte[] Weapons; }
}

/// <summary>
/// Every class marked Collection("host") shares one HostFixture, and xUnit runs their tests one at
/// a time rather than in parallel.
/// </summary>
[CollectionDefinition("host")]
public class HostCollection : ICollectionFixture<HostFixture> { }

/// <summary>One server started by the start, for the whole collection; the tests ask for encounters themselves.</summary>
public sealed class HostFixture
{
    /// <summary>
    /// Field initialisers run before the constructor body, so the port is chosen before the host
    /// starts on it.
    /// </summary>
    public readonly ushort Port = JobTests.FreePort();
    public readonly NetworkManager Net;
    public readonly Player Player;
    public readonly PirateEncounterController Encounter;
    public HostFixture()
    {
        Net = Host.Start(true, Port, 9, 5);
        Player = PlayerManager.Players.Single();
        Encounter = UnityEngine.Object.FindObjectsByType<PirateEncounterController>(FindObjectsInactive.Exclude).Single();
        // Engine.Frame only updates behaviours that are active and enabled, so with this off,
        // pirates appear only when a test asks for them.
        Encounter.enabled = false;
        Engine.Frame(Host.Step);
    }
}

[Collection("host")]
public sealed class JobTests : IDisposable
{
    const string Integration = "jaltanix.pirates.integration", Behold = "behold.howtofish.pirates";
    readonly HostFixture host;
    public JobTests(HostFixture host) { this.host = host; }

    /// <summary>
    /// xUnit makes a new instance per test and disposes it afterwards; Cleanup also calls this
    /// directly to clear boats mid-test.
    /// </summary>
    public void Dispose() { foreach (var boat in Boats()) UnityEngine.Object.Destroy(boat.gameObject); }

    public static ushort FreePort()
    {
        // Port 0 lets the system pick a free UDP port; the socket closes before returning,
        // releasing it for the caller.
        using (var socket = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0))) return (ushort)((IPEndPoint)socket.Client.LocalEndPoint).Port;
    }
    static Boat[] Boats() { return UnityEngine.Object.FindObjectsByType<Boat>(FindObjectsInactive.Exclude); }
    static void Tier(int tier) { JaltanixPirateApi.SetProgression(tier, 5); }
    /// <summary>
    /// Single throws unless exactly one weapon visual exists, counting inactive children too.
    /// </summary>
    static byte WeaponOf(Boat boat) { return boat.GetComponentsInChildren<PirateWeaponVisual>(true).Single().Weapon.ID; }
    static float Distance(Boat boat) { return Vector3.Distance(boat.VisualBoat.position, Vector3.zero); }
    Boat SpawnAt(Vector3 point, PirateSpawnRequest request = null)
    {
        // The template stays inactive, so Frame never updates it and Boats() never returns it.
        var template = new GameObject("template").AddComponent<Boat>();
        template.gameObject.SetActive(false);
        // A caller that passes its own request can read afterwards what the spawn filled into it.
        return host.Encounter.SpawnPirateBoatAt(template, request ?? new PirateSpawnRequest(), point);
    }

    [Fact]
    public void Patcher_InstallsItsPrefixOnce()
    {
        // Initialize has already run once in the host, so a single prefix shows that this repeat
        // call adds nothing.
        Patcher.Initialize();
        var patches = Harmony.GetPatchInfo(AccessTools.Method(typeof(PatchClassProcessor), "Patch", Type.EmptyTypes));
        Assert.Equal("jaltanix.behold.startup.compatibility", Assert.Single(patches.Prefixes).owner);
    }

    [Fact]
    public void Patcher_DropsOnlyTheWaterImpactPatch()
    {
        // A null patch info means that no owner patches HitWater at all.
        Assert.Null(Harmony.GetPatchInfo(AccessTools.Method(typeof(ProjectileManager), "HitWater")));
        Assert.Contains(Behold, Harmony.GetPatchInfo(AccessTools.Method(typeof(Boat), "OnStartClient")).Owners);
    }

    [Fact]
    public void Patcher_RetargetsProjectilePatchesToTheNineParameterOverloads()
    {
        foreach (var method in typeof(ProjectileManager).GetMethods().Where(m => m.Name.StartsWith("AddProjectile")))
            Assert.Equal(method.GetParameters().Length == 9, Harmony.GetPatchInfo(method)?.Owners.Contains(Behold) == true);
    }

    [Fact]
    public void Addon_ShutsDownAndRetriesActivationUntilBeholdIsThere()
    {
        var behold = Chainloader.PluginInfos[Behold];
        var boats = behold.Instance.Config.Bind("Pirates", "MaximumActiveBoats", 3);
        // Shutting the add-on down must remove its patches and stop forcing the boat cap, so the 4
        // set next survives.
        UnityEngine.Object.Destroy(Chainloader.PluginInfos["jaltanix.tortenex.dlc.behold.addon"].Instance.gameObject);
        boats.Value = 4;
        Assert.Equal((false, 4), (Harmony.HasAnyPatches(Integration), boats.Value));
        Chainloader.PluginInfos.Remove(Behold);
        // A fresh add-on starts while Behold is missing from the plugin list.
        Chainloader.PluginInfos["jaltanix.tortenex.dlc.behold.addon"].Instance = new GameObject("add-on").AddComponent<AddonPlugin>();
        Engine.Frame(Host.Step);
        Assert.False(Harmony.HasAnyPatches(Integration));
        Chainloader.PluginInfos[Behold] = behold;
        // Once Behold is back, a two-second frame must bring the patches back and force the cap
        // down to 2 again.
        Engine.Frame(2);
        Assert.Equal((true, 2), (Harmony.HasAnyPatches(Integration), boats.Value));
    }

    [Fact]
    public void Addon_EnforcesAndHoldsBeholdSettings()
    {
        var config = Chainloader.PluginInfos[Behold].Instance.Config;
        var settings = new OpenSeaConfig(config);
        settings.MaximumActiveBoats.Value = 5;
        settings.DistanceBeyondIsland.Value = 300;
        settings.PiratesEnabled.Value = false;
        config.Bind("General", "StreamMode", false).Value = true;
        // The add-on forces these values: pirates on, 110 units beyond the island, multiplier .5,
        // two boats, no markers and no stream mode, whatever was set before.
        Assert.Equal((true, 110f, .5f, 2, false, false), (settings.PiratesEnabled.Value, settings.DistanceBeyondIsland.Value,
            settings.DifficultyMultiplier.Value, settings.MaximumActiveBoats.Value, settings.BoundaryMarkersEnabled.Value, settings.StreamModeEnabled));
    }

    /// <summary>
    /// Each row gives the tier, the two weapon IDs allowed, the crew health and the cooldown in
    /// seconds; for example, tier 8 gives weapon 244 or 242, 3600 HP and 180 s.
    /// </summary>
    [Theory]
    [InlineData(6, 242, 54, 1600, 210)]
    [InlineData(7, 242, 54, 2400, 210)]
    [InlineData(8, 244, 242, 3600, 180)]
    [InlineData(9, 246, 244, 5200, 150)]
    public void Encounter_TierGivesPoolHealthSaleWorthAndCooldown(int tier, byte first, byte second, int health, float cooldown)
    {
        Tier(tier);
        // 211 seconds is more than the longest cooldown (210), so no earlier spawn can still block
        // this one.
        Engine.Frame(211);
        Assert.True(host.Encounter.TrySpawnPirates(host.Player));
        var boat = Boats().Single();
        var crew = boat.GetComponentsInChildren<PirateCrewHealth>(true).Single();
        var creature = crew.GetComponent<Creature>();
        // The betting multiplier is a private SyncVar, so it is read through reflection.
        var multiplier = ((SyncVar<float>)AccessTools.Field(typeof(Item), "_bettingMultiplier").GetValue(creature)).Value;
        Assert.Contains(WeaponOf(boat), new[] { first, second });
        Assert.Equal((health, health), (crew.MaxHealth, (int)AccessTools.Field(typeof(Creature), "_maxHp").GetValue(creature)));
        // The sale worth, multiplier times default worth, must equal 1.5 times the base worth for
        // destination 5, to two decimal places.
        Assert.Equal(JaltanixPirateApi.DestinationBaseWorth(5) * 1.5f, multiplier * creature.DefaultWorth, 2);
        UnityEngine.Object.Destroy(boat.gameObject);
        // Counted from the destroy: at cooldown − 1 seconds (149 for tier 9) a spawn is refused,
        // and two seconds later (151) it is allowed.
        Engine.Frame(cooldown - 1);
        Assert.False(host.Encounter.TrySpawnPirates(host.Player));
        Engine.Frame(2);
        Assert.True(host.Encounter.TrySpawnPirates(host.Player));
    }

    [Fact]
    public void Encounter_GateNearbyRefusalMotorAndBoatCap()
    {
        Tier(5);
        Engine.Frame(211);
        // Tier 5 is below the gate, so no spawn happens even with the cooldown long over.
        Assert.False(host.Encounter.TrySpawnPirates(host.Player));
        Tier(8);
        var request = new PirateSpawnRequest();
        // A point 109 units from the origin is refused and one at 111 is accepted, so the limit
        // lies between them.
        Assert.Null(SpawnAt(new Vector3(0, 0, 109), request));
        Assert.NotNull(SpawnAt(new Vector3(0, 0, 111), request));
        Assert.Contains(request.Weapons.Single().VisualSource.ID, new byte[] { 244, 242 });
        Assert.Equal(JaltanixPirateApi.PirateMotorIndex(3, 8), request.MotorIndex);
        // A further spawn 39 units from the boat at 111 is refused.
        Assert.Null(SpawnAt(new Vector3(0, 0, 150)));
    }

    [Fact]
    public void Definitions_TakeTheWeaponProfile()
    {
        var minigun = PirateWeaponDefinition.FromWeapon((Weapon)GameInfo.GetSpawnable(246));
        // The definition takes these values from weapon 246, while its visual source keeps its own
        // damage of 15.
        Assert.Equal((24, .08f, 4.8f, 78f, 48, 4.2f, 4.2f), (minigun.Projectile.ProjectileDamage, minigun.FireInterval, minigun.Spread,
            minigun.AttackRange, minigun.MagazineSize, minigun.ReloadDuration, minigun.EmptyReloadDuration));
        Assert.Equal(15, minigun.VisualSource.Info.ProjectileDamage);
        // A bare Weapon yields a fire interval of .2 seconds.
        Assert.Equal(.2f, PirateWeaponDefinition.FromWeapon(new GameObject("other").AddComponent<Weapon>()).FireInterval);
    }

    [Fact]
    public void Chase_DropsTargetsBeyond260UnitsAndAfter180Seconds()
    {
        Tier(9);
        var boat = SpawnAt(new Vector3(0, 0, 270));
        Engine.Frame(Host.Step);
        // At 270 units, beyond 260, the boat does not move during the frame.
        Assert.Equal(270, Distance(boat));
        boat.VisualBoat.position = new Vector3(0, 0, 250);
        Engine.Frame(Host.Step);
        // At 250 units it chases and closes in within one step.
        Assert.True(Distance(boat) < 250);
        // After 181 s the chase has expired, so even at 100 units the boat stays where it is.
        Engine.Frame(181);
        boat.VisualBoat.position = new Vector3(0, 0, 100);
        Engine.Frame(Host.Step);
        Assert.Equal(100, Distance(boat));
    }

    [Theory]
    [InlineData(0, false)]
    [InlineData(70, false)]
    [InlineData(0, true)]
    public void Aim_PreparesTurnsWithinFourteenDegreesAndNeedsALineOfSight(float off, bool blocked)
    {
        Tier(9);
        // The hull faces +z; the player at the origin lies `off` degrees aside.
        var boat = SpawnAt(new Vector3(0, 0, -120));
        // Puts the boat 50 units from the origin, turned `off` degrees from −z; for off = 70 that
        // is about (−47, 0, −17).
        boat.VisualBoat.position = new Vector3(-(float)Math.Sin(off * Mathf.Deg2Rad), 0, -(float)Math.Cos(off * Mathf.Deg2Rad)) * 50;
        var rock = new GameObject("rock").AddComponent<SphereCollider>();
        // When blocked, a rock of radius 3 sits halfway, 25 units along the line of fire;
        // otherwise it is 100 units below.
        rock.transform.position = blocked ? boat.VisualBoat.position / 2 : new Vector3(0, -100, 0);
        rock.radius = 3;
        var minigun = WeaponOf(boat) == 246;
        // Per weapon: preparation seconds, firing window seconds and tracking speed in degrees per
        // second.
        float prepare = minigun ? 1.6f : .95f, fire = minigun ? 3.2f : 2.1f, tracking = minigun ? 22 : 32;
        float start = Time.time, first = 0, fired = ProjectileManager.Fired.Count;
        while (Time.time < start + prepare + fire)
        {
            Engine.Frame(Host.Step);
            // Records the time of the first new projectile; it stays 0 if none is fired.
            if (first == 0 && ProjectileManager.Fired.Count > fired) first = Time.time - start;
        }
        UnityEngine.Object.Destroy(rock.gameObject);
        // Beyond 14° the crew must first turn; for example, off 70 with weapon 244 gives 56 / 32 =
        // 1.75 s, which beats .95 s of preparation. A blocked line means no shot, so 0 is
        // expected.
        var expected = blocked ? 0 : Math.Max(prepare, (off - 14) / tracking);
        Assert.InRange(first, expected - .2f, expected + .1f);
        // Even when it does not fire, the crew must aim within 3 units of the origin.
        Assert.InRange(Vector3.Distance(boat.GetComponentsInChildren<PirateCrewAnimator>(true).Single().AimTarget, Vector3.zero), 0, 3);
    }

    [Fact]
    public async Task Client_KeepsOnlyValidLoadoutsAndThoseForBoatsSpawnedLater_AndPresentsAim()
    {
        // Writes a State field by field, with a zero byte and a zero vector in the slots the
        // struct lacks, so that faulty loadouts can be sent.
        GenericWriter<State>.SetWrite((w, state) =>
        {
            w.WriteInt32(state.Boat); w.WriteInt32(state.Health); w.WriteUInt8Unpacked(0); w.WriteUInt8Unpacked(state.Phase); w.WriteVector3(Vector3.zero);
            w.WriteUInt8Unpacked((byte)state.Weapons.Length); foreach (var id in state.Weapons) w.WriteUInt8Unpacked(id);
        });
        var client = ProcessTests.Example("client", host.Port.ToString(), "8");
        // Steps the host for up to 500 frames until the client has connected.
        for (var frame = 0; frame < 500 && host.Net.ServerManager.Clients.Count == 0; frame++) Host.Run(host.Net, Host.Step, true);
        var boats = Enumerable.Range(0, 5).Select(i => new GameObject("boat").AddComponent<Boat>()).ToArray();
        foreach (var boat in boats.Take(4)) host.Net.ServerManager.Spawn(boat);
        var loadouts = new[] { new byte[] { 7 }, new byte[] { 246 }, new byte[] { 246, 244, 242 }, new byte[] { 244 }, new byte[] { 246 } };
        // For i = 0 to 4 this addresses boats[3].ObjectId − 3 up to + 1, read at the end as boats
        // 0 to 4. The bad cases are unknown weapon 7, health 5201 over the 5200 maximum and three
        // weapons. Only boat 3 gets a valid loadout; boat 4's state arrives before that boat is
        // spawned.
        for (var i = 0; i < 5; i++)
            host.Net.ServerManager.Broadcast(new State { Boat = boats[3].ObjectId + i - 3, Health = i == 1 ? 5201 : 1600, Phase = 255, Weapons = loadouts[i] });
        Host.Run(host.Net, 1, true);
        host.Net.ServerManager.Spawn(boats[4]);
        // Seventy broadcasts at 0.1 s each give about seven seconds of phase 1 on the late boat.
        for (var i = 0; i < 70; i++)
        {
            host.Net.ServerManager.Broadcast(new State { Boat = boats[4].ObjectId, Phase = 1, Weapons = new byte[] { 246 } });
            Host.Run(host.Net, .1f, true);
        }
        var lines = await client;
        // Exactly one loadout must be reported as dropped.
        Assert.Single(lines, l => l.Contains("Dropped a"));
        // Takes the client's last two report lines and maps each "#id" to its crew text.
        var crews = lines.Where(l => l.Contains("client:")).Reverse().Take(2).Select(line => Regex.Matches(line, @"#(\d+) at \d+ m, crew \[([^\]]*)")
            .ToDictionary(m => int.Parse(m.Groups[1].Value), m => m.Groups[2].Value)).ToArray();
        // Only boat 3's valid loadout is kept; the three rejected ones show an empty crew.
        Assert.Equal(new[] { "", "", "", "weapon 244" }, boats.Take(4).Select(b => crews[0][b.ObjectId].Split(',')[0]));
        Assert.All(crews, crew => Assert.Matches("^weapon 246, lamp lit, rotor \\d+ deg, minigun sound playing$", crew[boats[4].ObjectId]));
        // The two reports differ, which with the matched format means the rotor angle has moved.
        Assert.NotEqual(crews[0][boats[4].ObjectId], crews[1][boats[4].ObjectId]);
    }

    [Fact]
    public void Cleanup_RemovedBoatsAndEndedSessionsAreForgotten()
    {
        Tier(8);
        var boat = SpawnAt(new Vector3(0, 0, 120));
        // While the boat at 120 is registered, another spawn 10 units away is refused; once it is
        // unregistered, the same spawn succeeds.
        Assert.Null(SpawnAt(new Vector3(0, 0, 130)));
        PirateBoatSupport.UnregisterServerPirate(boat);
        Assert.NotNull(SpawnAt(new Vector3(0, 0, 130)));
        Dispose();
        Engine.Frame(211);
        Assert.True(host.Encounter.TrySpawnPirates(host.Player));
        Dispose();
        // The spawn just made starts a cooldown, so right after clearing the boats a new spawn is
        // refused.
        Assert.False(host.Encounter.TrySpawnPirates(host.Player));
        host.Net.ServerManager.StopConnection();
        Engine.Frame(Host.Step);
        host.Net.ServerManager.StartConnection("127.0.0.1", host.Port);
        // Restarting the server ends the session, which forgets that cooldown.
        Assert.True(host.Encounter.TrySpawnPirates(host.Player));
    }
}

/// <summary>What needs a fresh process: the start run as a child, on a free loopback port.</summary>
public sealed class ProcessTests
{
    internal static Task<string[]> Example(params string[] args)
    {
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "example.dll"));
        foreach (var arg in args) start.ArgumentList.Add(arg);
        var process = Process.Start(start);
        // Reading stdout to the end before WaitForExit keeps a full pipe from stalling the child
        // process.
        return process.StandardOutput.ReadToEndAsync().ContinueWith(output => { process.WaitForExit(); return output.Result.Split('\n'); });
    }

    [Fact]
    public async Task WithoutBeholdOrThePatcher_TheAddonStaysInactive()
    {
        var withoutBehold = Example("server", JobTests.FreePort().ToString(), "9", "5", "1", "--no-behold");
        // Both servers run at the same time; the first is awaited only after the second has
        // finished.
        var noPatcher = await Example("server", JobTests.FreePort().ToString(), "9", "5", "1", "--no-patcher");
        var noBehold = await withoutBehold;
        Assert.Contains(noBehold, l => l.Contains("startup compatibility not installed"));
        Assert.Contains(noBehold, l => l.Contains("pirate addon inactive"));
        Assert.Contains(noPatcher, l => l.Contains("patcher are required; pirate integration inactive"));
    }

    [Fact]
    public async Task Client_ShowsTheServersBoatWithItsLoadoutAndAim()
    {
        var port = JobTests.FreePort().ToString();
        var server = Example("server", port, "9", "5", "16");
        var client = (await Example("client", port, "15")).Where(l => l.Contains("client: 1 pirate boat")).ToArray();
        // Whichever weapon the server last reported, 246 or 244, must appear on the client too.
        var weapon = (await server).Last(l => l.Contains("weapon 24"));
        Assert.Contains(client, l => l.Contains(weapon.Contains("weapon 246") ? "weapon 246" : "weapon 244"));
        Assert.Contains(client, l => l.Contains("lamp lit") || l.Contains("lamp off"));
    }
}
