/*
 * Builds one shared manager that returns a device identifier string. On non-phone Windows it
 * returns the Exchange ActiveSync client device Id GUID as text. On Windows Phone it reads the
 * bytes of the package-specific hardware token and returns them as hex digits. The constructor is
 * private, so callers must obtain the manager through getInstance.
 */
using System;
using System.Linq;
using Windows.Security.ExchangeActiveSyncProvisioning;
using IBM.Fenmeto;
using Windows.Storage;
using Windows.System.Profile;

namespace IBM.Fenmeto
{
    /// <summary>
    /// Class WLDeviceAuthManager.
    /// </summary>
    internal class WLDeviceAuthManager {

        /// <summary>
        /// The authManager
        /// </summary>
        static WLDeviceAuthManager authManager = null;

        /// <summary>
        /// Prevents a default instance of the <see cref="WLDeviceAuthManager"/> class from being created.
        /// </summary>
        private WLDeviceAuthManager() {
        }

        /// <summary>
        /// Gets the instance.
        /// </summary>
        /// <returns>WLDeviceAuthManager.</returns>
        internal static WLDeviceAuthManager getInstance() {
            // Locking on the type object lets only one thread create the manager, so racing
            // callers all get the same instance.
            lock (typeof(WLDeviceAuthManager))
            {
                if (authManager == null)
                {
                    authManager = new WLDeviceAuthManager();
                }
                return authManager;
            }
        }

        /// <summary>
        /// Gets the device UUID.
        /// </summary>
        /// <returns>System.String.</returns>
        internal string getDeviceUUID() {
            if (!WLUtils.isWindowsPhone()){
                EasClientDeviceInformation deviceInfo = new EasClientDeviceInformation();
                return deviceInfo.Id.ToString();
            }
            else{

                Windows.System.Profile.HardwareToken packageSpecificToken = Windows.System.Profile.HardwareIdentification.GetPackageSpecificToken(null);
                Windows.Storage.Streams.IBuffer hardwareId = packageSpecificToken.Id;
                Windows.Storage.Streams.DataReader dataReader = Windows.Storage.Streams.DataReader.FromBuffer(hardwareId);

                // The array is sized to the token's full length so ReadBytes fills it exactly.
                byte[] bytes = new byte[hardwareId.Length];
                dataReader.ReadBytes(bytes);
                // BitConverter gives "0A-1B" for bytes 0x0A, 0x1B, and removing the dashes leaves
                // "0A1B".
                return BitConverter.ToString(bytes).Replace("-", "");

            }
        }
    }
}
