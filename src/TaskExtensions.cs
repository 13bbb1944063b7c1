using System.Threading.Tasks;
using Dravanix.Core.Main.Utils;

namespace Dravanix.Core
{
    internal static class TaskExtensions
    {
        /// <summary>Runs the task unobserved; a fault is logged as a warning.</summary>
        public static void Forget(this Task task)
        {
            task.ContinueWith(
                t => DravanixGlobals.LogWarning($"Background task failed: {t.Exception?.GetBaseException()}", nameof(Forget)),
                TaskContinuationOptions.OnlyOnFaulted);
        }
    }
}
