/*
 * Handles only the UpgradeEncoder worker event by awaiting UpgradeEncoder for the given encoder.
 * When OnException is invoked, it logs the event type and the exception, then has the worker
 * listener show the error with back and retry options.
 */
using QuadeVan.HID;
using QuadeVan.Helpers;
using CyvoVel.WPF.Events;
using CyvoVel.WPF.Properties;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace CyvoVel.CAW.WPF.Worker
{
    public class EncoderActionHandler : AbstractActionHandler
    {
        public EncoderActionHandler(IWorkerListener workerListener) : base(workerListener)
        {
        }

        public override bool CanPerform(AppEventTypes eventType)
        {
            if (eventType == AppEventTypes.UpgradeEncoder)
            {
                return true;
            }
            return false;
        }

        protected override void OnException(Exception e, AppEvent appEvent)
        {
            SupportLog.log("AppEvent: " + appEvent.EventType.ToString(), true);
            SupportLog.log(e);
            string message = e.Message;
            string details = Resources.device_communication_err;
            string retryText = Resources.retry_lbl;
            List<string> infos = new List<string> { details };
            // The exception text is the headline and the generic device-communication message is
            // the only detail line. The original event goes along with the retry label.
            mWorkerListener.ShowInfoAction(message, showAction: true, showBack: true, retryText, infos, appEvent);
        }

        protected override async Task PerformAction(Encoder encoder, AppEvent appEvent)
        {
            if (appEvent.EventType == AppEventTypes.UpgradeEncoder)
            {
                await UpgradeEncoder(encoder);
            }
            else
            {
                // Unmatched event types are only logged; nothing is thrown here.
                SupportLog.log("Unknown AppEvent: " + appEvent.EventType.ToString(), true);
            }
        }
    }
}
