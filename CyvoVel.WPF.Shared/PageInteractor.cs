/*
 * Contract for a page's reaction to back, cancel and app events, each asynchronous.
 */
using CyvoVel.WPF.Events;
using System.Threading.Tasks;

namespace CyvoVel.WPF {
    public interface PageInteractor {
        Task GoBack();
        Task Cancel();
        Task HandleAppEvent(AppEvent appEvent);
    }
}
