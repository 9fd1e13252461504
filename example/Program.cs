// Stand-in for the timer host that drives the NetworkRouterTaskScheduler COM component: it starts
// the component, calls OperateEx on a timer thread at the interval that each call returns, and
// shuts the component down when a line is entered or the input ends.  NOM is the database that
// NomAccessor finds (NOM_CONNECTION, else Nom.db in the working folder).
using System;
using System.Threading;
using ValreNex.Scheduling;

NetworkRouterTaskScheduler oScheduler = new NetworkRouterTaskScheduler();
oScheduler.Start(true);
using ManualResetEvent oStop = new ManualResetEvent(false);
Thread oTimer = new Thread(() =>
{
    while (!oStop.WaitOne(oScheduler.OperateEx()))
    {
    }
});
oTimer.Start();
Console.ReadLine();
oStop.Set();
oTimer.Join();
oScheduler.ShutDown();
