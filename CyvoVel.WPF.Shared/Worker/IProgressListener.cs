/*
 * Progress listener taking two display lines; the second defaults to an empty string.
 */
using QuadeVan.Common;

namespace CyvoVel.WPF.Worker {
    public interface IProgressListener : IProgress {
        void UpdateProgress(string line1, string line2 = "");
    }
}
