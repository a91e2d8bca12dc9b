/*
 * Finishes a connect call: InitRequestListener is the request listener for the init request, and
 * it passes the result to the caller's listener, which connect stored in the request options. On
 * success it also starts the heartbeat timer once. In both outcomes it then clears
 * connectInProgress so connect can be called again.
 */
using System;
using Windows.UI.Xaml;
using Windows.UI.Core;
using Windows.ApplicationModel.Core;

namespace IBM.Fenmeto
{
    class InitRequestListener : WLRequestListener
    {
        public void onSuccess(WLResponse response)
        {
            // The DispatcherTimer must be created and started on the UI thread, so this work is
            // queued; the caller's listener may run before it.
            CoreApplication.MainView.CoreWindow.Dispatcher.RunAsync(CoreDispatcherPriority.Normal,
                () =>
                {
                    // Runs only when the interval is positive and no timer exists yet, so a second
                    // connect does not add a second timer or Tick handler.
                    if (WLClient.HEARTBEAT_INTERVAL > 0 && WLClient.heartBeatTimer == null)
                    {
                        WLClient.heartBeatTimer = new DispatcherTimer();

                        WLClient.heartBeatTimer.Interval = System.TimeSpan.FromSeconds(WLClient.HEARTBEAT_INTERVAL);

                        WLClient.heartBeatTimer.Tick += WLClient.getInstance().sendHeartBeat;
                        WLClient.heartBeatTimer.Start();
                    }
                } );

            // The listener is null-checked because connect stores whatever listener it was given.
            WLResponseListener listener = response.getOptions().getResponseListener();

            if (listener != null)
            {
                listener.onSuccess(response);
            }
            //Reset the connect in progress flag
            WLClient.getInstance().connectInProgress = false;

            
        }

        public void onFailure(WLFailResponse response)
        {
            WLResponseListener listener = response.getOptions().getResponseListener();

            if (listener != null)
            {
                listener.onFailure(response);
            }
            //Reset the connect in progress flag
            WLClient.getInstance().connectInProgress = false;

        }
    }
}
