using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;

namespace Belriro.Common.Tools;

/// <summary>
/// Applies, when asked rather than at plugin start, the Harmony patches a class declares on its
/// methods: each carries [HarmonyPatch(type, name)] and [HarmonyPrefix] or [HarmonyPostfix]. Such a
/// class has no class-level [HarmonyPatch], so PatchAll passes it by. A class is patched once.
/// </summary>
public static class DynamicPatches
{
    private static readonly Harmony _harmony = new Harmony("belriro.common.DynamicPatches");
    private static readonly HashSet<Type> _patched = new HashSet<Type>();

    public static void Patch(Type patchClass)
    {
        if (!_patched.Add(patchClass))
            return;

        foreach (MethodInfo method in AccessTools.GetDeclaredMethods(patchClass))
        {
            HarmonyMethod target = HarmonyMethod.Merge(HarmonyMethodExtensions.GetFromMethod(method));
            if (target.declaringType == null || target.methodName == null)
                continue;

            MethodInfo original = AccessTools.Method(target.declaringType, target.methodName, target.argumentTypes);
            var patch = new HarmonyMethod(method);
            bool prefix = method.IsDefined(typeof(HarmonyPrefix));
            _harmony.Patch(original, prefix: prefix ? patch : null, postfix: prefix ? null : patch);
        }
    }
}
