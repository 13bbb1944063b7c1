using Dravanix.Core;
using UnityEngine;
using Xunit;

// The plug-in, its patches and the engine stand-in are process-wide, as in the game: tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Dravanix.Core.Tests
{
    /// <summary>Starts the plug-in once, the way the loader does, and steps engine frames.</summary>
    internal static class TestHost
    {
        private static DravanixPlugin _plugin;

        public static DravanixPlugin Plugin => _plugin ??= new GameObject("BepInEx_Manager").AddComponent<DravanixPlugin>();

        public static void Frames(int count = 1)
        {
            for (int i = 0; i < count; i++)
            {
                EngineStub.RunFrame();
            }
        }
    }
}
