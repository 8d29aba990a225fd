using System;
using System.Timers;

namespace K2Data
{
    #region K2ServiceAction
    /// <summary>
    /// A timer that fires once each time it is started, and tells whether its tick is working
    /// and when it runs next.
    /// </summary>
    public class K2ServiceAction
    {
        #region Variables
        private readonly Timer m_Timer = new Timer();
        private readonly double m_Interval;
        private readonly double m_FirstInterval;

        /// <summary>
        /// Set by Stop(true), the tick's own call, and cleared by the tick when it ends.
        /// </summary>
        public bool OnTick { get; set; }
        public DateTime NextRun { get; private set; } = DateTime.MinValue;
        #endregion Variables

        #region Constructor
        public K2ServiceAction(EventHandler Tick, double Interval, double FirstInterval)
        {
            m_Interval = Interval;
            m_FirstInterval = FirstInterval;

            m_Timer.AutoReset = false;
            m_Timer.Elapsed += (sender, e) => Tick(sender, e);
        }
        #endregion Constructor

        #region Start/Stop
        /// <summary>
        /// Arms the timer for the first interval (bFirst) or the regular one.
        /// </summary>
        public void Start(bool bFirst)
        {
            double Interval = (bFirst ? m_FirstInterval : m_Interval);

            m_Timer.Stop();
            m_Timer.Interval = Interval;
            this.NextRun = DateTime.Now.AddMilliseconds(Interval);
            m_Timer.Start();
        }

        /// <summary>
        /// Disarms the timer. bOnTick is true only on the tick's own call, which marks the tick
        /// as working; other calls leave OnTick alone, since StopTimers(true) waits on it.
        /// </summary>
        public void Stop(bool bOnTick)
        {
            m_Timer.Stop();
            this.NextRun = DateTime.MinValue;

            if (bOnTick)
            {
                this.OnTick = true;
            }
        }
        #endregion Start/Stop
    }
    #endregion K2ServiceAction
}
