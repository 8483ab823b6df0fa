// Stand-in for the game's own assembly (Assembly-CSharp), plain: only the classes and members that
// the mods, the Behold stand-in and the start call. Projectiles are recorded, not flown.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using FishNet.Object;
using FishNet.Object.Synchronizing;
using UnityEngine;

/// <summary>
/// Plain data classes and static registries that the host and the pirate plugin read: GameInfo maps
/// a weapon id to the item registered for it and gives null for an unknown id, PlayerManager holds
/// the player list, and ProjectileManager appends each fired weapon id to Fired, with the shorter
/// overloads passing Time.time on and AddProjectiles calling AddProjectile once per count.
/// </summary>
public sealed class BoatMotor { public float Speed; }

public class Boat : NetworkBehaviour
{
    private List<BoatMotor> _motors = new List<BoatMotor> { new BoatMotor { Speed = 6 }, new BoatMotor { Speed = 9 }, new BoatMotor { Speed = 12 } };
    public Transform VisualBoat { get { return transform; } }
    /// <summary>The game's own client set-up of a boat is not modelled.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnStartClient() { }
}

public sealed class PlayerVitals { public float Health = 100; }
public sealed class PlayerDying { public bool IsDead; }

public class Player : NetworkBehaviour
{
    public PlayerVitals Vitals { get; } = new PlayerVitals();
    public PlayerDying Dying { get; } = new PlayerDying();
    public Transform Transform { get { return transform; } }
}

public static class PlayerManager
{
    public static List<Player> Players { get; } = new List<Player>();
}

public class Item : NetworkBehaviour
{
    private SyncVar<float> _bettingMultiplier = new SyncVar<float>(1);
}

public class Creature : Item
{
    private int _maxHp;
    public int DefaultWorth = 500;
}

public class WeaponInfo
{
    public int ProjectileDamage = 15;
    public float ProjectileSpeed = 120;
}

public class Weapon : Item
{
    public byte ID;
    public WeaponInfo Info = new WeaponInfo();
    public float FireInterval = .2f, Spread = 2, Range = 60, ReloadTime = 2;
    public int MagazineSize = 20;
}

public static class GameInfo
{
    static readonly Dictionary<byte, Item> spawnables = new Dictionary<byte, Item>();
    public static void Register(byte id, Item spawnable) { spawnables[id] = spawnable; }
    public static Item GetSpawnable(byte id) { return spawnables.TryGetValue(id, out var spawnable) ? spawnable : null; }
}

public static class ProjectileManager
{
    /// <summary>The weapon id of each projectile fired, in order.</summary>
    public static readonly List<byte> Fired = new List<byte>();

    /// <summary>Water impact effects are not rendered here.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void HitWater(Vector3 position) { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void AddProjectile(Vector3 origin, Vector3 direction, float speed, int damage, float spread, byte weapon, int owner, bool npc, float time)
    {
        Fired.Add(weapon);
    }

    /// <summary>The older NPC signature, without the firing time.</summary>
    public static void AddProjectile(Vector3 origin, Vector3 direction, float speed, int damage, float spread, byte weapon, int owner, bool npc)
    {
        AddProjectile(origin, direction, speed, damage, spread, weapon, owner, npc, Time.time);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void AddProjectiles(Vector3 origin, Vector3 direction, int count, float speed, int damage, float spread, byte weapon, int owner, float time)
    {
        for (var i = 0; i < count; i++) AddProjectile(origin, direction, speed, damage, spread, weapon, owner, false, time);
    }

    public static void AddProjectiles(Vector3 origin, Vector3 direction, int count, float speed, int damage, float spread, byte weapon, int owner)
    {
        AddProjectiles(origin, direction, count, speed, damage, spread, weapon, owner, Time.time);
    }
}
