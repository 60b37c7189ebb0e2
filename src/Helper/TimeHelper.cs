using System.Threading;
using System.Windows.Forms;

namespace Helper.Timing
{
    public static class TimeHelper
    {
        /// <summary>
        /// Waits the given time while the application keeps handling its window messages.
        /// </summary>
        public static void SpinApplication(int milliseconds)
        {
            var interval = new Interval();

            while (interval.ElapsedMilliseconds < milliseconds)
            {
                Application.DoEvents();
                Thread.Sleep(1);
            }
        }
    }
}
