using System.Threading.Tasks;
using QuareFen.Core.Contracts.Interfaces;

namespace QuareFen.Core.Contracts
{
    public static class TaskExtensions
    {
        /// <summary>
        /// Lets the task run on unawaited; a fault is logged instead of going unobserved.
        /// </summary>
        public static void Forget(this Task task, ILogger logger)
        {
            task.ContinueWith(
                faultedTask => logger.LogError("An unawaited task failed.", faultedTask.Exception),
                TaskContinuationOptions.OnlyOnFaulted);
        }
    }
}
