// Stand-in for the Behold Pirates 0.14.1 plugin (Behold.Pirates), a small working replacement written
// from its callers: the types and members that the compatibility patcher and the add-on hook, and the
// plain flow that makes the game call them (encounters, spawns, crews, chase and fire).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using FishNet;
using HarmonyLib;
using UnityEngine;

namespace Behold.Pirates
{
    /// <summary>
    /// Runs pirate encounters on the server. Plugin.Awake keeps itself in a static field behind
    /// Settings and Boundary, binds the config, adds a PirateEncounterController and applies all
    /// Harmony patch classes below. Each frame while the server runs and pirates are enabled, the
    /// controller tries a spawn per living player until the non-destroyed boats in
    /// PirateBoatSupport.PirateWeapons reach MaximumActiveBoats, placing the boat past the open-sea
    /// boundary with one random registered weapon of ids 54 and 242. Spawning registers the boat's
    /// weapons, adds one gunner child per weapon whose crew health adds a Creature, and a
    /// PirateBoatController that steers at the nearest living player, fires NPC projectiles and
    /// unregisters the boat when destroyed.
    /// </summary>
    [BepInPlugin("behold.howtofish.pirates", "Behold Pirates", PluginVersion)]
    public class Plugin : BaseUnityPlugin
    {
        public const string PluginVersion = "0.14.1";
        static Plugin instance;
        private OpenSeaConfig _settings;
        private OpenSeaBoundary _openSeaBoundary;
        private PirateEncounterController _pirateEncounterController;
        internal static OpenSeaConfig Settings { get { return instance._settings; } }
        internal static OpenSeaBoundary Boundary { get { return instance._openSeaBoundary; } }
        void Awake()
        {
            instance = this;
            _settings = new OpenSeaConfig(Config);
            _openSeaBoundary = new OpenSeaBoundary(Config);
            _pirateEncounterController = gameObject.AddComponent<PirateEncounterController>();
            new Harmony("behold.howtofish.pirates").PatchAll();
        }
    }

    public class OpenSeaConfig
    {
        private readonly ConfigEntry<bool> _streamMode;
        [MethodImpl(MethodImplOptions.NoInlining)]
        public OpenSeaConfig(ConfigFile config)
        {
            PiratesEnabled = config.Bind("Pirates", "Enabled", true);
            DifficultyMultiplier = config.Bind("Pirates", "DifficultyMultiplier", 1f);
            MaximumActiveBoats = config.Bind("Pirates", "MaximumActiveBoats", 3);
            DistanceBeyondIsland = config.Bind("Open sea", "DistanceBeyondIsland", 250f);
            BoundaryMarkersEnabled = config.Bind("Open sea", "BoundaryMarkers", true);
            _streamMode = config.Bind("General", "StreamMode", false);
        }
        public ConfigEntry<bool> PiratesEnabled { get; }
        public ConfigEntry<float> DistanceBeyondIsland { get; }
        public ConfigEntry<float> DifficultyMultiplier { get; }
        public ConfigEntry<int> MaximumActiveBoats { get; }
        public ConfigEntry<bool> BoundaryMarkersEnabled { get; }
        public bool StreamModeEnabled { [MethodImpl(MethodImplOptions.NoInlining)] get { return _streamMode.Value; } }
    }

    public class OpenSeaBoundary
    {
        private readonly ConfigEntry<float> _distanceBeyondIsland;
        public OpenSeaBoundary(ConfigFile config) { _distanceBeyondIsland = config.Bind("Open sea", "DistanceBeyondIsland", 250f); }
        /// <summary>A point ten units past the open-sea boundary around a player, in a random direction.</summary>
        public Vector3 SpawnPoint(Vector3 player)
        {
            var angle = UnityEngine.Random.value * 2 * Math.PI;
            return player + new Vector3((float)Math.Sin(angle), 0, (float)Math.Cos(angle)) * (_distanceBeyondIsland.Value + 10);
        }
    }

    public class PirateWeaponDefinition
    {
        public Weapon VisualSource { get; private set; }
        public WeaponInfo Projectile { get; private set; }
        public float FireInterval { get; private set; }
        public float Spread { get; private set; }
        public float AttackRange { get; private set; }
        public float ReloadDuration { get; private set; }
        public float EmptyReloadDuration { get; private set; }
        public int MagazineSize { get; private set; }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static PirateWeaponDefinition FromWeapon(Weapon weapon)
        {
            return new PirateWeaponDefinition
            {
                VisualSource = weapon,
                Projectile = new WeaponInfo { ProjectileDamage = weapon.Info.ProjectileDamage, ProjectileSpeed = weapon.Info.ProjectileSpeed },
                FireInterval = weapon.FireInterval, Spread = weapon.Spread, AttackRange = weapon.Range,
                ReloadDuration = weapon.ReloadTime, EmptyReloadDuration = weapon.ReloadTime * 1.25f, MagazineSize = weapon.MagazineSize
            };
        }
    }

    public class PirateSpawnRequest
    {
        public PirateWeaponDefinition[] Weapons;
        public int MotorIndex;
    }

    public class PirateEncounterController : MonoBehaviour
    {
        Boat template;
        void Awake() { template = new GameObject("Pirate boat template").AddComponent<Boat>(); template.gameObject.SetActive(false); }
        void Update()
        {
            if (!InstanceFinder.IsServerStarted || !Plugin.Settings.PiratesEnabled.Value) return;
            foreach (var player in PlayerManager.Players.ToArray())
                if (player && player.Vitals.Health > 0 && !player.Dying.IsDead) TrySpawnPirates(player);
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public IReadOnlyList<Weapon> FindPirateWeapons()
        {
            return new byte[] { 54, 242 }.Select(id => GameInfo.GetSpawnable(id) as Weapon).Where(w => w).ToList();
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool TrySpawnPirates(Player player)
        {
            var weapons = FindPirateWeapons();
            if (weapons.Count == 0 || PirateBoatSupport.PirateWeapons.Keys.Count(b => b) >= Plugin.Settings.MaximumActiveBoats.Value) return false;
            var weapon = weapons[(int)(UnityEngine.Random.value * weapons.Count) % weapons.Count];
            var request = new PirateSpawnRequest { Weapons = new[] { PirateWeaponDefinition.FromWeapon(weapon) } };
            return SpawnPirateBoatAt(template, request, Plugin.Boundary.SpawnPoint(player.Transform.position));
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public Boat SpawnPirateBoatAt(Boat template, PirateSpawnRequest request, Vector3 point)
        {
            var boat = new GameObject("Pirate boat").AddComponent<Boat>();
            boat.VisualBoat.position = point;
            InstanceFinder.ServerManager.Spawn(boat);
            PirateBoatSupport.PirateWeapons[boat] = request.Weapons;
            PirateBoatSupport.CreatePirateVisuals(boat);
            var motors = Traverse.Create(template).Field<List<BoatMotor>>("_motors").Value;
            boat.gameObject.AddComponent<PirateBoatController>().Initialize(boat, motors[request.MotorIndex].Speed);
            return boat;
        }
    }

    public static class PirateBoatSupport
    {
        public static readonly Dictionary<Boat, PirateWeaponDefinition[]> PirateWeapons = new Dictionary<Boat, PirateWeaponDefinition[]>();
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static PirateWeaponDefinition[] GetVisualWeapons(Boat boat)
        {
            return PirateWeapons.TryGetValue(boat, out var weapons) ? weapons : new PirateWeaponDefinition[0];
        }
        /// <summary>One gunner per weapon, as children of the boat.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void CreatePirateVisuals(Boat boat)
        {
            var weapons = GetVisualWeapons(boat);
            for (var i = 0; i < weapons.Length; i++)
            {
                var gunner = new GameObject("Pirate gunner " + i);
                gunner.transform.SetParent(boat.transform, false);
                gunner.transform.localPosition = new Vector3(i, 1, 0);
                var health = gunner.AddComponent<PirateCrewHealth>();
                gunner.AddComponent<PirateCrewAnimator>();
                gunner.AddComponent<PirateWeaponVisual>().Show(weapons[i]);
                health.Initialize(boat, true);
            }
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void UnregisterServerPirate(Boat boat) { PirateWeapons.Remove(boat); }
    }

    public class PirateBoatController : MonoBehaviour
    {
        const float TurnRate = 60;
        private class ShooterState { public PirateWeaponDefinition Weapon; public int ShooterIndex; public int Shots; public float NextShot; }
        private Boat _boat;
        readonly List<ShooterState> shooters = new List<ShooterState>();
        float speed;
        internal void Initialize(Boat boat, float motorSpeed)
        {
            _boat = boat;
            speed = motorSpeed;
            var weapons = PirateBoatSupport.GetVisualWeapons(boat);
            for (var i = 0; i < weapons.Length; i++) shooters.Add(new ShooterState { Weapon = weapons[i], ShooterIndex = i });
        }
        /// <summary>Turns and closes on the nearest player to half the shortest weapon range, and lets each gunner shoot.</summary>
        void Update()
        {
            var target = FindClosestOceanPlayer();
            if (!target) return;
            var hull = _boat.VisualBoat;
            var position = target.Transform.position;
            var offset = position - hull.position;
            offset.y = 0;
            hull.forward = Vector3.RotateTowards(hull.forward, offset, TurnRate * Mathf.Deg2Rad * Time.deltaTime, 0);
            var keep = shooters.Count == 0 ? 20 : shooters.Min(s => s.Weapon.AttackRange) / 2;
            if (offset.magnitude > keep) hull.position += offset.normalized * Math.Min(speed * Time.deltaTime, offset.magnitude - keep);
            // Guns hold while the hull still faces away; players stand still here, so no lead is given.
            var holdFire = Vector3.Angle(hull.forward, offset) > 90;
            foreach (var shooter in shooters) UpdateShooter(shooter, target, position, Vector3.zero, holdFire, null);
        }
        private void UpdateShooter(ShooterState shooter, Player target, Vector3 targetPosition, Vector3 targetVelocity, bool holdFire, PirateCrewHealth health)
        {
            health = health ?? ResolveShooterHealth(shooter);
            if (holdFire || !health || !health.Alive || Time.time < shooter.NextShot) return;
            var weapon = shooter.Weapon;
            var origin = health.transform.position + Vector3.up * 1.6f;
            var distance = Vector3.Distance(origin, targetPosition);
            if (distance > weapon.AttackRange) return;
            FireAt(shooter, target, health, origin, targetPosition + targetVelocity * (distance / weapon.Projectile.ProjectileSpeed));
            shooter.Shots++;
            shooter.NextShot = Time.time + (shooter.Shots % weapon.MagazineSize == 0 ? weapon.EmptyReloadDuration : weapon.FireInterval);
        }
        private void FireAt(ShooterState shooter, Player target, PirateCrewHealth health, Vector3 origin, Vector3 aimPoint)
        {
            var weapon = shooter.Weapon;
            ProjectileManager.AddProjectile(origin, (aimPoint - origin).normalized, weapon.Projectile.ProjectileSpeed, weapon.Projectile.ProjectileDamage,
                weapon.Spread, weapon.VisualSource.ID, _boat.ObjectId, true);
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        private PirateCrewHealth ResolveShooterHealth(ShooterState shooter)
        {
            return _boat.GetComponentsInChildren<PirateCrewHealth>(true).Where(h => h.IsShooter).ElementAtOrDefault(shooter.ShooterIndex);
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        private Player FindClosestOceanPlayer()
        {
            return PlayerManager.Players.Where(p => p && p.Vitals.Health > 0 && !p.Dying.IsDead)
                .OrderBy(p => Vector3.Distance(p.Transform.position, _boat.VisualBoat.position)).FirstOrDefault();
        }
        private void OnDestroy() { PirateBoatSupport.UnregisterServerPirate(_boat); }
    }

    public class PirateCrewHealth : MonoBehaviour
    {
        const int BaseHealth = 1000;
        private Boat _boat;
        private int _maxHealth;
        private Creature _creature;
        public int MaxHealth { [MethodImpl(MethodImplOptions.NoInlining)] get { return _maxHealth; } }
        public bool IsShooter { get; private set; }
        /// <summary>A crew member lives while its creature does.</summary>
        public bool Alive { get { return _creature; } }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Initialize(Boat boat, bool shooter)
        {
            _boat = boat;
            IsShooter = shooter;
            _maxHealth = (int)(BaseHealth * Plugin.Settings.DifficultyMultiplier.Value);
            PirateCollectibleSupport.SpawnLivingCreature(this);
        }
    }

    public static class PirateCollectibleSupport
    {
        /// <summary>The crew member's living creature, which the player may later sell.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void SpawnLivingCreature(PirateCrewHealth crew)
        {
            var creature = crew.gameObject.AddComponent<Creature>();
            var traverse = Traverse.Create(crew);
            Traverse.Create(creature).Field("_maxHp").SetValue(traverse.Field("_maxHealth").GetValue());
            traverse.Field("_creature").SetValue(creature);
        }
    }

    public class PirateCrewAnimator : MonoBehaviour
    {
        public Vector3 AimTarget { get; private set; }
        public void SetAimTarget(Vector3 point) { AimTarget = point; transform.forward = point - transform.position; }
    }

    /// <summary>The gunner's weapon model; its child "Rotor" stands in for the model's barrels.</summary>
    public class PirateWeaponVisual : MonoBehaviour
    {
        public Weapon Weapon { get; private set; }
        internal void Show(PirateWeaponDefinition definition)
        {
            Weapon = definition.VisualSource;
            new GameObject("Rotor").transform.SetParent(transform, false);
        }
    }

    /// <summary>Counts pirate projectiles that hit the water (written for the game version whose HitWater took the projectile).</summary>
    [HarmonyPatch(typeof(ProjectileManager), "HitWater")]
    static class PirateProjectileWaterImpactPatch
    {
        internal static int Splashes;
        static void Postfix(object projectile) { if (projectile != null) Splashes++; }
    }

    [HarmonyPatch(typeof(ProjectileManager), "AddProjectile")]
    static class PirateProjectilePatch
    {
        internal static int PirateShots;
        static void Postfix(bool npc) { if (npc) PirateShots++; }
    }

    [HarmonyPatch(typeof(ProjectileManager), "AddProjectiles")]
    static class PirateProjectileVolleyPatch
    {
        internal static int Volleys;
        static void Postfix() { Volleys++; }
    }

    /// <summary>A pirate boat replicated to a client gets its crew there too.</summary>
    [HarmonyPatch(typeof(Boat), "OnStartClient")]
    static class PirateBoatClientPatch
    {
        static void Postfix(Boat __instance) { if (!InstanceFinder.IsServerStarted) PirateBoatSupport.CreatePirateVisuals(__instance); }
    }
}
