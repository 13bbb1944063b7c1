// Replacement of SPT's patch module: applies a patch class's [PatchPrefix]/[PatchPostfix] methods with real Harmony.
using System;
using System.Linq;
using System.Reflection;
using HarmonyLib;

namespace SPT.Reflection.Patching
{
    [AttributeUsage(AttributeTargets.Method)]
    public class PatchPrefixAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class PatchPostfixAttribute : Attribute
    {
    }

    public abstract class ModulePatch
    {
        private readonly Harmony _harmony;

        protected ModulePatch()
        {
            _harmony = new Harmony(GetType().FullName);
        }

        protected abstract MethodBase GetTargetMethod();

        public void Enable()
        {
            MethodBase target = GetTargetMethod()
                ?? throw new InvalidOperationException($"{GetType().Name}: target method is null");
            HarmonyMethod prefix = Find<PatchPrefixAttribute>();
            HarmonyMethod postfix = Find<PatchPostfixAttribute>();
            if (prefix == null && postfix == null)
            {
                throw new InvalidOperationException($"{GetType().Name}: no [PatchPrefix] or [PatchPostfix] method");
            }

            // Only prefix and postfix methods are looked for and applied here, while SPT's
            // ModulePatch also applies [PatchTranspiler] and [PatchFinalizer] methods.
            _harmony.Patch(target, prefix, postfix);
        }

        private HarmonyMethod Find<T>() where T : Attribute
        {
            MethodInfo method = GetType()
                .GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                .FirstOrDefault(m => m.IsDefined(typeof(T)));
            return method == null ? null : new HarmonyMethod(method);
        }
    }
}
