using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;

namespace APIManager
{
    /// <summary>
    /// Other mods may carry their own copy of this plugin's public API types, to compile against it
    /// without a hard dependency. Patch makes every other loaded assembly's copy of the types in the
    /// given namespaces answer through this assembly: each public static method of a same-named type
    /// is replaced by a call to this assembly's method of the same name and parameter types. Enum
    /// arguments and results cross by value. Assemblies loaded later are routed as they load.
    /// </summary>
    public static class Patcher
    {
        private static readonly Assembly _own = typeof(Patcher).Assembly;
        private static readonly Harmony _harmony = new Harmony("APIManager.Patcher." + _own.GetName().Name);
        private static readonly Dictionary<MethodBase, MethodInfo> _routes = new Dictionary<MethodBase, MethodInfo>();
        private static Type[] _apiTypes = Array.Empty<Type>();

        public static void Patch(string[] namespaces)
        {
            _apiTypes = _own.GetTypes().Where(t => t.IsPublic && Array.IndexOf(namespaces, t.Namespace) >= 0).ToArray();
            AppDomain.CurrentDomain.AssemblyLoad += (_, args) => Route(args.LoadedAssembly);
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                Route(assembly);
            }
        }

        private static void Route(Assembly other)
        {
            if (other == _own || other.IsDynamic)
                return;

            const BindingFlags publicStatic = BindingFlags.Public | BindingFlags.Static | BindingFlags.DeclaredOnly;
            foreach (Type apiType in _apiTypes)
            {
                Type? copy = other.GetType(apiType.FullName!, false);
                if (copy == null)
                    continue;

                foreach (MethodInfo method in copy.GetMethods(publicStatic))
                {
                    MethodInfo? target = apiType.GetMethods(publicStatic).FirstOrDefault(m => m.Name == method.Name && Signature(m) == Signature(method));
                    if (target == null || method.IsGenericMethodDefinition)
                        continue;

                    _routes[method] = target;
                    string router = method.ReturnType == typeof(void) ? nameof(RouteVoid) : nameof(RouteResult);
                    _harmony.Patch(method, prefix: new HarmonyMethod(typeof(Patcher), router));
                }
            }
        }

        private static string Signature(MethodInfo method) => string.Join(",", method.GetParameters().Select(p => p.ParameterType.ToString()));

        private static bool RouteResult(object[] __args, MethodBase __originalMethod, ref object? __result)
        {
            __result = Cross(Invoke(__originalMethod, __args), ((MethodInfo)__originalMethod).ReturnType);
            return false;
        }

        private static bool RouteVoid(object[] __args, MethodBase __originalMethod)
        {
            Invoke(__originalMethod, __args);
            return false;
        }

        private static object? Invoke(MethodBase original, object[] args)
        {
            MethodInfo target = _routes[original];
            ParameterInfo[] parameters = target.GetParameters();
            object?[] crossed = new object?[args.Length];
            for (int i = 0; i < args.Length; i++)
            {
                crossed[i] = Cross(args[i], parameters[i].ParameterType);
            }
            return target.Invoke(null, crossed);
        }

        /// <summary>
        /// An enum value becomes the same value of the other side's enum; anything else passes as it is.
        /// </summary>
        private static object? Cross(object? value, Type type) => value != null && type.IsEnum ? Enum.ToObject(type, value) : value;
    }
}
