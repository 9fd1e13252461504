// Stand-in for Interop.Scheduler, the COM interop assembly of the scheduler's type library:
// the interface alone, as the timer host calls it.
namespace Interop.Scheduler
{
    /// <summary>
    /// The scheduler interface that the timer host drives.
    /// </summary>
    public interface IScheduler
    {
        void Start(bool externalTimerMode);
        void Operate();
        int OperateEx();
        void ShutDown();
    }
}
