using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
namespace IBM.Fenmeto
{
	using Newtonsoft.Json.Linq;
	// Developers need to create an instance of WLResourceRequest to invoke the WebSphere Foundation http adapter.
	// After an instance of WLResourceRequest is created, developers can invoke the "send" method on the instance.
	// The query parameters in the URL will be saved to the instance variable queryParameters.
	// The URL with query parameters extracted will be saved to url instance variable. 
	public class WLResourceRequest
	{
		// Save the query parameters in the url, such as http://host/path?param1=value1&param2=value2 
		private Dictionary<string, string> queryParameters = new Dictionary<string, string>();

		// Save a URL without query parameters 
		private Uri url;

		// Save a URL without query parameters. 
		private String urlStr;
		/// <summary>
		/// These media types are parsed into the body's Content-Type header for each non-GET send.
		/// </summary>
		private static String JSON_CONTENT_TYPE = "application/json";
		private static String FORM_PARAMETERS_CONTENT_TYPE = "application/x-www-form-urlencoded";
		private static String STRING_CONTENT_TYPE = "text/plain";
		private static String CONTENT_TYPE_HEADER_NAME = "Content-Type";

		public static readonly String GET = "GET";
		public static readonly String POST = "POST";
		public static readonly String PUT = "PUT";
		public static readonly String DELETE = "DELETE";
		public static readonly String HEAD = "HEAD";
		public static readonly String TRACE = "TRACE";
		public static readonly String OPTIONS = "OPTIONS";

		// Save the HTTP method 
		private String method;

		// Save the HTTP method as a built-in type.
		private HttpMethod httpMethod;

		// Default request timeout in seconds 
		private static readonly double DEFAULT_TIMEOUT = 30d;

		// Save the request timeout in seconds 
		private double timeout;

		// Save the http cookies
		private HttpClientHandler handler;

		// Save the http request object 
		private HttpClient request;

		// Save the content type of the http request. Used by methods that work with request body. 
		private String contentType = "";

		// Html internet request methods enum
		private enum HttpMethods { GET, POST, PUT, DELETE, HEAD, TRACE, OPTIONS };

		#region Constructors
		/// <summary>
		/// Initialize a WLResourceRequest instance with a URL and the HTTP method to use. Method name is case-insensitive. By default, this constructor will use default request timeout (30 seconds) thus it is not necessary to call setTimeout() method afterward. 
		/// </summary>
		/// <param name="url">The URL object for the http(s) request </param>
		/// <param name="method">The HTTP method, e.g GET, POST, PUT etc. The param is case-insensitive.  </param>
		public WLResourceRequest(Uri url, String method)
		: this(url, method, DEFAULT_TIMEOUT)
		{
		}
		/// <summary>
		/// Initialize a WLResourceRequest instance with a URL and the HTTP method to use. Method name is case-insensitive. By default, this constructor will use default request timeout (30 seconds) thus it is not necessary to call setTimeout() method afterward. 
		/// </summary>
		/// <param name="url">The URL of the http(s) request </param>
		/// <param name="method">The HTTP method, e.g GET, POST, PUT etc. The param is case-insensitive.  </param>
		public WLResourceRequest(String url, String method)
		: this(url, method, DEFAULT_TIMEOUT)
		{
		}
		/// <summary>
		/// Initialize a WLResourceRequest instance with a URL and the HTTP method to use.
		/// </summary>
		/// <param name="url">The URL object for the http(s) request </param>
		/// <param name="method">The HTTP method, e.g GET, POST, PUT etc. The param is case-insensitive.  </param>
		/// <param name="timeout">The time out for the http(s) request </param>
		public WLResourceRequest(Uri url, String method, double timeout)
		{
			// Save the query parameters to the queryParameters variable, send only the rest  
			// of the URL to the request constructor.
			this.urlStr = extractQueryParamsFromUrl(url).ToString();

			// Make the URL absolute if it is relative
			makeAbsoluteUrl();

			// Save the HTTP method and the corresponding http method instance or, 
			// in the case of an unsupported method, throw an exception.
			setMethod(method);

			// Each request instance owns its own cookie container; cookies from the client are
			// copied into it on every send.
			CookieContainer cookies = new CookieContainer();
			handler = new HttpClientHandler();
			handler.CookieContainer = cookies;

			// The client is bound to this handler, so headers added through setHeader or
			// setHeaders apply to every send from this instance. An authorization retry reuses the
			// handler but not this client.
			this.request = new HttpClient(handler);

			// Set the request timeout
			request.Timeout = TimeSpan.FromSeconds(timeout);
		}
		/// <summary>
		/// Initialize a WLResourceRequest instance with a URL and the HTTP method to use.
		/// </summary>
		/// <param name="url">The URL of the http(s) request </param>
		/// <param name="method">The HTTP method, e.g GET, POST, PUT etc. The param is case-insensitive.  </param>
		/// <param name="timeout">The time out for the http(s) request </param>
		public WLResourceRequest(String url, String method, double timeout)
		{
			// Save the query parameters to the queryParameters variable, send only the rest  
			// of the URL to the request constructor.
			this.urlStr = extractQueryParamsFromUrl(url);

			// Make the URL absolute if it is relative
			makeAbsoluteUrl();

			// Save the HTTP method and the corresponding http method instance or, 
			// in the case of an unsupported method, throw an exception.
			setMethod(method);

			CookieContainer cookies = new CookieContainer();
			handler = new HttpClientHandler();
			handler.CookieContainer = cookies;

			this.request = new HttpClient(handler);

			// Set the request timeout
			request.Timeout = TimeSpan.FromSeconds(timeout);
		} 
		#endregion

		#region URL query parameters methods
		// Extract query parameters from the URL and return a URL without query parameters, e.g for 
		// http://host/path?param1=value1&param2=value2 will put param1 and param2 and their values in
		// queryParameters map and return "http://host/path" as URL instance. 
		private Uri extractQueryParamsFromUrl(Uri url)
		{
			// For example, "/path?a=1&b=2" splits into "/path" and "a=1&b=2". Dictionary.Add
			// throws ArgumentException if a name repeats.
			String[] pathAndQuery = url.PathAndQuery.Split('?');
			String urlFromPath = pathAndQuery[0]; // Get the URL without the query parameters

			// Extract the query parameters
			if (pathAndQuery.Length > 1)
			{
				String[] queryParams = pathAndQuery[1].Split('&');
				foreach (String keyValue in queryParams)
				{
					// A parameter without '=' gets an empty value.
					queryParameters.Add(keyValue.Split('=')[0], keyValue.Contains('=') ? keyValue.Split('=')[1] : "");
				}
			}

			return new Uri(url, urlFromPath); // return a URL without query parameters
		}

		// Extract query parameters from the URL string and return a URL string without query parameters
		private String extractQueryParamsFromUrl(String urlStr)
		{
			String[] urlStrAndQuery = urlStr.Split('?');

			// Extract the query parameters
			if (urlStrAndQuery.Length > 1)
			{
				String[] queryParams = urlStrAndQuery[1].Split('&');
				foreach (String keyValue in queryParams)
				{
					// A parameter without '=' gets an empty value.
					queryParameters.Add(keyValue.Split('=')[0], keyValue.Contains('=') ? keyValue.Split('=')[1] : "");
				}
			}

			// If the string contains a second '?', only the text between the first and second '?'
			// is parsed as parameters.
			return urlStrAndQuery[0]; // return a URL without query parameter
		} 
		#endregion

		/// <summary>
		/// Gets the URL for this request.
		/// </summary>

		//The following is subjected to change
		public Uri getUrl()
		{
			return url;
		}

		/// <summary>
		/// Gets the HTTP method for this request, e.g DELETE, POST, PUT
		/// </summary>
		//The following is subjected to change
		public String getMethod()
		{
			return method;
		}

		// Save the string HTTP method, and the corresponding HTTP method instance
		private void setMethod(String method)
		{
			HttpMethods parsedMethod;

			// If the name does not parse, httpMethod is left unset but the string is still stored.
			// The sender builds its own HttpMethod from that string.
			if (Enum.TryParse(method, out parsedMethod))
			{
				switch (parsedMethod)
				{
				case HttpMethods.GET:
					httpMethod = HttpMethod.Get;
					break;
				case HttpMethods.POST:
					httpMethod = HttpMethod.Post;
					break;
				case HttpMethods.PUT:
					httpMethod = HttpMethod.Put;
					break;
				case HttpMethods.DELETE:
					httpMethod = HttpMethod.Delete;
					break;
				case HttpMethods.TRACE:
					httpMethod = HttpMethod.Trace;
					break;
				case HttpMethods.HEAD:
					httpMethod = HttpMethod.Head;
					break;
				case HttpMethods.OPTIONS:
					httpMethod = HttpMethod.Options;
					break;
				default:
					throw new InvalidOperationException("'" + parsedMethod + "' is not a valid HTTP method. Supported methods are: GET, POST, PUT and DELETE.");
				}
			}

			this.method = method;
		}


		#region Query Parameters methods

		//Gets a map of the query parameters
		public Dictionary<String, String> getQueryParameters()
		{
			return queryParameters;
		}

		// Sets the query parameters map
		public void setQueryParameters(Dictionary<String, String> parameters)
		{
			// This stores the caller's dictionary by reference, so later setQueryParameter calls
			// change the caller's map too.
			this.queryParameters = parameters;
		}

		// Sets a single query parameter
		public void setQueryParameter(String name, String value)
		{
			// Dictionary.Add throws if the name is already present. It never overwrites an
			// existing value.
			queryParameters.Add(name, value);
		} 
		#endregion

		#region Request Headers methods
		//Returns all the header names as string array declared in your HttpRequestHeader file
		public String[] getHeaderNames()
		{
			HttpRequestHeaders headers = request.DefaultRequestHeaders;
			IEnumerator<KeyValuePair<String, IEnumerable<String>>> iterator = headers.GetEnumerator();

			// The array is sized from a full count taken before iterating, so it holds exactly one
			// slot per header name.
			String[] requestKeys = new String[headers.Count()];
			int i = 0;
			while (iterator.MoveNext())
			{
				requestKeys[i++] = iterator.Current.Key;
			}
			return requestKeys;
		}

		//Returns an HttpHeaders object containing all the headers for this request
		public HttpHeaders getAllHeaders()
		{
			return request.DefaultRequestHeaders;
		}

		//Returns the value of the first header in the request that matches the given name.
		public string getFirstHeader(String headerName)
		{
			// A missing header returns "". Multiple values are joined with no separator, so "a"
			// and "b" become "ab".
			String value = "";
			IEnumerable<string> firstHeader;

			if (request.DefaultRequestHeaders.TryGetValues(headerName, out firstHeader))
			{
				foreach (string str in firstHeader)
				{
					value += str;
				}
			}
			return value;
		}

		// Removes a header
		public void removeHeaders(String headerName)
		{
			request.DefaultRequestHeaders.Remove(headerName);
		}

		//Returns a named header
		public string getHeaders(string headerName)
		{
			HttpRequestHeaders headers = request.DefaultRequestHeaders;
			IEnumerator<KeyValuePair<String, IEnumerable<String>>> iterator = headers.GetEnumerator();
			while (iterator.MoveNext())
			{
				KeyValuePair<String, IEnumerable<String>> item = iterator.Current;
				// The name comparison is ordinal and case-sensitive.
				if (item.Key.Equals(headerName))
				{
					return String.Join(", ", item.Value);
				}
			}
			return null;
		}

		//Sets the headers for the request
		public void setHeaders(Dictionary<String, String> headers)
		{
			String headerValue;

			foreach (var headerName in headers.Keys)
			{
				headers.TryGetValue(headerName, out headerValue);
				// TryAddWithoutValidation appends rather than replaces, so an existing header
				// gains another value. It returns false without throwing for names that belong on
				// content headers, such as Content-Type.
				request.DefaultRequestHeaders.TryAddWithoutValidation(headerName, headerValue);
			}
		}

		//Sets a single header
		public void setHeader(String headerName, String headerValue)
		{
			request.DefaultRequestHeaders.TryAddWithoutValidation(headerName, headerValue);
		}
		#endregion

		#region Timeout methods
		/// <summary>
		/// Gets the request timeout in seconds.
		/// <returns>The request timeout in seconds.</returns>
		/// </summary>
		private double getTimeout()
		{
			return timeout;
		}

		/// <summary>
		/// Sets the request timeout in seconds. 
		/// <param name="timeout"></param>
		/// </summary>
		private void setTimeout(double timeout)
		{
			this.timeout = timeout;
		} 
		#endregion

		#region Request's "Send" Methods

		/// <summary>
		/// Asynchronously sends the request to the Fenmeto Server.
		/// <param name="listener : responseListener">Callback to receive the onSuccess/onFailure response.</param>
		/// </summary>
		public void send(WLResponseListener listener)
		{
			send(new WLResourceRequestSender.WLResponseListenerWrapper(listener));
		}

		/// <summary>
		/// Asynchronously sends the request to the Fenmeto Server.
		/// <param name="listener: WLHttpResponseListener">Callback to receive the onSuccess/onFailure response.</param>
		/// </summary>
		public void send(WLHttpResponseListener listener)
		{
			sendRequest("", listener);
		}


		/// <summary>
		/// Asynchronously sends the request to the Fenmeto Server. If a request body is specified, any query parameters passed to the constructor will also be sent along with the request body in the request URL. The standard HTTP "Content-Type" request header is automatically set to "text/plain" on the instance requests.
		/// </summary>
		/// <param name="requestBody" The string of the request body. </param>
		/// <param name="listener" Callback to receive the onSuccess/onFailure response.</param>
		public void send(string requestBody, WLResponseListener listener)
		{
			send(requestBody, new WLResourceRequestSender.WLResponseListenerWrapper(listener));
		}

		/// <summary>
		/// Asynchronously sends the request to the Fenmeto Server. If a request body is specified, any query parameters passed to the constructor will also be sent along with the request body in the request URL. The standard HTTP "Content-Type" request header is automatically set to "text/plain" on the instance requests.
		/// </summary>
		/// <param name="requestBody" The string of the request body. </param>
		/// <param name="listener" Callback to receive the onSuccess/onFailure response.</param>
		public void send(string requestBody, WLHttpResponseListener listener)
		{
			// The content type is stored before sending because the sender reads it to build the
			// body's Content-Type.
			setContentType(STRING_CONTENT_TYPE);
			sendRequest(requestBody, listener);
		}

		/// <summary>
		/// Asynchronously sends the request to the Fenmeto Server. HTTP parameters will be sent with the request. These can be added to the url, or can be part of the request body or a combination of both. The standard HTTP "Content-Type" request header is automatically set to "application/x-www-form-urlencoded" on the instance requests.
		/// </summary>
		/// <param name="parameters" Object containing HTTP parameters.</param>
		/// <param name="listener"  Callback to receive the onSuccess/onFailure response. </param>
		public void send(Dictionary<string, string> formParameters, WLResponseListener listener)
		{
			setContentType(FORM_PARAMETERS_CONTENT_TYPE);
			send(formParameters, new WLResourceRequestSender.WLResponseListenerWrapper(listener));
		}

		/// <summary>
		/// Asynchronously sends the request to the Fenmeto Server. HTTP parameters will be sent with the request. These can be added to the url, or can be part of the request body or a combination of both. The standard HTTP "Content-Type" request header is automatically set to "application/x-www-form-urlencoded" on the instance requests.
		/// </summary>
		/// <param name="parameters" Object containing HTTP parameters.</param>
		/// <param name="listener"  Callback to receive the onSuccess/onFailure response. </param>
		public void send(Dictionary<string, string> formParameters, WLHttpResponseListener listener)
		{
			setContentType(FORM_PARAMETERS_CONTENT_TYPE);

			string requestBody = postDataFromParameters(formParameters);

			sendRequest(requestBody, listener);
		}

		# region helper method for send method

		/// <summary>
		/// This method is used to encode POST request parameters when setContentTypeToFormParameters method (or the corresponding send method) is used.
		/// </summary>
		/// <param name="formParameters">a string</param>
		/// <returns>a string</returns>
		private string postDataFromParameters(Dictionary<string, string> formParameters)
		{
			String postData = "";

			// Convert data to URL encoded string
			foreach (var parameterName in formParameters.Keys)
			{
				// WebUtility.UrlEncode turns spaces into '+'. For example, {"a b": "x&y"} becomes
				// "a+b=x%26y&" before trimming.
				postData += WebUtility.UrlEncode(parameterName) + "=" + WebUtility.UrlEncode(formParameters[parameterName]) + "&";
			}

			// This drops the trailing separator. An empty dictionary gives an empty body.
			postData = postData.TrimEnd('&');

			return postData;
		}
		#endregion

		/// <summary>
		/// Asynchronously sends the request to the Fenmeto Server. If a request body is specified, any query parameters passed to the constructor will also be sent along with the request body in the request URL. By calling this method developers no longer need to call JSON.Parse() or JSON.Stringify().
		/// </summary>
		/// <param name="json" An object containing the JSON for the request. </param>
		/// <param name="listener" Callback to receive the onSuccess/onFailure response. </param>
		public void send(JObject json, WLResponseListener listener)
		{
			send(json, new WLResourceRequestSender.WLResponseListenerWrapper(listener));
		}

		/// <summary>
		/// Asynchronously sends the request to the Fenmeto Server. If a request body is specified, any query parameters passed to the constructor will also be sent along with the request body in the request URL. By calling this method developers no longer need to call JSON.Parse() or JSON.Stringify().
		/// </summary>
		/// <param name="json" An object containing the JSON for the request. </param>
		/// <param name="listener" Callback to receive the onSuccess/onFailure response. </param>
		public void send(JObject json, WLHttpResponseListener listener)
		{
			setContentType(JSON_CONTENT_TYPE);
			sendRequest(json.ToString(), listener);
		}

		/// <summary>
		/// Asynchronously sends a binary object to the Fenmeto Server.
		/// </summary>
		/// <param name="data" Data of request</param>
		/// <param name="listener" Callback to receive the onSuccess/onFailure response. </param>
		public void send(byte[] data, WLResponseListener listener)
		{
			sendRequest(data, new WLResourceRequestSender.WLResponseListenerWrapper(listener));
		}

		/// <summary>
		/// Asynchronously sends a binary object to the Fenmeto Server.
		/// </summary>
		/// <param name="data" Data of request</param>
		/// <param name="listener" Callback to receive the onSuccess/onFailure response. </param>
		public void send(byte[] data, WLHttpResponseListener listener)
		{
			sendRequest(data, listener);
		}

		#endregion

		/// <summary>
		/// Send http request to server with the provided headers and cookies (stored in the handler).
		/// </summary>
		private void sendRequest(String body, WLHttpResponseListener listener)
		{
			sendRequest(System.Text.Encoding.UTF8.GetBytes(body), listener);
		}

		/// <summary>
		/// Sends the bytes of the body with the content type that the send overload set.
		/// </summary>
		private void sendRequest(byte[] body, WLHttpResponseListener listener)
		{
			// Parse the query parameters map and add them to the URL
			parseQueryParams();

			// The attempt count starts at 1. The sender allows authorization retries while the
			// count is below its maximum.
			WLResourceRequestSender.getInstance().sendRequest(request, handler, url, getMethod(), contentType, listener, body, 1);
		}

		// Parse queryParameters map for URL query without the preceding '?', e.g "param1=val1&param2=val2"
		private void parseQueryParams()
		{
			try
			{
				String urlQueryString = WLUtils.UrlEncode(queryParameters);

				// The query is built on the URL's path, so a second send does not repeat it.
				url = new Uri(url.GetLeftPart(UriPartial.Path) + "?" + urlQueryString);
			}
			catch (FormatException)
			{
				throw new InvalidOperationException("'" + url + "' is not a valid relative or absolute URL.");
			}
		}
		/// <summary>
		/// Makes a relative URL absolute according to the root URL provided in wlclient.properties file.
		/// </summary>
		private void makeAbsoluteUrl() 
		{
			// Any URL without "://" is treated as relative and appended to the root URL by plain
			// concatenation. The '/' between them must come from one of the two strings.
			if (!urlStr.Contains("://")) // Checking whether the url is absolute or relative
			{
				// Send the request to url, whilst  query parameters are extracted eg. http://host:80/url"
				try
				{
					url = new Uri(WLConfig.getWLConfig().getRootURL() + urlStr);
				}
				catch (FormatException)
				{
					throw new InvalidOperationException("'" + url + "' is not a valid relative or absolute URL.");
				}
			}
			else
			{
				url = new Uri(urlStr);
			}
		}

		private bool UrlContainsQueryParams()
		{
			return url.ToString().Contains("?");
		}
		//
		// Provides the means to set content type. Mainly used for for unit tests purpose
		// 
		/// <summary>
		/// Not for external usage
		/// </summary>
		/// <param name="type"></param>
		public void setContentType(string type)
		{
			// Every send overload calls this before sendRequest, so the last value set here is the
			// one that gets sent.
			contentType = type;
		}

	}
}
