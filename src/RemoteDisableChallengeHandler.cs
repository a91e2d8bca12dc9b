/*
 * Handles a server challenge realm that can show notices to the user or lock the app with an
 * access-denied dialog. On a challenge, handleChallenge reads the message, id and type, compares
 * the id with one saved in the app's local settings, shows a dialog when needed, saves the id, and
 * then answers with that id. On failure, handleFailure builds an access-denied dialog whose
 * buttons depend on the download link and a config flag. Both kinds of dialog are shown through
 * CustomMessageDialog on the main view's UI dispatcher, and the WLClient instance's
 * connectInProgress flag is then set to false. CustomMessageDialog wraps a MessageDialog with
 * optional upgrade and close commands.
 */
using System;
using System.Threading.Tasks;
using Windows.ApplicationModel.Core;
using Windows.Foundation;
using Windows.Storage;
using Windows.UI.Core;
using Windows.UI.Popups;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace IBM.Fenmeto
{
    public class RemoteDisableChallengeHandler : WLChallengeHandler
    {
        private static readonly String NOTIFY_MESSAGE = "NOTIFY";
        /// <summary>
        /// Keys into the challenge and error JSON; the message id key also names the local setting
        /// that remembers the last message shown.
        /// </summary>
        private static readonly String PROTOCOL_MESSAGE_TYPE = "messageType";
        private static readonly String PROTOCOL_MESSAGE_ID = "messageId";
        private static readonly String PROTOCOL_MESSAGE = "message";
        private static readonly String PROTOCOL_DOWNLOAD_LINK = "downloadLink";
        private static readonly String ACCESS_DENIED = "ACCESS_DENIED";
        private static readonly String PROTOCOL_ERROR_MESSAGE = "Protocol Error - could not parse JSON object";

        public RemoteDisableChallengeHandler(string realm) : base(realm)
        {
        }

        public override void handleSuccess(JObject identity)
        {
            
        }

        public override async void handleChallenge(JObject challenge)
        {
            try
            {
                String message = challenge.Value<string>(PROTOCOL_MESSAGE);
                String messageId = challenge.Value<string>(PROTOCOL_MESSAGE_ID);
                String messageType = challenge.Value<string>(PROTOCOL_MESSAGE_TYPE);

                // Stays null until a message has been shown once, so the first message on a device
                // always passes the display check.
                String storedMessageId = null;
                ApplicationDataContainer localSettings = ApplicationData.Current.LocalSettings;
                if (localSettings.Values[PROTOCOL_MESSAGE_ID] != null)
                {
                    storedMessageId = (String)localSettings.Values[PROTOCOL_MESSAGE_ID];
                }

                if (isDisplayMessageDialogue(storedMessageId, messageId, messageType))
                {
                    await createAndShowMessageDialogue(message, messageId);
                    // The id is saved after the dialog call returns, so a later NOTIFY with the
                    // same id is not shown again.
                    localSettings.Values[PROTOCOL_MESSAGE_ID] = messageId;
                }
                // The challenge is answered whether or not a dialog was shown.
                submitChallengeAnswer(messageId);
            }
            catch (JsonReaderException e)
            {
                // JSON parse errors are turned into a generic protocol error.
                throw new Exception(PROTOCOL_ERROR_MESSAGE);
            }
             
        }

        private async Task<bool> createAndShowMessageDialogue(string message, String messageId)
        {
            IAsyncOperation<IUICommand> result = null;
            await CoreApplication.MainView.CoreWindow.Dispatcher.RunAsync(
                CoreDispatcherPriority.Normal,
                async () =>
                {
                    // No title and no download link, with upgrade off and close on, gives a
                    // body-only dialog with a single close button.
                    new CustomMessageDialog(message, null, null,false,true).showDialog();
                    
                });
            WLClient.getInstance().connectInProgress = false;
            return result == null;
        }

        /// <summary>
        /// Only a NOTIFY whose id equals the stored id is suppressed. With stored "7": NOTIFY "7"
        /// returns false, NOTIFY "8" returns true, and any other type with id "7" returns true.
        /// </summary>
        private bool isDisplayMessageDialogue(String storedMessageId, String messageId, String messageType)
        {
            if (messageType == null || !messageType.Equals(NOTIFY_MESSAGE))
            {
                return true;
            }
            if (storedMessageId == null || !storedMessageId.Equals(messageId))
            {
                return true;
            }
            return false;
        }

        public override void handleFailure(JObject error)
        {
            try
            {
                createAndShowDisableDialogue(error.Value<string>(PROTOCOL_MESSAGE), error.Value<String>(PROTOCOL_DOWNLOAD_LINK));
            }
            catch (JsonReaderException e)
            {
                throw new Exception(PROTOCOL_ERROR_MESSAGE);
            }
        }

        private void createAndShowDisableDialogue(string message, String downloadLink)
        {
            CoreApplication.MainView.CoreWindow.Dispatcher.RunAsync(
               CoreDispatcherPriority.Normal,
               () =>
               {
                   WLMessages msg = WLMessages.getInstance();
                   CustomMessageDialog messageDialog = null;
                   // With the flag set, a link gives an upgrade button only. Without a link the
                   // dialog keeps close, so it is never left with no buttons. With the flag clear,
                   // a link gives both buttons.
                   if (WLConfig.getWLConfig().isHideCloseButtonOnRemoteDisableDialogue())
                   {
                       if (downloadLink != null)
                       {
                           messageDialog = new CustomMessageDialog(msg.getGlobalizedMessage(ACCESS_DENIED), message, downloadLink,true,false);
                       }
                       else
                       {
                           messageDialog = new CustomMessageDialog(msg.getGlobalizedMessage(ACCESS_DENIED), message, downloadLink,false,true);
                       }
                   }
                   else
                   {
                       if (downloadLink != null)
                       {
                           messageDialog = new CustomMessageDialog(msg.getGlobalizedMessage(ACCESS_DENIED), message, downloadLink, true, true);
                       }
                       else
                       {
                           messageDialog = new CustomMessageDialog(msg.getGlobalizedMessage(ACCESS_DENIED), message, downloadLink, false,true);
                       }
                   }
                   messageDialog.showDialog();
               });
            WLClient.getInstance().connectInProgress = false;
        }
    }

    class CustomMessageDialog
    {
        private static readonly String CLOSE_ID = "CLOSE";
        private static readonly String UPGRADE_ID = "UPGRADE";
        private MessageDialog md;
        private String downloadURL;
        WLMessages msg = WLMessages.getInstance();

        /// <summary>
        /// A null title gives a dialog with only a body.
        /// </summary>
        public CustomMessageDialog(String content, String title, String downloadUrl, Boolean upgrade, Boolean close)
        {
            if (title != null)
            {
                md = new MessageDialog(content, title);
            }
            else
            {
                md = new MessageDialog(content);
            }
            downloadURL = downloadUrl;
            UICommand upgradeCommand = new UICommand(msg.getGlobalizedMessage(UPGRADE_ID), new UICommandInvokedHandler(Upgrade_Handler));
            UICommand closeCommand = new UICommand(msg.getGlobalizedMessage(CLOSE_ID), new UICommandInvokedHandler(Close_Handler), 0);
            // Counts the commands added before close. Close's cancel index is 0 when it stands
            // alone and 1 when upgrade comes first, so dismissing the dialog maps to close.
            uint commandCount = 0;
            if (upgrade)
            {
                md.Commands.Add(upgradeCommand);
                commandCount++;
            }
            if (close)
            {
                md.CancelCommandIndex = commandCount;
                md.Commands.Add(closeCommand);
            }
        }

        private void Close_Handler(IUICommand command)
        {
            
        }

        /// <summary>
        /// Opens the download link with the system's default handler. The link must be an absolute
        /// URI, and callers turn upgrade on only when they have a non-null link.
        /// </summary>
        private async void Upgrade_Handler(IUICommand command)
        {
            await Windows.System.Launcher.LaunchUriAsync(new Uri(downloadURL, UriKind.Absolute));
        }

        public void showDialog()
        {
            // ShowAsync is not awaited, so this returns before the user picks a command.
            md.ShowAsync();
        }
    }
}
