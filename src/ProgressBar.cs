using System;

namespace ImageDiags
{
    /// <summary>
    /// A text progress bar on the console, e.g. "[##########----------]  50%".
    /// </summary>
    public class ProgressBar : IDisposable
    {
        private const int BLOCK_COUNT = 20;
        private readonly object progressLock = new object();
        private int shownPercent = -1;
        private bool disposed = false;

        /// <summary>
        /// Shows progress from 0 to 1. It may be called from any thread.
        /// </summary>
        public void Report(double value)
        {
            int percent = (int)(Math.Max(0, Math.Min(1, value)) * 100);
            lock (progressLock)
            {
                if (disposed || percent == shownPercent)
                    return;
                shownPercent = percent;
                int blocks = percent * BLOCK_COUNT / 100;
                Console.Write("\r[{0}{1}] {2,3}%", new string('#', blocks), new string('-', BLOCK_COUNT - blocks), percent);
            }
        }

        public void Dispose()
        {
            lock (progressLock)
            {
                if (!disposed && shownPercent >= 0)
                    Console.WriteLine();
                disposed = true;
            }
        }
    }
}
