/*
 * Hooks HarmonyX's class processor, when a Behold.Pirates.dll exists anywhere under the plugin
 * folder, so that Behold.Pirates patch classes aimed at ProjectileManager are adjusted before they
 * apply. Initialize checks for the plugin and calls Install, which adds AdaptClass as a prefix on
 * PatchClassProcessor.Patch. AdaptClass reads private processor fields by reflection. It drops the
 * water-impact patch class when the game's HitWater has no parameter named projectile, and it pins
 * AddProjectile or AddProjectiles patches to the single nine-parameter overload.
 */
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using Mono.Cecil;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.IO;

namespace JALTANIX.BeholdCompatibility;

public static class Patcher
{
    /// <summary>
    /// These are private HarmonyX fields. AccessTools.Field yields null if they are absent, which
    /// Install checks before hooking.
    /// </summary>
    private static readonly FieldInfo Container =
        AccessTools.Field(typeof(PatchClassProcessor), "containerType");
    private static readonly FieldInfo Attributes =
        AccessTools.Field(typeof(PatchClassProcessor), "containerAttributes");
    private static readonly FieldInfo PatchMethods =
        AccessTools.Field(typeof(PatchClassProcessor), "patchMethods");

    /// <summary>
    /// Install assigns this once, so a second call to Install returns early instead of adding the
    /// prefix twice.
    /// </summary>
    private static Harmony compatibility;

    public static IEnumerable<string> TargetDLLs
    {
        get { return new[] { "Assembly-CSharp.dll" }; }
    }

    /// <summary>
    /// The assembly is left untouched; the work is done through Initialize.
    /// </summary>
    public static void Patch(AssemblyDefinition assembly)
    {
    }

    public static void Initialize()
    {
        // Keep vanilla and unrelated mod stacks on their original path.
        if (!Directory.Exists(Paths.PluginPath) ||
            Directory.GetFiles(Paths.PluginPath, "Behold.Pirates.dll", SearchOption.AllDirectories).Length == 0)
        {
            return;
        }
        Install();
    }

    public static void Install()
    {
        if (compatibility != null) { return; }
        // AdaptClass dereferences all three fields, so hooking without them would fail on every
        // patch class.
        if (Container == null || Attributes == null || PatchMethods == null)
        {
            throw new InvalidOperationException("Unsupported HarmonyX class-processor ABI");
        }

        compatibility = new Harmony("jaltanix.behold.startup.compatibility");
        compatibility.Patch(
            AccessTools.Method(typeof(PatchClassProcessor), "Patch", Type.EmptyTypes),
            new HarmonyMethod(typeof(Patcher), nameof(AdaptClass)));
    }

    /// <summary>
    /// Harmony prefix: returning false skips the original Patch, so the whole class is not applied;
    /// returning true lets it run.
    /// </summary>
    private static bool AdaptClass(PatchClassProcessor __instance)
    {
        Type type = (Type)Container.GetValue(__instance);
        if (type == null || type.Assembly.GetName().Name != "Behold.Pirates") { return true; }

        HarmonyMethod attributes = (HarmonyMethod)Attributes.GetValue(__instance);
        if (attributes == null || attributes.declaringType == null ||
            attributes.declaringType.FullName != "ProjectileManager")
        {
            return true;
        }

        if (type.FullName == "Behold.Pirates.PirateProjectileWaterImpactPatch" &&
            attributes.methodName == "HitWater" &&
            !attributes.declaringType.GetMethods(AccessTools.all).Any(m => m.Name == "HitWater" &&
                m.GetParameters().Any(p => p.Name == "projectile")))
        {
            ManualLogSource log = Logger.CreateLogSource("JALTANIX Behold compatibility");
            log.LogInfo("Keeping native water impact FX for How to Fish 1.1.3");
            // The entire patch class is skipped, leaving the game's own water impact effect in
            // place.
            return false;
        }

        if (attributes.methodName == "AddProjectile" || attributes.methodName == "AddProjectiles")
        {
            MethodInfo[] targets = attributes.declaringType.GetMethods(AccessTools.all)
                .Where(m => m.Name == attributes.methodName && m.GetParameters().Length == 9).ToArray();
            // With zero or several nine-parameter overloads, no single target can be chosen, so
            // patching stops here.
            if (targets.Length != 1)
            {
                throw new InvalidOperationException("Unsupported native projectile target: " + attributes.methodName);
            }

            Type[] argumentTypes = targets[0].GetParameters().Select(p => p.ParameterType).ToArray();
            // The types are set on both the class attributes and each collected method's info, so
            // Harmony resolves the same overload for every patch in the class.
            attributes.argumentTypes = argumentTypes;
            foreach (object collectedMethod in (IEnumerable)PatchMethods.GetValue(__instance))
            {
                FieldInfo info = AccessTools.Field(collectedMethod.GetType(), "info");
                ((HarmonyMethod)info.GetValue(collectedMethod)).argumentTypes = argumentTypes;
            }
        }
        return true;
    }
}
