/*
 * Handles the fob sync and fob write-settings events by reading the fob's info from the encoder,
 * running a sync through a Fob object, and reporting the outcome to the worker listener. Both
 * event types take the same sync path. Sync failures and exceptions passed to OnException each end
 * in an info screen whose action re-raises the original event, so the user can retry the whole
 * process.
 */
using QuadeVan.Fobs;
using QuadeVan.HID;
using QuadeVan.Helpers;
using QuadeVan.Models.HW;
using QuadeVan.Models;
using CyvoVel.WPF.Events;
using CyvoVel.WPF.Properties;
using CyvoVel.WPF.Worker;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace CyvoVel.CAW.WPF.Worker
{
    public class FobActionHandler : AbstractActionHandler
    {
        public FobActionHandler(IWorkerListener workerListener) : base(workerListener)
        {
        }

        /// <summary>
        /// Only these two event types are claimed; every other type yields false.
        /// </summary>
        public override bool CanPerform(AppEventTypes eventType)
        {
            return eventType switch
            {
                AppEventTypes.ACTION_FOB_SYNC or AppEventTypes.ACTION_FOB_WRITE_SETTINGS => true,
                _ => false,
            };
        }

        /// <summary>
        /// The exception message becomes the screen title, with a generic device communication
        /// error as the single tip. Passing the original appEvent means the retry button restarts
        /// the same action.
        /// </summary>
        protected override void OnException(Exception e, AppEvent appEvent)
        {
            SupportLog.log("AppEvent: " + appEvent.EventType.ToString(), true);
            SupportLog.log(e);

            string msg = e.Message;
            string details = Resources.device_communication_err;
            string retryLbl = Resources.retry_lbl;
            List<string> tipList = new() { details };

            // give user retry to start process again
            mWorkerListener.ShowInfoAction(msg, true, true, retryLbl, tipList, appEvent);
        }

        protected override async Task PerformAction(Encoder encoder, AppEvent appEvent)
        {
            switch (appEvent.EventType)
            {
                case AppEventTypes.ACTION_FOB_SYNC:
                case AppEventTypes.ACTION_FOB_WRITE_SETTINGS:
                    await SyncFob(encoder, appEvent);
                    break;
                default:
                    SupportLog.log("Unknown AppEvent: " + appEvent.EventType.ToString(), true);
                    break;
            }
        }

        private async Task SyncFob(Encoder encoder, AppEvent appEvent)
        {
            FobInfo fobInfo = null;

            // Authentication is awaited before any progress is shown or anything is read from the
            // fob.
            await CheckAuthentication();

            mWorkerListener.ShowProgress(Resources.getting_fob_info_msg);

            // read fob info
            fobInfo = await Task.Run(() =>
            {
                // The read runs on a pool thread, so the awaiting caller is not blocked while the
                // encoder works.
                return FobHelper.ReadFobInfo(encoder);
            });

            // create the fob object
            Fob fob = new(fobInfo, encoder, this, this);

            // try to sync fob
            FobResponse response = await fob.Sync();

            if (response.Success)
            {
                // A successful sync can report the fob as deleted. In that case the screen offers
                // a done action that raises ACTION_RESET instead of replaying the event.
                if (response.Deleted)
                {
                    // show deleted msg
                    string msg = Resources.fob_deleted_title;
                    string details = Resources.fob_deleted_msg;
                    string doneLbl = Resources.done_lbl;
                    List<string> tipList = new() { details };

                    mWorkerListener.ShowInfoAction(msg, true, false, doneLbl, tipList, new AppEvent(AppEventTypes.ACTION_RESET));
                }
                else
                {
                    mWorkerListener.ShowFobInfo(fob.FobInfo, fob.FobMeta, fob.ContactMeta);
                }
            }
            else
            {
                // On failure the response supplies both the title and the single tip, and the
                // retry action replays the original event.
                string title = response.Title;
                string msg = response.Message;
                string retryLbl = Resources.retry_lbl;
                List<string> tipList = new() { msg };

                mWorkerListener.ShowInfoAction(title, true, true, retryLbl, tipList, appEvent);
            }
        }
    }
}
