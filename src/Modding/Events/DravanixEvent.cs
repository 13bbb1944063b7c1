namespace Dravanix.Core.Modding.Events
{
    /// <summary>
    /// Base of every event raised through <see cref="DravanixEventDispatcher"/>.
    /// </summary>
    public abstract class DravanixEvent
    {
    }

    public class DravanixRaidStartedEvent : DravanixEvent
    {
    }

    public class DravanixGameEndedEvent : DravanixEvent
    {
    }
}
