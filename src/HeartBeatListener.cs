/*
 * Logs each heartbeat reply; on the first failed heartbeat it stops the shared heartbeat timer,
 * which setHeartBeatInterval can later restart.
 */
using System;
using Windows.ApplicationModel.Core;
using Windows.UI.Core;

namespace IBM.Fenmeto
{
    class HeartBeatListener : WLRequestListener
    {
        public void onSuccess(WLResponse response)
        {

            WLUtils.LOG(DateTime.Now.ToString() + " HeartBeat Success");
        }

        public void onFailure(WLFailResponse response)
        {

            //Stop the heart beat
            WLUtils.LOG("HeartBeat Failure.Reason is " + response.getResponseText());

            // heartBeatTimer is a DispatcherTimer, so the stop is queued on the main view's UI
            // dispatcher rather than run on the thread delivering the failure.
            CoreApplication.MainView.CoreWindow.Dispatcher.RunAsync(CoreDispatcherPriority.Normal, 
                () => 
                { WLClient.heartBeatTimer.Stop(); } );
        }
    }
}
