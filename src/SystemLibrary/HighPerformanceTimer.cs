using System.Diagnostics;

namespace SystemLibrary
{
    /// <summary>
    /// Measures the time between two readings.
    /// </summary>
    public class HighPerformanceTimer
    {
        /// <summary>
        /// The first reading counts from the moment the timer was constructed.
        /// </summary>
        private Stopwatch m_stopwatch = Stopwatch.StartNew();

        /// <summary>
        /// The seconds since the previous reading.
        /// </summary>
        public double Elapsed
        {
            // Every read restarts the stopwatch, so reading the value also starts the next
            // interval. Two reads in a row give the second one almost zero.
            get
            {
                double seconds = m_stopwatch.Elapsed.TotalSeconds;
                m_stopwatch.Restart();
                return seconds;
            }
        }
    }
}
