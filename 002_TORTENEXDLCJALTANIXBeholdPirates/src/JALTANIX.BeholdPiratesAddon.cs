/*
 * Uses Harmony to take over another mod's pirate encounters so that spawn timing, boat caps,
 * weapon loadouts, crew health, sale value and shooter aiming follow JaltanixPirateRules and the
 * progression tier. Install watches assembly loads and calls TryInstall, which resolves the pirate
 * types by name and patches their methods; if anything fails, it unpatches and only blocks the
 * encounter controller's Update. On the server, the spawn and crew hooks fill static per-Boat
 * dictionaries. Tick rebroadcasts the loadouts to clients every two seconds, and Receive on
 * clients fills the same dictionaries and builds visuals. Tick must run regularly with the active
 * NetworkManager, because it installs the packet serializer, registers the handler and wipes all
 * state when networking stops.
 */
namespace TORTENEX.DLC.JALTANIX.BeholdPiratesAddon
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Reflection;
    using System.Runtime.CompilerServices;
    using BepInEx;
    using BepInEx.Bootstrap;
    using BepInEx.Configuration;
    using FishNet.Managing;
    using FishNet.Serializing;
    using FishNet.Transporting;
    using TORTENEX.DLC.JALTANIX.Core;
    using HarmonyLib;
    using UnityEngine;

    internal static class JaltanixPirateIntegration
    {
        private static Harmony harmony;
        /// <summary>
        /// Types from the pirate assembly, resolved by name in TryInstall; the failure path
        /// reassigns only encounter.
        /// </summary>
        private static Type encounter, definition, support, controller, health, visual, animator;
        /// <summary>
        /// On the server this holds the weapon IDs read from each spawned boat's definitions, and
        /// on clients the IDs received in loadout packets; SpawnBefore also counts its live keys to
        /// cap boat numbers.
        /// </summary>
        private static readonly Dictionary<Boat, byte[]> loadouts = new Dictionary<Boat, byte[]>();
        /// <summary>
        /// Time.time at spawn, used by Target to drop pursuit after 180 seconds.
        /// </summary>
        private static readonly Dictionary<Boat, float> pursuitStarted = new Dictionary<Boat, float>();
        /// <summary>
        /// Per-boat crew HP budget and sale price, set once in CrewBefore (or from packets on
        /// clients); Remove clears these together with the two dictionaries above.
        /// </summary>
        private static readonly Dictionary<Boat, int> healthBudgets = new Dictionary<Boat, int>();
        private static readonly Dictionary<Boat, int> salePrices = new Dictionary<Boat, int>();
        /// <summary>
        /// Loadout packets for boats a client cannot find yet, keyed by boat ObjectId; Receive caps
        /// it at 16 entries and Tick retries them.
        /// </summary>
        private static readonly Dictionary<int, JaltanixPirateState> pending = new Dictionary<int, JaltanixPirateState>();
        private static NetworkManager net;
        /// <summary>
        /// nextEncounter is compared with Time.time, nextSync with Time.unscaledTime.
        /// </summary>
        private static float nextEncounter, nextSync;
        /// <summary>
        /// failed is sticky, so TryInstall never retries after an error; observing records whether
        /// Loaded is subscribed.
        /// </summary>
        private static bool installed, failed, observing;
        /// <summary>
        /// Per-shooter aim cycle: Phase 1 prepare, 2 fire, 3 recovery; Until ends the current
        /// phase, Updated is the last Aim call, SendAt the next broadcast time.
        /// </summary>
        private sealed class AimState { internal Player Target; internal Vector3 Direction; internal float Updated, Until, SendAt; internal byte Phase; }
        /// <summary>
        /// Keyed weakly by the shooter object; Tick resets it by replacing the whole table.
        /// </summary>
        private static ConditionalWeakTable<object, AimState> aiming = new ConditionalWeakTable<object, AimState>();
        /// <summary>
        /// These helpers look members up on the object's runtime type on every call, so they work
        /// on pirate types known only by reflection.
        /// </summary>
        private static object Field(object o, string name) { return AccessTools.Field(o.GetType(), name).GetValue(o); }
        private static void Set(object o, string name, object value) { AccessTools.Field(o.GetType(), name).SetValue(o, value); }
        private static object Property(object o, string name) { return AccessTools.Property(o.GetType(), name).GetValue(o, null); }
        /// <summary>
        /// False until Tick has stored a manager whose server is running.
        /// </summary>
        private static bool Server { get { return net && net.IsServerStarted; } }

        internal static int Tier() { return JaltanixPirateApi.GetProgressionTier(); }
        /// <summary>
        /// Subscribes to assembly loads once so a later load can still install; returns true only
        /// if installation has already succeeded.
        /// </summary>
        internal static bool Install()
        {
            if (!observing) { AppDomain.CurrentDomain.AssemblyLoad += Loaded; observing = true; }
            TryInstall();
            return installed && !failed;
        }
        private static void Loaded(object sender, AssemblyLoadEventArgs args)
        {
            if (args.LoadedAssembly.GetName().Name == "Behold.Pirates") TryInstall();
        }
        /// <summary>
        /// ".ctor" selects a constructor by signature, otherwise a method by name and optional
        /// signature; before and after name prefix and postfix methods of this class. A missing
        /// target throws, which makes TryInstall's catch abandon the whole install.
        /// </summary>
        private static void Hook(Type t, string name, string before = null, string after = null, Type[] signature = null)
        {
            var m = name == ".ctor"
                ? (MethodBase)AccessTools.Constructor(t, signature, false)
                : signature == null ? AccessTools.Method(t, name) : AccessTools.Method(t, name, signature);
            if (m == null) throw new MissingMethodException(t.FullName, name);
            harmony.Patch(m, before == null ? null : new HarmonyMethod(typeof(JaltanixPirateIntegration), before),
                after == null ? null : new HarmonyMethod(typeof(JaltanixPirateIntegration), after));
        }
        private static void TryInstall()
        {
            if (installed || failed) return;
            var pirates = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == "Behold.Pirates");
            // Assembly not loaded yet: return without failing so Loaded can retry later.
            if (pirates == null) return;
            try
            {
                var plugin = pirates.GetType("Behold.Pirates.Plugin", true);
                var version = (string)AccessTools.Field(plugin, "PluginVersion").GetRawConstantValue();
                // The plugin's constant version must match exactly, and ProjectileManager must
                // offer both methods with eight parameters; either mismatch throws into the catch
                // below.
                if (version != "0.14.1") throw new InvalidOperationException("Unsupported Behold Pirates " + version + "; expected 0.14.1");
                foreach (var name in new[] { "AddProjectile", "AddProjectiles" })
                    if (!typeof(ProjectileManager).GetMethods(AccessTools.all).Any(m => m.Name == name && m.GetParameters().Length == 8))
                        throw new InvalidOperationException("JALTANIX.Compatibility v2 is required for NPC projectile ABI");
                encounter = pirates.GetType("Behold.Pirates.PirateEncounterController", true);
                definition = pirates.GetType("Behold.Pirates.PirateWeaponDefinition", true);
                support = pirates.GetType("Behold.Pirates.PirateBoatSupport", true);
                controller = pirates.GetType("Behold.Pirates.PirateBoatController", true);
                health = pirates.GetType("Behold.Pirates.PirateCrewHealth", true);
                visual = pirates.GetType("Behold.Pirates.PirateWeaponVisual", true);
                animator = pirates.GetType("Behold.Pirates.PirateCrewAnimator", true);
                harmony = new Harmony("jaltanix.pirates.integration");
                var openSeaConfig = pirates.GetType("Behold.Pirates.OpenSeaConfig", true);
                // The constructor postfix passes each new config to Configure; the stream-mode
                // getter is forced to false.
                Hook(openSeaConfig, ".ctor", null, "Configure", new[] { typeof(ConfigFile) }); Hook(openSeaConfig, "get_StreamModeEnabled", "ConfigStreamModeEnabled");
                Hook(encounter, "FindPirateWeapons", "Weapons");
                Hook(encounter, "TrySpawnPirates", "EncounterBefore", "EncounterAfter");
                Hook(encounter, "SpawnPirateBoatAt", "SpawnBefore", "SpawnAfter");
                Hook(definition, "FromWeapon", null, "Definition");
                Hook(support, "GetVisualWeapons", "VisualWeapons"); Hook(support, "CreatePirateVisuals", "CanCreateVisuals");
                Hook(support, "UnregisterServerPirate", null, "Remove");
                // UpdateShooter is selected by its full parameter list, including the non-public
                // nested ShooterState type.
                Hook(controller, "UpdateShooter", "Aim", null, new[] { controller.GetNestedType("ShooterState", BindingFlags.NonPublic), typeof(Player), typeof(Vector3), typeof(Vector3), typeof(bool), health });
                Hook(controller, "FireAt", "Fire"); Hook(controller, "OnDestroy", null, "DestroyController"); Hook(controller, "FindClosestOceanPlayer", null, "Target");
                Hook(health, "Initialize", "CrewBefore", "CrewAfter"); Hook(health, "get_MaxHealth", null, "CrewHealth");
                Hook(pirates.GetType("Behold.Pirates.PirateCollectibleSupport", true), "SpawnLivingCreature", null, "CrewValue");
                PluginInfo p; object settings, boundary;
                // If the plugin instance already exists, its config was built before the postfix
                // was installed, so the existing settings and boundary are pushed across here.
                if (Chainloader.PluginInfos.TryGetValue("behold.howtofish.pirates", out p) && p.Instance)
                {
                    settings = AccessTools.Field(plugin, "_settings").GetValue(p.Instance);
                    if (settings != null) Configure(settings);
                    boundary = AccessTools.Field(plugin, "_openSeaBoundary").GetValue(p.Instance);
                    if (boundary != null) JaltanixPirateSettings.ConfigureBoundary(boundary);
                }
                installed = true;
                Debug.Log("[JALTANIX pirates] Behold 0.14.1 adapter installed; native travel/boats/projectiles retained; JALTANIX loadouts and firing policy enforced");
            }
            catch (Exception ex)
            {
                // On any error, settings shut down and all patches are removed, then Update alone
                // is patched with Disable so encounters stop entirely.
                failed = true; installed = false; JaltanixPirateSettings.Shutdown();
                Debug.LogError("[JALTANIX pirates] Integration unavailable; pirate encounters disabled: " + ex);
                if (harmony != null) harmony.UnpatchSelf();
                encounter = pirates.GetType("Behold.Pirates.PirateEncounterController", false);
                if (encounter != null) { harmony = new Harmony("jaltanix.pirates.integration"); Hook(encounter, "Update", "Disable"); }
            }
        }
        /// <summary>
        /// A Harmony prefix returning false skips the original, so the controller's Update never
        /// runs.
        /// </summary>
        private static bool Disable() { return false; }
        private static void Configure(object __instance) { JaltanixPirateSettings.Configure(__instance, !failed); }
        private static bool ConfigStreamModeEnabled(ref bool __result) { __result = false; return false; }

        private static bool Weapons(ref IReadOnlyList<Weapon> __result)
        {
            // Replaces the weapon search with the tier's pool; IDs that do not resolve to a Weapon
            // are dropped.
            __result = JaltanixPirateRules.Pool(Tier()).Select(id => GameInfo.GetSpawnable(id) as Weapon).Where(w => w).ToArray();
            return false;
        }
        private static bool EncounterBefore(Player __0, ref bool __result)
        {
            // The result starts false so that when this prefix returns false the original is
            // skipped and no spawn is reported; the original runs only on the server at tier 6+,
            // after the cooldown, for a live, initialised player.
            __result = false;
            return Server && Tier() >= 6 && Time.time >= nextEncounter && __0 && __0.IsServerInitialized && !__0.IsDeinitializing && __0.Vitals.Health > 0 && !__0.Dying.IsDead;
        }
        /// <summary>
        /// Cooldown after a successful spawn: 150 s at tier 9+, 180 at tier 8, else 210; e.g. tier
        /// 8 at Time.time 1000 gives 1180.
        /// </summary>
        private static void EncounterAfter(bool __result) { if (__result) nextEncounter = Time.time + (Tier() >= 9 ? 150 : Tier() >= 8 ? 180 : 210); }
        /// <summary>
        /// Builds an array typed as the pirate definition type by calling FromWeapon through
        /// reflection, which still goes through the Definition postfix; an unresolved ID throws.
        /// </summary>
        private static Array Definitions(byte[] ids)
        {
            var values = Array.CreateInstance(definition, ids.Length);
            for (var i = 0; i < ids.Length; i++)
            {
                var w = GameInfo.GetSpawnable(ids[i]) as Weapon;
                if (!w) throw new InvalidOperationException("Missing production pirate weapon " + ids[i]);
                values.SetValue(AccessTools.Method(definition, "FromWeapon").Invoke(null, new object[] { w }), i);
            }
            return values;
        }
        private static bool SpawnBefore(object[] __args)
        {
            // Unity-destroyed boats test false, so only live boats count toward the cap: 2 at tier
            // 9+, otherwise 1.
            if (!Server || Tier() < 6 || loadouts.Keys.Count(b => b) >= (Tier() >= 9 ? 2 : 1)) return false;
            var pool = JaltanixPirateRules.Pool(Tier());
            if (pool.Any(id => !(GameInfo.GetSpawnable(id) is Weapon))) return false;
            // Tier 8+ picks pool[0] with probability 0.72, lower tiers 0.55; otherwise pool[1].
            // The choice and the motor index are written into the second argument before the
            // original reads it.
            var selected = UnityEngine.Random.value < (Tier() >= 8 ? .72f : .55f) ? pool[0] : pool[1];
            Set(__args[1], "Weapons", Definitions(new[] { selected }));
            var motors = AccessTools.Field(typeof(Boat), "_motors").GetValue(__args[0]) as System.Collections.IList;
            // A boat whose _motors field is not an IList is treated as having zero motors.
            Set(__args[1], "MotorIndex", JaltanixPirateApi.PirateMotorIndex(motors == null ? 0 : motors.Count, Tier()));
            var point = (Vector3)__args[2];
            // Skips the spawn when any live player is within 110 of the spawn point; a player 90
            // away blocks it, one 120 away does not.
            return !PlayerManager.Players.ToArray().Where(p => p && p.IsServerInitialized && p.Vitals.Health > 0).Any(p => Vector3.Distance(p.Transform.position, point) < 110);
        }
        private static void SpawnAfter(Boat __result)
        {
            if (!__result || !Server) return;
            // Reads the static weapon dictionary the original spawn just filled and stores each
            // definition's weapon ID as the boat's loadout.
            var values = AccessTools.Field(support, "PirateWeapons").GetValue(null) as System.Collections.IDictionary;
            var weapons = values[__result] as System.Collections.IEnumerable; if (weapons == null) return;
            loadouts[__result] = weapons.Cast<object>().Select(d => ((Weapon)Property(d, "VisualSource")).ID).ToArray();
            // Starts the pursuit clock, applies tier settings and broadcasts the loadout
            // immediately instead of waiting for Tick.
            pursuitStarted[__result] = Time.time; JaltanixPirateApi.ConfigurePirateBoat(__result, Tier()); SendLoadout(__result);
        }
        private static void Definition(Weapon __0, object __result)
        {
            // Only the four inline IDs get profile stats; any other weapon keeps the values
            // FromWeapon produced. Both reload durations take the profile's Recovery.
            if (!__0 || !new byte[] { 54, 242, 244, 246 }.Contains(__0.ID)) return;
            var p = JaltanixPirateRules.Profile(__0.ID);
            ((WeaponInfo)Property(__result, "Projectile")).ProjectileDamage = p.Damage;
            Set(__result, "<FireInterval>k__BackingField", p.Interval); Set(__result, "<Spread>k__BackingField", p.Spread);
            Set(__result, "<AttackRange>k__BackingField", p.Range); Set(__result, "<MagazineSize>k__BackingField", p.Magazine);
            Set(__result, "<ReloadDuration>k__BackingField", p.Recovery); Set(__result, "<EmptyReloadDuration>k__BackingField", p.Recovery);
        }
        private static bool VisualWeapons(Boat __0)
        {
            // The server keeps the original data; clients overwrite the boat's entry with
            // definitions rebuilt from received IDs, or an empty array if none arrived, then let
            // the original run.
            if (Server) return true;
            var values = AccessTools.Field(support, "PirateWeapons").GetValue(null) as System.Collections.IDictionary;
            byte[] ids; values[__0] = loadouts.TryGetValue(__0, out ids) ? Definitions(ids) : Array.CreateInstance(definition, 0); return true;
        }
        /// <summary>
        /// Clients build visuals only once a loadout for the boat has arrived.
        /// </summary>
        private static bool CanCreateVisuals(Boat __0) { return Server || loadouts.ContainsKey(__0); }
        /// <summary>
        /// Called from the unregister postfix, on controller destruction, and by Tick for destroyed
        /// boats.
        /// </summary>
        private static void Remove(Boat __0) { loadouts.Remove(__0); pursuitStarted.Remove(__0); healthBudgets.Remove(__0); salePrices.Remove(__0); }
        private static void DestroyController(object __instance) { var b = Field(__instance, "_boat") as Boat; if (b) Remove(b); }
        private static void Target(object __instance, ref Player __result)
        {
            var boat = Field(__instance, "_boat") as Boat; float started;
            // Postfix clears the chosen target off-server, for dead or leaving players, beyond 260
            // from the boat, or once pursuit exceeds 180 s; a boat spawned at 100 drops its target
            // after 280.
            if (!Server || !boat || !__result || __result.IsDeinitializing || __result.Vitals.Health <= 0 || __result.Dying.IsDead ||
                Vector3.Distance(boat.VisualBoat.position, __result.Transform.position) > 260 || (pursuitStarted.TryGetValue(boat, out started) && Time.time - started > 180)) __result = null;
        }

        private static void CrewBefore(Boat __0)
        {
            // The budget is fixed on the first Initialize for a boat; later calls reuse it.
            if (!Server || !__0 || healthBudgets.ContainsKey(__0)) return;
            healthBudgets[__0] = JaltanixPirateRules.Health(Tier());
            var destination = JaltanixPirateApi.GetDestinationTier();
            // The sale price derives from the destination tier's base worth, not from the
            // progression tier.
            salePrices[__0] = JaltanixPirateRules.SaleWorth(JaltanixPirateApi.DestinationBaseWorth(destination));
            Debug.Log("[JALTANIX pirates] Spawn budget: progression=" + Tier() + ", HP=" + healthBudgets[__0] +
                ", destination=" + destination + ", base sale=" + salePrices[__0]);
        }
        private static void CrewHealth(object __instance, ref int __result)
        {
            var boat = Field(__instance, "_boat") as Boat; int value;
            // Boats without a budget keep the original MaxHealth.
            if (boat && healthBudgets.TryGetValue(boat, out value)) __result = value;
        }
        private static void CrewAfter(object __instance)
        {
            // After Initialize, copies the patched MaxHealth into the stored field and the
            // creature's _maxHp so the stored values agree with the getter.
            var max = (int)Property(__instance, "MaxHealth"); Set(__instance, "_maxHealth", max);
            var c = Field(__instance, "_creature") as Creature;
            if (c) AccessTools.Field(typeof(Creature), "_maxHp").SetValue(c, max);
        }
        private static void CrewValue(object __0)
        {
            if (!Server) return;
            var c = Field(__0, "_creature") as Creature;
            var boat = Field(__0, "_boat") as Boat;
            int value;
            // The multiplier is price over DefaultWorth, e.g. price 600 with DefaultWorth 200
            // gives 3.
            if (!c || !boat || !salePrices.TryGetValue(boat, out value) || value <= 0) return;
            ((FishNet.Object.Synchronizing.SyncVar<float>)AccessTools.Field(typeof(Item), "_bettingMultiplier").GetValue(c)).Value =
                (float)value / c.DefaultWorth;
        }

        /// <summary>
        /// Prefix on UpdateShooter that drives the aim cycle and rewrites its arguments; returning
        /// true lets the original run with the lagging aim point.
        /// </summary>
        private static bool Aim(object __instance, object[] __args)
        {
            // Returns false off the server, or when the fifth argument is true, skipping the
            // original.
            if (!Server || (__args[4] is bool && (bool)__args[4])) return false;
            var shooter = __args[0];
            var target = __args[1] as Player;
            var boat = Field(__instance, "_boat") as Boat;
            if (!boat || !target || target.IsDeinitializing || !target.IsServerInitialized || target.Vitals.Health <= 0 || target.Dying.IsDead) return false;
            var weapon = (Weapon)Property(Field(shooter, "Weapon"), "VisualSource");
            var p = JaltanixPirateRules.Profile(weapon.ID);
            var s = aiming.GetOrCreateValue(shooter);
            var now = Time.time;
            var delta = now - s.Updated;
            // The turn step uses at most 0.1 s, so a long frame cannot snap the aim onto the
            // target.
            var bounded = Mathf.Clamp(delta, 0f, .1f);
            s.Updated = now;
            var eye = boat.VisualBoat.position + Vector3.up * 1.6f;
            var actual = (Vector3)__args[2];
            var ideal = (actual - eye).normalized;
            // A new target or a gap above 0.4 s restarts aiming from the boat's forward direction
            // in the prepare phase.
            if (s.Target != target || delta > .4f)
            {
                s.Target = target; s.Direction = boat.VisualBoat.forward; s.Phase = 1; s.Until = now + p.Prepare;
            }
            // Out of weapon range the shooter stays in prepare and the original is skipped.
            if (Vector3.Distance(eye, actual) > p.Range)
            {
                s.Phase = 1; s.Until = now + p.Prepare; return false;
            }
            // Turns at Tracking degrees per second; e.g. Tracking 90 over a 0.02 s step turns 1.8
            // degrees.
            s.Direction = Vector3.RotateTowards(s.Direction, ideal, p.Tracking * Mathf.Deg2Rad * bounded, 0);
            if (now >= s.Until)
            {
                // Advances one step, 1 to 2 to 3 to 1, each phase lasting Prepare, Fire or
                // Recovery seconds.
                s.Phase = (byte)(s.Phase == 1 ? 2 : s.Phase == 2 ? 3 : 1);
                s.Until = now + (s.Phase == 1 ? p.Prepare : s.Phase == 2 ? p.Fire : p.Recovery);
            }
            // Uses the sixth argument if present, otherwise asks the controller to resolve the
            // shooter's health.
            var shooterHealth = __args[5] as Component ??
                AccessTools.Method(controller, "ResolveShooterHealth").Invoke(__instance, new[] { shooter }) as Component;
            var aimPoint = eye + s.Direction * Vector3.Distance(eye, actual);
            // The original aims at the lagging point at the real target's distance, with the
            // fourth argument zeroed.
            __args[2] = aimPoint; __args[3] = Vector3.zero;
            if (!shooterHealth || !(bool)Property(shooterHealth, "Alive")) return false;
            var a = shooterHealth.GetComponent(animator);
            if (a) AccessTools.Method(animator, "SetAimTarget").Invoke(a, new object[] { aimPoint });
            var index = (int)Field(shooter, "ShooterIndex");
            // Presents locally every call, but broadcasts at most every 0.15 s on the unreliable
            // channel.
            Present(boat, index, s.Phase, aimPoint, weapon.ID);
            if (now >= s.SendAt)
            {
                s.SendAt = now + .15f;
                net.ServerManager.Broadcast(new JaltanixPirateState { Boat = boat.ObjectId, Shooter = (byte)index, Phase = s.Phase, Aim = aimPoint, Weapons = new[] { weapon.ID } },
                    true, Channel.Unreliable);
            }
            // The original fires only in phase 2 while the aim is within 14 degrees of the true
            // direction.
            return s.Phase == 2 && Vector3.Angle(s.Direction, ideal) < 14f;
        }
        /// <summary>
        /// Fire prefix: server only and only in phase 2; a linecast over all layers, ignoring
        /// triggers, must hit the target player or nothing.
        /// </summary>
        private static bool Fire(object __instance, object[] __args)
        {
            if (!Server) return false;
            var shooter = __args[0];
            var s = aiming.GetOrCreateValue(shooter);
            if (s.Phase != 2) return false;
            var origin = (Vector3)__args[3];
            var aim = (Vector3)__args[4];
            RaycastHit hit;
            if (Physics.Linecast(origin, aim, out hit, ~0, QueryTriggerInteraction.Ignore))
                return hit.collider.GetComponentInParent<Player>() == (__args[1] as Player);
            return true;
        }
        private static void Present(Boat boat, int index, byte phase, Vector3 aim, byte weapon)
        {
            // The shooter index counts shooter-flagged crew health components, inactive ones
            // included, so server and clients must see the same children in the same order.
            var healths = boat.GetComponentsInChildren(health, true).Cast<Component>().Where(c => (bool)Property(c, "IsShooter")).ToArray();
            if (index < 0 || index >= healths.Length) return;
            var selected = healths[index];
            var animated = selected.GetComponent(animator);
            if (animated) AccessTools.Method(animator, "SetAimTarget").Invoke(animated, new object[] { aim });
            // The signal component is added on first use and reused afterwards.
            var signal = selected.GetComponent<JaltanixPirateSignal>() ?? selected.gameObject.AddComponent<JaltanixPirateSignal>();
            signal.Show(phase, weapon);
        }
        private static void SendLoadout(Boat boat)
        {
            byte[] ids;
            if (Server && boat.IsServerInitialized && loadouts.TryGetValue(boat, out ids))
            {
                // Phase 255 marks a loadout packet; health falls back to the tier budget, and it
                // is sent reliably.
                int value; net.ServerManager.Broadcast(new JaltanixPirateState { Boat = boat.ObjectId, Weapons = ids,
                    Health = healthBudgets.TryGetValue(boat, out value) ? value : JaltanixPirateRules.Health(Tier()), Phase = 255 }, true, Channel.Reliable);
            }
        }
        private static void Receive(JaltanixPirateState state, Channel channel)
        {
            // Clients only; a packet must carry one or two IDs, all from the four allowed ones.
            if (Server || state.Weapons == null || state.Weapons.Length < 1 || state.Weapons.Length > 2 || state.Weapons.Any(id => !new byte[] { 54, 242, 244, 246 }.Contains(id))) return;
            var boat = UnityEngine.Object.FindObjectsByType<Boat>(FindObjectsInactive.Exclude).FirstOrDefault(b => b.ObjectId == state.Boat);
            // Loadouts for unknown boats wait in pending until it holds 16 entries; a newer packet
            // for the same boat replaces the older one, and aim packets are dropped.
            if (!boat) { if (state.Phase == 255 && pending.Count < 16) pending[state.Boat] = state; return; }
            if (state.Phase == 255)
            {
                // Health outside 1600 to 5200 rejects the whole loadout.
                if (state.Health < 1600 || state.Health > 5200) return;
                // Only the first loadout for a boat creates visuals; later ones refresh the IDs
                // and health.
                var created = !loadouts.ContainsKey(boat); loadouts[boat] = state.Weapons; healthBudgets[boat] = state.Health;
                if (created) AccessTools.Method(support, "CreatePirateVisuals").Invoke(null, new object[] { boat });
                return;
            }
            // Phases 1 to 3 drive presentation; any other value is ignored.
            if (state.Phase >= 1 && state.Phase <= 3) Present(boat, state.Shooter, state.Phase, state.Aim, state.Weapons[0]);
        }
        internal static void Tick(NetworkManager manager)
        {
            if (!installed || failed || !manager) return;
            // On a new manager, unregister from the old one, install the packet serializer and
            // reader, then register Receive.
            if (net != manager)
            {
                if (net) net.ClientManager.UnregisterBroadcast<JaltanixPirateState>(Receive);
                net = manager;
                GenericWriter<JaltanixPirateState>.SetWrite((w, p) =>
                {
                    // Wire order: boat, health, shooter, phase, aim, ID count, IDs; the reader
                    // mirrors it and throws on counts above 2.
                    w.WriteInt32(p.Boat); w.WriteInt32(p.Health); w.WriteUInt8Unpacked(p.Shooter); w.WriteUInt8Unpacked(p.Phase); w.WriteVector3(p.Aim);
                    w.WriteUInt8Unpacked((byte)(p.Weapons?.Length ?? 0));
                    if (p.Weapons != null) foreach (var id in p.Weapons) w.WriteUInt8Unpacked(id);
                });
                GenericReader<JaltanixPirateState>.SetRead(r =>
                {
                    var s = new JaltanixPirateState { Boat = r.ReadInt32(), Health = r.ReadInt32(), Shooter = r.ReadUInt8Unpacked(), Phase = r.ReadUInt8Unpacked(), Aim = r.ReadVector3() };
                    var count = r.ReadUInt8Unpacked(); if (count > 2) throw new InvalidOperationException("Invalid pirate loadout packet");
                    s.Weapons = new byte[count]; for (var i = 0; i < count; i++) s.Weapons[i] = r.ReadUInt8Unpacked();
                    return s;
                });
                net.ClientManager.RegisterBroadcast<JaltanixPirateState>(Receive);
            }
            // With networking stopped, all per-boat state, aim state and the encounter cooldown
            // are reset.
            if (!net.IsServerStarted && !net.IsClientStarted)
            {
                loadouts.Clear(); pursuitStarted.Clear(); healthBudgets.Clear(); salePrices.Clear(); pending.Clear(); aiming = new ConditionalWeakTable<object, AimState>(); nextEncounter = 0; return;
            }
            // Syncing runs at most every 2 unscaled seconds.
            if (Time.unscaledTime < nextSync) return; nextSync = Time.unscaledTime + 2;
            // Keys are copied first because Remove changes the dictionary.
            foreach (var b in loadouts.Keys.ToArray()) { if (!b) Remove(b); else if (Server) SendLoadout(b); }
            // Each pending packet is removed before retrying; Receive queues it again if the boat
            // is still missing.
            foreach (var packet in pending.Values.ToArray()) { pending.Remove(packet.Boat); Receive(packet, Channel.Reliable); }
        }
        internal static void Shutdown()
        {
            // Undoes Install: event subscription, patches, settings, broadcast handler and cached
            // state; failed stays as it was.
            if (observing) AppDomain.CurrentDomain.AssemblyLoad -= Loaded;
            observing = false;
            if (harmony != null) harmony.UnpatchSelf();
            JaltanixPirateSettings.Shutdown();
            if (net) net.ClientManager.UnregisterBroadcast<JaltanixPirateState>(Receive);
            net = null; loadouts.Clear(); pursuitStarted.Clear(); healthBudgets.Clear(); salePrices.Clear(); pending.Clear(); installed = false;
        }
    }
}
