using System;
using Windows.Foundation.Collections;
using Windows.Storage;

namespace IBM.Fenmeto
{
	using AuthWinRT;
	using Newtonsoft.Json.Linq;
	using Windows.Security.ExchangeActiveSyncProvisioning;
	using Windows.Security.Cryptography.Core;
	using Windows.Security.Cryptography;
	using Windows.System.Profile;
	using Windows.ApplicationModel;
	using Windows.ApplicationModel.Core;

	/// <summary>
	/// Administration of the main realm handshake.
	/// </summary>
	public class AuthenticityChallengeHandler : WLChallengeHandler
	{
		private WLConfig wlConfig = WLConfig.getWLConfig();
		private static readonly String PROTOCOL_ERROR_MESSAGE = "Application will exit because wrong JSON arrived when processing it from AntiXSRFChallengeHandler with ";

		private static readonly String CHALLENGE_DATA = "WL-Challenge-Data";

		/// <summary>
		/// Init class with a main realm -> myApp
		/// </summary>
		/// <param name="realm"></param>
		public AuthenticityChallengeHandler(String realm)
			: base(realm)
		{
		}


		/// <summary>
		/// Acknowledgement from server.
		/// </summary>
		/// <param name="JObject">identity</param>
		public override void handleSuccess(JObject identity)
		{
		}

		/// <summary>
		/// Acknowledgement from server.
		/// </summary>
		/// <param name="JObject">error</param>
		public override void handleFailure(JObject error)
		{
		}

		/// <summary>
		/// Pass the challenge parameters, the application id and the package family name to the native method in AuthWinRT and submit its result as the challenge answer.
		/// </summary>
		/// <param name="JObject">challenge - JSON object that contains challenge value</param>
		public override void handleChallenge(JObject challenge)
		{
			// The challenge data is expected in the form "parameters+sid". Without a '+', reading
			// parts[1] throws IndexOutOfRangeException.
			String initialMessage = challenge.Value<String>(CHALLENGE_DATA);
			if (initialMessage != null)
			{
				String[] parts = initialMessage.Split('+');
				String protocolPartySid = parts[1];
				string[] keys = protocolPartySid.Split('-');
				String parameters = parts[0];
				String response = null;
				// The phone and store platforms use different native components to compute the
				// answer.
				if (WLUtils.isWindowsPhone())
				{
					response = hashDataWP(parameters);
				}
				else
				{
					response = hashData(parameters);
				}

				submitChallengeAnswer(response);
			}
		}

		private string hashData(string parameters)
		{
			try
			{
				string packageFamilyName = Package.Current.Id.FamilyName;
				string appId = wlConfig.getAppId();
				ProccessAppAuthClass cp = new ProccessAppAuthClass();
				// Any exception results in null, and that null is still submitted as the challenge
				// answer.
				return cp.appAuth(parameters, appId, packageFamilyName);

			}
			catch (Exception)
			{
				return null;
			}

		}

		private string hashDataWP(string parameters)
		{
			try
			{
				string packageFamilyName = Package.Current.Id.FamilyName;
				string appId = wlConfig.getAppId();
				AuthWinRTwp.ProccessAppAuthClassWP aw = new AuthWinRTwp.ProccessAppAuthClassWP();
				return aw.appAuth(parameters, appId, packageFamilyName);
			}
			catch (Exception)
			{
				return null;
			}
		}
	}
}
