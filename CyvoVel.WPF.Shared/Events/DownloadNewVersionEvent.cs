/*
 * Payload-free event requesting DOWNLOAD_NEW_VERSION; the type is fixed by the constructor.
 */
namespace CyvoVel.WPF.Events {
    public class DownloadNewVersionEvent : AppEvent {
        public DownloadNewVersionEvent() : base(AppEventTypes.DOWNLOAD_NEW_VERSION) { }
    }
}
