using System;
using Windows.Security.ExchangeActiveSyncProvisioning;
using Newtonsoft.Json.Linq;
using Windows.System.Profile;
using Windows.Storage.Streams;

namespace IBM.Fenmeto
{
    /// <summary>
    /// Class BaseDeviceAuthChallengeHandler.
    /// </summary>
    public abstract class BaseDeviceAuthChallengeHandler : WLChallengeHandler
    {

        /// <summary>
        /// Called when device authentication data is ready.
        /// </summary>
        /// <param name="data">The data.</param>
        protected abstract void onDeviceAuthDataReady(JObject data);

        /// <summary>
        /// Initializes a new instance of the <see cref="BaseDeviceAuthChallengeHandler" /> class.
        /// </summary>
        /// <param name="realm">The realm.</param>
        public BaseDeviceAuthChallengeHandler(String realm) : base(realm)
        {
        }

        /// <summary>
        /// Gets the device authentication data and passes it to <see cref="onDeviceAuthDataReady" />.
        /// </summary>
        /// <param name="token">The token.</param>
        protected void getDeviceAuthDataAsync(string token)
        {
            JObject data = new JObject();
            JObject app = new JObject();
            JObject device = new JObject();

            WLClient instance = WLClient.getInstance();

            // The payload nests app id and version under "app", and device id, OS and environment
            // under "device", next to the server token.
            app.Add(WLConsts.ID, instance.getConfig().getAppId());
            app.Add(WLConsts.VERSION, instance.getConfig().getApplicationVersion());

            // Must be the same id the device manager gives elsewhere, or the server will not match
            // this device.
            string deviceUUID = WLDeviceAuthManager.getInstance().getDeviceUUID();

            device.Add("id", deviceUUID);
            EasClientDeviceInformation deviceInfo = new EasClientDeviceInformation();
            device.Add("os", deviceInfo.OperatingSystem);
            WLConfig config = WLConfig.getWLConfig();
            device.Add("environment", config.getEnvironment());

            data.Add("app", app);
            data.Add("device", device);
            data.Add("token", token);

            onDeviceAuthDataReady(data);
        }

    }
}
