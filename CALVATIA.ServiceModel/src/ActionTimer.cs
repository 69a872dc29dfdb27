/*
 * Runs a subclass's async action repeatedly on a one-shot timer, rescheduling after each run so
 * runs never overlap. StartTimer arms it, Timer_Elapsed runs the action and re-arms it, and
 * StopTimer clears Next and cancels the shared token. TimerRunning and Next are shared across
 * these calls to track the loop. Exceptions from the action go to ErrorHandler with a per-run id.
 */
using System;
using System.Threading.Tasks;
using System.Timers;
using System.Threading;
using System.Runtime.CompilerServices;

namespace CALVATIA.ServiceModel
{
    public abstract class ActionTimer
    {
        private CancellationTokenSource _tokenSource = new CancellationTokenSource();

        private string _name;

        /// <summary>
        /// AutoReset is false, so each Start fires once and Timer_Elapsed re-arms it. The interval
        /// therefore counts from the end of each action. The default is 10 s.
        /// </summary>
        protected ActionTimer() { Timer = new System.Timers.Timer(); Timer.Elapsed += async (s, e) => await Timer_Elapsed().ConfigureAwait(false); Timer.Interval = 10000; Timer.AutoReset = false; }

        protected abstract Task ElapsedAction(CancellationToken cancelToken);

        private System.Timers.Timer Timer { get; }

        public bool TimerRunning { get; private set; }

        public double Interval { get => Timer.Interval; set => Timer.Interval = value; }

        private string TimerId { get; set; }

        private string ClassName => _name ?? (_name = GetType().FullName);

        private bool Next { get; set; }

        public Action<string, string, string, string, Exception> ErrorHandler { get; set; }

        public Action<string, string, string, string> WarningHandler { get; set; }

        protected void Error(string message, Exception ex, [CallerMemberName] string memberName = "") => ErrorHandler?.Invoke(TimerId, ClassName, memberName, message, ex);

        protected void Warning(string message, [CallerMemberName] string memberName = "") => WarningHandler?.Invoke(TimerId, ClassName, memberName, message);

        public void StartTimer()
        {
            if (TimerRunning)
                return;

            // A token cancelled by an earlier StopTimer stays cancelled, and reusing it would stop
            // rescheduling after the first run.
            if (_tokenSource.IsCancellationRequested)
                _tokenSource = new CancellationTokenSource();

            Next = true;
            TimerRunning = true;

            if (!Timer.Enabled)
                Timer.Start();
        }

        private async Task Timer_Elapsed()
        {
            if (!Next)
            {
                TimerRunning = false;
                return;
            }

            // A new id is made per run and passed to the handlers, tying messages to one run.
            TimerId = Guid.NewGuid().ToString();

            try
            {
                await ElapsedAction(_tokenSource.Token).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Error("Failed to elapsed action.", ex);
            }

            // StopTimer may have cleared Next or cancelled the token while the action ran. Either
            // one ends the loop here.
            if (Next && !_tokenSource.Token.IsCancellationRequested)
            {
                Timer.Start();
            }
            else
            {
                TimerRunning = false;
            }
        }

        public async Task StopTimer()
        {
            if (!Next || !TimerRunning)
                return;

            Next = false;

            // A disabled timer here means an action is running or about to run, so the code
            // cancels it and waits.
            if (!Timer.Enabled)
            {
                _tokenSource.Cancel();

                await Task.Run(() =>
                {
                    // Polls every 500 ms for 10 tries, about 5 s. It returns even if the action is
                    // still running.
                    int a = 10;
                    while (TimerRunning)
                    {
                        System.Threading.Thread.Sleep(500);

                        a--;

                        if (a == 0)
                            return;
                    }
                });
            }
            else
            {
                // The timer is waiting and no action is running, so stopping it ends the loop.
                Timer.Stop();
                TimerRunning = false;
            }
        }
    }
}
