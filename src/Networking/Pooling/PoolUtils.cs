/*
 * Creates and releases the three sub-packet pools together. CreateAll builds the firearm, common
 * and generic pools through their singletons, and ReleaseAll clears them in the same order.
 */
namespace Dravanix.Core.Networking.Pooling
{
    internal static class PoolUtils
    {
        public static void CreateAll()
        {
            FirearmSubPacketPoolManager.Instance.CreatePool();
            CommonSubPacketPoolManager.Instance.CreatePool();
            GenericSubPacketPoolManager.Instance.CreatePool();
        }

        public static void ReleaseAll()
        {
            FirearmSubPacketPoolManager.Release();
            CommonSubPacketPoolManager.Release();
            GenericSubPacketPoolManager.Release();
        }
    }
}
