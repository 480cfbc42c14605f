/*
 * Base class for telemetry senders that sends again after the network changes. Each instance
 * subscribes a static callback to Network.AddressChanged, and that callback starts one timer
 * shared by all instances. The timer fires once, 120000 ms (two minutes) later, and calls Send if
 * SystemInfo.hasConnection reports a connection. Send and the other virtual members do nothing
 * here and are overridden by subclasses. A static instance count, raised in the constructor and
 * lowered in Dispose, decides when the shared timer is dropped.
 */
using System;
using Excal;
using System.Timers;
using System.Net.NetworkInformation;
using utilities;


namespace Excal.Telemetry
{
    public class EventService : IDisposable
    {
        private const int WAIT_NETWORKCHANGE_EVENT_TIMEOUT_MS = 120000; //Wait for finishing the network change
        /// <summary>
        /// Static and shared; it is created by whichever instance is constructed while it is null.
        /// </summary>
        private static Timer NetworkChangeTimer;
        private static int instanceCount;
        private bool disposed = false;

        protected EventService()
        {
            if (NetworkChangeTimer == null)
            {
                NetworkChangeTimer = new Timer(WAIT_NETWORKCHANGE_EVENT_TIMEOUT_MS);
                // The handler is an instance method, so the timer calls Send on the instance that
                // created it, not on instances made later.
                NetworkChangeTimer.Elapsed += NetworkChangeTimerHandler;
                // With AutoReset false the timer fires once per Start; the next address change has
                // to call Start again to arm it.
                NetworkChangeTimer.AutoReset = false;     // make it fire only once
            }

            Network.AddressChanged.Subscribe(NetworkAddressChangedCb);
            System.Threading.Interlocked.Increment(ref instanceCount);
        }

        protected static void NetworkAddressChangedCb(object sender, EventArgs ev)
        {
            Utils.Log.Debug(String.Format("Telemetry.NetworkAddressChangedCb"));

            NetworkChangeTimer.Start();
        } 
 
        private void NetworkChangeTimerHandler(Object source, ElapsedEventArgs e)
        {
            Utils.Log.Info(String.Format("Entering NetworkChangeTimerHandler"));
            try
            {
                // Without a connection the handler only logs: nothing is sent, and nothing runs
                // again until a later address change starts the timer.
                if (!SystemInfo.hasConnection())
                {
                    Utils.Log.Info(String.Format("NetworkChangeTimerHandler Stop EventManager Timer"));
                }
                else
                {
                    Utils.Log.Info(String.Format("NetworkChangeTimerHandler start EventManager Timer"));
                    Send();
                }
            }
            catch (Exception ex)
            {
                // Exceptions from Send are caught and logged here so they do not escape on the
                // timer's thread.
                Utils.Log.Error(String.Format("Telemetry.NetworkAddressChangedCb(): Got Exception:{0}", ex));
            }
            Utils.Log.Info(String.Format("Leaving NetworkChangeTimerHandler"));
        }
        
        /// <summary>
        /// Base versions are no-ops; Telemetry overrides them to forward each call to its
        /// EventManager.
        /// </summary>
        public virtual void StartTimer() { }
        
        public virtual void StopTimer() { }
        
        public virtual void Send() { }

        /// <summary>
        /// Runs only for instances never disposed, since Dispose suppresses finalization; it
        /// unsubscribes but does not lower instanceCount.
        /// </summary>
        ~EventService()
        {
            Network.AddressChanged.Unsubscribe(NetworkAddressChangedCb);
        }

       public virtual void GenerateEvent(LogEvent eventType) { }

       public virtual void batchSend(String file) { }

       public virtual void appendLastStatus(String file) { }

       public virtual void Dispose()
       { 
            this.Dispose(true);
            // Suppressing finalization stops the finalizer from unsubscribing a second time.
            GC.SuppressFinalize(this);
       }

       public virtual void Dispose(bool disposing)
       {
            // The disposed flag turns repeat calls into no-ops, so instanceCount drops only once
            // per instance.
            if (!this.disposed)
            {
                if (disposing)
                {
                    Network.AddressChanged.Unsubscribe(NetworkAddressChangedCb);
                }

                // Clears the shared timer once the last instance is disposed. The next constructor
                // builds a new one.
                if (System.Threading.Interlocked.Decrement(ref instanceCount) == 0)
                {
                    NetworkChangeTimer = null;
                }
                this.disposed = true;
            }
       }
    }
}
