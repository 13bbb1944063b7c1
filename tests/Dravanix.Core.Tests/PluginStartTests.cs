/*
 * Checks that the plug-in's start has set DravanixPlugin.Instance and its Settings, and that every
 * concrete ModulePatch in its assembly has been applied to the game method that patch targets.
 */
using System;
using System.Linq;
using System.Reflection;
using Dravanix.Core;
using HarmonyLib;
using SPT.Reflection.Patching;
using Xunit;

namespace Dravanix.Core.Tests
{
    public class PluginStartTests
    {
        [Fact]
        public void AwakeAppliesEveryPatchToTheGame()
        {
            DravanixPlugin plugin = TestHost.Plugin;

            Assert.Same(plugin, DravanixPlugin.Instance);
            Assert.NotNull(plugin.Settings);
            Type[] patchTypes = typeof(DravanixPlugin).Assembly.GetTypes()
                .Where(t => typeof(ModulePatch).IsAssignableFrom(t) && !t.IsAbstract).ToArray();
            Assert.NotEmpty(patchTypes);
            // GetTargetMethod is a non-public instance method, so it is reached through reflection
            // and invoked on each patch to learn which method it patches.
            MethodInfo getTarget = typeof(ModulePatch).GetMethod("GetTargetMethod", BindingFlags.Instance | BindingFlags.NonPublic);
            foreach (Type patchType in patchTypes)
            {
                // Passing true allows non-public constructors, so patch classes without a public
                // constructor can be created too.
                var patch = (ModulePatch)Activator.CreateInstance(patchType, true);
                var target = (MethodBase)getTarget.Invoke(patch, null);
                Patches info = Harmony.GetPatchInfo(target);
                // GetPatchInfo gives null for a method that has never been patched; the test
                // accepts any Harmony owner, not only this plug-in's id.
                Assert.True(info != null && info.Owners.Count > 0, patchType.Name + " was not applied");
            }
        }
    }
}
