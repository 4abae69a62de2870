using System;

namespace QuadeVan.Common
{
    // Interface for those who want to show progress (usually on the screen)
    public interface IProgress
    {
        /// <summary>
        /// progress counts up toward total; both are in whatever unit the caller picks.
        /// </summary>
        void UpdateProgress(int progress, int total);
    }
}
