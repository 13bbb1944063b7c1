namespace Dravanix.Core.Networking
{
    /// <summary>
    /// The raid network session; its singleton exists only while one runs.
    /// </summary>
    public interface IDravanixNetworkManager
    {
    }
}
