using System;
using System.Resources;
using Windows.Foundation.Collections;
using Windows.Storage;

namespace IBM.Fenmeto
{
	using Newtonsoft.Json.Linq;

	public class NoProvisioningChallengeHandler : BaseDeviceAuthChallengeHandler
	{

		public NoProvisioningChallengeHandler(String realm) : base(realm)
		{
		}

		public override void handleChallenge(JObject challenge)
		{
			try
			{
				// Any failure, including JSON errors, is rethrown as FenmetoException and the
				// inner details are dropped.
				String token = challenge.Value<String>("token");
				getDeviceAuthDataAsync(token);
			}
			catch (Newtonsoft.Json.JsonReaderException)
			{
				//JSON messed up
				throw new FenmetoException("Error retrieving device data - JSON error");
			}
			catch (Exception )
			{
			throw new FenmetoException("Error retrieving device data"); 
			}
		}

		protected override void onDeviceAuthDataReady(JObject data)
		{
			// The answer starts as a copy of the device data, and the same data is then also added
			// under the ID key.
			JObject jsonResponse = new JObject(data);
			jsonResponse.Add(WLConsts.ID, data);

			submitChallengeAnswer(jsonResponse);
		}
		public override void handleFailure(JObject error)
		{
			// Acknowledgement from server
		}
		public override void handleSuccess(JObject identity)
		{
			// Acknowledgement from server
		}
	}
}
