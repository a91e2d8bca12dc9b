/*
 * Sends a prepared HttpClient request, reads its body and reports the result to a listener,
 * retrying after authorization when the server asks for it. sendRequest loads the client's stored
 * cookies into the handler, adds the cached authorization header and default headers, then sends
 * GET without a body and any other method with the body bytes. A 2xx status goes to onSuccess; a
 * 401 or 403 carrying WWW-Authenticate asks WLAuthorizationManager for a header for the named
 * scope, and ObtainAuthorizationHeaderListener sends again with the attempt count raised.
 * WLResponseListenerWrapper adapts the older listener type to the HTTP listener that sendRequest
 * calls.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.IO;
using System.IO.Compression;
using Windows.System.UserProfile;

namespace IBM.Fenmeto
{
	using Newtonsoft.Json.Linq;
	/// <summary>
	/// Sends requests through HttpClient, e.g. WLResourceRequest.
	/// </summary>
	public class WLResourceRequestSender
	{
		/// <summary>
		/// Created on the first getInstance call and shared by every later caller.
		/// </summary>
		private static WLResourceRequestSender wlResourceRequestSender = null;
		/// <summary>
		/// WLResourceRequest starts at attempt 1, so a server that keeps answering 401 gets three
		/// sends: attempts 1 and 2 each fetch a header, and attempt 3 fails.
		/// </summary>
		private static int MAX_RETRY_COUNT = 3;

		public static WLResourceRequestSender getInstance()
		{
			if (wlResourceRequestSender == null)
			{
				wlResourceRequestSender = new WLResourceRequestSender();
			}
			return wlResourceRequestSender;
		}

		/// <summary>
		/// HTTP wrapper for instance requests to the Fenmeto Server.
		/// </summary>
		public async void sendRequest(HttpClient request, HttpClientHandler handler, Uri url, String method, String contentType, WLHttpResponseListener listener, byte[] requestBody, int attempt)
		{
			HttpResponseMessage response;
			String responseBody = "";
			// The stored cookie string is split on ';' and each piece is handed to the container
			// as a cookie for this URL.
			string currentSetCookie = WLClient.getInstance().getCookies();
			string[] cookies = currentSetCookie.Split(';');

			foreach (var cookie in cookies)
			{
				handler.CookieContainer.SetCookies(url, cookie);
			}

			// The cached authorization header goes on the client's default headers, so every later
			// send on this client carries it too.
			WLAuthorizationManager.getInstance().addCachedAuthorizationHeader(request);
			this.addHeaders(request);
			if (WLUtils.isWindowsPhone())
			{
				request.DefaultRequestHeaders.TryAddWithoutValidation("Cache-Control", "no-cache");
			}
			
			try
			{
				// GET sends no body. Every other method sends the body's bytes with the stored
				// media type, if there is one.
				if (method.ToUpper().Equals("GET"))
				{
					response = await request.GetAsync(url);
				}
				else
				{
					var postContent = new ByteArrayContent(requestBody);
					// An empty content type leaves the body without a Content-Type header.
					if (!String.IsNullOrEmpty(contentType))
						postContent.Headers.ContentType = System.Net.Http.Headers.MediaTypeHeaderValue.Parse(contentType);
					HttpRequestMessage requestMessage = new HttpRequestMessage(new HttpMethod(method), url);
					// The body is sent at once instead of waiting for a 100-continue reply.
					requestMessage.Headers.ExpectContinue = false;
					requestMessage.Content = postContent;
					response = await request.SendAsync(requestMessage);
				}

				if (response.Content.Headers.ContentEncoding != null && response.Content.Headers.ContentEncoding.Count > 0 && response.Content.Headers.ContentEncoding.Contains(WLConsts.WL_GZIP_HDR))
				{
					// responseBody is filled inside the continuation, and Wait blocks until the
					// gzip stream has been read to its end.
					var decompression = response.Content.ReadAsStreamAsync().ContinueWith(t =>
					{
						var stream = t.Result;
						Stream str = new GZipStream(stream, CompressionMode.Decompress);
						responseBody = new StreamReader(str).ReadToEnd();

					});
					decompression.Wait();
				}
				else
				{
					responseBody = await response.Content.ReadAsStringAsync();
				}

				WLResponse wlResponse = new WLResponse(response, responseBody);
				// For example, 204 takes the success branch, while 302 or 500 falls to the final
				// failure branch.
				int status = (int)wlResponse.getStatus();

				//Does not support redirect (3xx codes).
				if (status >= 200 && status <= 299)
				{
					listener.onSuccess(wlResponse);
				}
				// A 401 or 403 without a WWW-Authenticate header asks for no authorization and
				// fails as any other status does.
				else if ((wlResponse.getStatus().Equals(HttpStatusCode.Unauthorized) || wlResponse.getStatus().Equals(HttpStatusCode.Forbidden))
					&& response.Headers.Contains(WLAuthorizationManager.WWW_AUTHENTICATE_HEADER))
				{
					if (attempt < MAX_RETRY_COUNT)
					{
						// All WWW-Authenticate values are joined with no separator before the
						// scope is parsed from them.
						String challengeResponseHeaderValue = "";
						IEnumerable<string> values;
						response.Headers.TryGetValues(WLAuthorizationManager.WWW_AUTHENTICATE_HEADER, out values);
						foreach (var header in values)
						{
							challengeResponseHeaderValue += header;
						}

						String scope = WLAuthorizationManager.getInstance().getAuthorizationScope(challengeResponseHeaderValue);
						// The listener keeps every argument of this send so the same request can
						// be repeated once a header is obtained.
						WLAuthorizationManager.getInstance().obtainAuthorizationHeader(scope, new ObtainAuthorizationHeaderListener(request, url, handler, method, contentType, listener, requestBody, attempt));
					}
					else
					{
						// Reached on the third attempt, after two authorization rounds have not
						// led to an accepted request.
						WLFailResponse failResponse = new WLFailResponse(WLErrorCode.AUTHORIZATION_FAILURE, "Cannot retrieve a valid authorization header for " + url.AbsoluteUri + ". Check resource and authorization server configuration.", null);
						listener.onFailure(null, new WLAuthorizationException(failResponse));
					}
				}
				else
				{
					// Statuses such as 404 or 500 report the server's response through the
					// exception.
					WLFailResponse failResponse = new WLFailResponse(wlResponse);
					listener.onFailure(null, new WLAuthorizationException(failResponse));
				}
			}
			catch (Exception e)
			{
				// The failure is logged before the listener hears of it.
				WLUtils.LOG("[WLResourceRequestSender] sendRequest - message - " + e.Message);
				WLUtils.LOG("[WLResourceRequestSender] sendRequest - code - " + e.GetHashCode());
				WLUtils.LOG("[WLResourceRequestSender] sendRequest - exception - " + e.StackTrace);
				// A send that throws, such as a refused connection or a timeout, fails the request.
				listener.onFailure(null, e);
			}

		}

		/// <summary>
		/// Holds the arguments of a send that was refused, for use when authorization completes.
		/// </summary>
		public class ObtainAuthorizationHeaderListener : WLResponseListener
		{
			private Uri uri;
			private WLHttpResponseListener listener;
			private int attempt;
			private byte[] requestBody;
			private String method;
			private String contentType;
			private HttpClientHandler handler;
			private HttpClient request;

			public ObtainAuthorizationHeaderListener(HttpClient request, Uri uri, HttpClientHandler handler, String method, String contentType, WLHttpResponseListener listener, byte[] requestBody, int attempt)
			{
				this.uri = uri;
				this.listener = listener;
				this.attempt = attempt;
				this.requestBody = requestBody;
				this.method = method;
				this.contentType = contentType;
				this.handler = handler;
				this.request = request;
			}
			public void onSuccess(WLResponse response)
			{
				// The request's own client is sent again, so its headers and timeout stay.
				WLResourceRequestSender.getInstance().sendRequest(request, handler, uri, method, contentType, listener, requestBody, attempt + 1);
			}

			/// <summary>
			/// An authorization failure ends the request with no further sends.
			/// </summary>
			public void onFailure(WLFailResponse response)
			{
				listener.onFailure(null, new WLAuthorizationException(response));
			}
		}
		/// <summary>
		/// Lets a WLResponseListener receive results from sendRequest, which calls only
		/// WLHttpResponseListener.
		/// </summary>
		public class WLResponseListenerWrapper : WLHttpResponseListener
		{
			private WLResponseListener listener;

			public WLResponseListenerWrapper(WLResponseListener listener)
			{
				this.listener = listener;
			}

			public void onSuccess(WLResponse response)
			{
				listener.onSuccess(new WLResponse(response));
			}

			/// <summary>
			/// Every call in this file passes a null response, so the wrapped listener receives
			/// UNEXPECTED_ERROR and the exception's details are dropped.
			/// </summary>
			public void onFailure(HttpWebResponse response, Exception e)
			{
				if (response != null)
				{
					listener.onFailure(new WLFailResponse(response));
				}
				else
				{
					listener.onFailure(new WLFailResponse(WLErrorCode.UNEXPECTED_ERROR, WLErrorCode.UNEXPECTED_ERROR.getDescription(), null));
				}

			}
		}
		/// <summary>
		/// Only absent headers are added, so values the caller set on the client take precedence;
		/// Accept-Language takes the user's first preferred language.
		/// </summary>
		public void addHeaders(HttpClient request)
		{
			var headers = request.DefaultRequestHeaders;
			if (!headers.Contains("Accept"))
			{
				headers.TryAddWithoutValidation("Accept", "*/*");
			}

			if (!headers.Contains(WLConsts.ACCEPT_LANGUAGE_HEADER))
			{
				headers.TryAddWithoutValidation(WLConsts.ACCEPT_LANGUAGE_HEADER,GlobalizationPreferences.Languages[0]);
			}

			if (!headers.Contains("Accept-Encoding"))
			{
				headers.TryAddWithoutValidation("Accept-Encoding", "gzip, deflate");
			}
		}
	}
}
