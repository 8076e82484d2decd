/*
 * Wraps the service's REST API for the add-in. Each call builds a RestRequest and runs it through
 * GetResponse, or the static getResponse. That method points a new RestClient at BaseUrl, adds the
 * API key as an "API-Key" header and replaces an empty JSON body with "{}". The method then turns
 * the HTTP status into a bool, an id or a parsed JObject. The server host is read from
 * Persistence.CurrentUserServer on every call, so a changed setting applies without a new
 * instance. File uploads use a static WebClient and a static ManualResetEvent, which Upload waits
 * on and the completion handler or CancelCurrentUpload releases, so one transfer at a time is
 * tracked.
 */
using System;
using System.Linq;
using System.Text;
using System.Threading;
using RestSharp;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Net;
using System.Windows.Forms;
using RestSharp.Authenticators;
using PublishToVelvoNixAddIn;

namespace PublishToVelvoNixAddIn
{
	public class GcRest
	{
		/// <summary>
		/// Task whose Message the progress handler rewrites. Upload sets it before each transfer,
		/// and it is shared by every instance.
		/// </summary>
		static PublishTask uploadTask;

		public static string BaseUrl()
		{
			return "https://" + Persistence.CurrentUserServer + "/1";
		}

		public static string EditorUrl()
		{
			// Replaces the first host label with "editor", so "api.velvonix.com" becomes
			// "editor.velvonix.com".
			return "https://editor." + string.Join(".", Persistence.CurrentUserServer.Split('.').Skip(1).ToArray());
		}

		/// <summary>
		/// Runs before RestSharp deserializes a response. A JSON response whose ContentLength is
		/// zero or negative gets the body "{}", so callers parse an empty object instead of empty
		/// text.
		/// </summary>
		static System.Action<IRestResponse> emptyJsonResponseHandler = response =>
		{
			if (response != null && response.ContentType == "application/json" && response.ContentLength <= 0)
			{
				response.Content = "{}";
				response.ContentLength = 2;
			}
		};
		
		/// <summary>
		/// Key for every instance request. When it is null or empty, requests go out with no
		/// API-Key header.
		/// </summary>
		public GcRest(string apiKey)
		{
			// ORs TLS 1.1 and 1.2 into the process-wide ServicePointManager setting and keeps any
			// protocols already enabled.
			ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
			
			apikey = apiKey;
		}

		public GcRest(string username, string password)
		{
			ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
			
			_username = username;
			_password = password;
		}

		/// <summary>
		/// Creates a new RestClient for each call, with the add-in id as the user agent. It sets
		/// the JSON format, the Content-Type and Accept headers and the empty-body handler on the
		/// caller's request object.
		/// </summary>
		public IRestResponse<T> GetResponse<T>( RestRequest request) where T : new()
		{
			RestClient client = new RestClient();
			client.UserAgent = ArcMapApplication.Id;
			client.BaseUrl = new Uri(BaseUrl());
			
			if (!string.IsNullOrEmpty(apikey))
				client.Authenticator = new GcApiKeyAuthenticator(apikey);
			request.RequestFormat = DataFormat.Json;
			request.AddHeader("Content-Type", "application/json");
			request.AddHeader("Accept", "application/json");
			request.OnBeforeDeserialization = emptyJsonResponseHandler;
			
			return client.Execute<T>(request);
		}
		
		/// <summary>
		/// Static counterpart of GetResponse for callers that have no instance, such as
		/// DeleteApiKey. The key comes in as an argument and the response is untyped.
		/// </summary>
		private static IRestResponse getResponse(RestRequest request, string apiKey)
		{
			RestClient client = new RestClient();
			client.UserAgent = ArcMapApplication.Id;
			client.BaseUrl = new Uri("https://" + Persistence.CurrentUserServer + "/1");
			
			if (!string.IsNullOrEmpty(apiKey))
				client.Authenticator = new GcApiKeyAuthenticator(apiKey);
			request.RequestFormat = DataFormat.Json;
			request.AddHeader("Content-Type", "application/json");
			request.AddHeader("Accept", "application/json");
			request.OnBeforeDeserialization = emptyJsonResponseHandler;
			
			return client.Execute(request);
		}
		
		/// <summary>
		/// Uses T = Object, so callers read Content or the status rather than typed Data.
		/// </summary>
		public IRestResponse GetResponse(RestRequest request) 
		{
			return GetResponse<Object>(request);
		}

		/// <summary>
		/// Returns the "data" array from the map's layer list. It returns null when the response is
		/// missing or "data" is not an array.
		/// </summary>
		public JArray GetLayers(int mapId)
		{
			var request = new RestRequest(string.Format("maps/{0}/layers", mapId), Method.GET);
			IRestResponse response = GetResponse(request);
			if (response != null)
			{
				return JObject.Parse(response.Content)["data"] as JArray;
			}
			return null;
		}

		/// <summary>
		/// Shared by Upload and its handlers. Upload resets it and blocks on it; the completion
		/// handler or CancelCurrentUpload sets it.
		/// </summary>
		static ManualResetEvent uploadDone = new ManualResetEvent(false);
		/// <summary>
		/// Non-null while an upload runs. Setting it to null before uploadDone.Set is how a failure
		/// or cancel reaches Upload's result check.
		/// </summary>
		static WebClient client = null;
		static void client_UploadFileCompleted(object sender, UploadFileCompletedEventArgs e)
		{
			// A failed or cancelled upload drops the client before the wait is released, so
			// Upload returns false for it.
			if (e.Error != null || e.Cancelled)
				client = null;
			uploadDone.Set();
		}
		
		
		/// <summary>
		/// Builds the message from byte counts. For example, 5,242,880 of 10,485,760 bytes gives
		/// "Uploading: 50%  5.0 MB of 10.0 MB", which is then pushed through
		/// ControlSync.Tasks.Update.
		/// </summary>
		static void client_UploadProgressChanged(object sender, UploadProgressChangedEventArgs e)
		{
			var sb = new StringBuilder();
			sb.AppendFormat("Uploading: {0:0}%  {1:0.0} MB of {2:0.0} MB", 
							100.0 * e.BytesSent / e.TotalBytesToSend, 
							e.BytesSent / 1024.0 / 1024,
							e.TotalBytesToSend / 1024.0 / 1024);
			
			uploadTask.Message = sb.ToString();
			ControlSync.Tasks.Update(uploadTask);
		}

		/// <summary>
		/// Blocks until the transfer finishes. It posts fileName to storage/fs/&lt;remotePath&gt;
		/// under BaseUrl and returns true only if client is still set when the wait ends. A
		/// failure, a cancel or an exception while starting gives false.
		/// </summary>
		public bool Upload(string name, string fileName, string remotePath, PublishTask task)
		{
			try
			{
				uploadTask = task;
				var path = string.Format("storage/fs/{0}", remotePath);
				// Reset first, so that a Set left over from an earlier upload cannot release the
				// wait at once.
				uploadDone.Reset();
				client = new WebClient();
				client.Headers.Add("user-agent", ArcMapApplication.Id);
				// WebClient does not go through GetResponse, so the key header is set here by
				// hand.
				client.Headers.Set("API-Key", apikey); 
				client.UploadProgressChanged += client_UploadProgressChanged;
				client.UploadFileCompleted += client_UploadFileCompleted;
				client.UploadFileAsync(new Uri(BaseUrl() + "/" + path), fileName);
				uploadDone.WaitOne();

				// The completion handler and CancelCurrentUpload set client to null before
				// releasing the wait, so a failed or cancelled upload returns false.
				var returnVal = (client != null);
				// Cleared so that a later CancelCurrentUpload finds nothing to cancel.
				client = null;
				return returnVal;
			}
			catch (Exception)
			{
				client = null;
				return false;
			}
		}

		/// <summary>
		/// Static, so it can be called without the instance. It acts only when a client exists and
		/// is busy: it cancels the transfer, sets client to null and releases Upload's wait, which
		/// makes Upload return false.
		/// </summary>
		public static void CancelCurrentUpload()
		{
			if (client != null && client.IsBusy)
			{
				client.CancelAsync();
				client = null;
				uploadDone.Set();
			}
		}

		/// <summary>
		/// On 201 Created, the id is the last path segment of the Location header, so ".../maps/42"
		/// gives 42. A non-numeric segment gives false with mapId 0. Any other status, a missing
		/// header or an exception gives false with mapId -1.
		/// </summary>
		public bool CreateMap(object mapParams, out int mapId)
		{
			try
			{
				var request = new RestRequest("maps", Method.POST);
				request.RequestFormat = DataFormat.Json;
				request.AddJsonBody(mapParams);
				var response = GetResponse(request);

				if (response.StatusCode == HttpStatusCode.Created)
				{
					var s = response.Headers.FirstOrDefault(t => t.Name == "Location").Value.ToString();
					return int.TryParse(s.Substring(s.LastIndexOf('/') + 1), out mapId);
				}

				mapId = -1;
				return false;
			}
			catch (Exception)
			{
				mapId = -1;
				return false;
			}
		}

		/// <summary>
		/// Returns true only for a completed request answered with 204 No Content. Exceptions give
		/// false.
		/// </summary>
		public bool UpdateMap(object mapParams, int mapId)
		{
			try
			{
				var request = new RestRequest(string.Format("maps/{0}", mapId), Method.PUT);
				request.RequestFormat = DataFormat.Json;
				request.AddJsonBody(mapParams);
				var response = GetResponse(request);

				return response.ResponseStatus == ResponseStatus.Completed && response.StatusCode == HttpStatusCode.NoContent;
			}
			catch (Exception)
			{
				return false;
			}

		}

		/// <summary>
		/// Adds a READ permission for the "anonymous" user to the resource. Success requires a
		/// completed request and 201 Created; exceptions give false.
		/// </summary>
		public bool PublishToPublic(int resourceId)
		{
			try
			{
				var request = new RestRequest(string.Format("resources/{0}/permission/", resourceId), Method.POST);
				request.RequestFormat = DataFormat.Json;
				request.AddJsonBody(new { user = "anonymous", rights = "READ" });
				var response = GetResponse(request);

				return response.ResponseStatus == ResponseStatus.Completed && response.StatusCode == System.Net.HttpStatusCode.Created;
			}
			catch (Exception)
			{
				return false;
			}
		}

		/// <summary>
		/// Has no try/catch, unlike the create and update calls, so exceptions from the call reach
		/// the caller. Returns true only on 204.
		/// </summary>
		public bool DeleteMap(int mapId)
		{
			var request = new RestRequest(string.Format("maps/{0}", mapId), Method.DELETE);
			var response = GetResponse(request);

			return response.StatusCode == HttpStatusCode.NoContent;
		}

		/// <summary>
		/// Parses the Location header the same way CreateMap does, here for the layers endpoint.
		/// </summary>
		public bool CreateLayer(object layerParams, out int layerId)
		{
			try
			{
				var request = new RestRequest("layers", Method.POST);
				request.RequestFormat = DataFormat.Json;
				request.AddJsonBody(layerParams);
				var response = GetResponse(request);

				if (response.StatusCode == HttpStatusCode.Created)
				{
					var s = response.Headers.FirstOrDefault(t => t.Name == "Location").Value.ToString();
					return int.TryParse(s.Substring(s.LastIndexOf('/') + 1), out layerId);
				}

				layerId = -1;
				return false;
			}
			catch (Exception)
			{
				layerId = -1;
				return false;
			}
		}

		public bool DeleteLayer(int layerId)
		{
			var request = new RestRequest(string.Format("layers/{0}", layerId), Method.DELETE);
			var response = GetResponse(request);

			return response.StatusCode == HttpStatusCode.NoContent;
		}

		/// <summary>
		/// Returns how many deletes were answered with 204. When ids is null, it fetches the map's
		/// layers and deletes each "id", returning -1 if the list cannot be read. For example,
		/// three layers with one failed delete give 2.
		/// </summary>
		public int DeleteMapLayers(int mapId, int[] ids = null)
		{
			var nr = 0;

			if (ids == null)
			{
				var layers = GetLayers(mapId);

				if (layers != null)
				{
					layers.Select(layer => layer.Value<int>("id")).ToList().ForEach(id => { if (DeleteLayer(id)) nr++; });

					return nr;
				}

				return -1;
			}
			ids.ToList().ForEach(id => { if (DeleteLayer(id)) nr++; });

			return nr;
		}
		
		/// <summary>
		/// Adds the stored key as an "API-Key" header to each request the client executes.
		/// </summary>
		private class GcApiKeyAuthenticator : IAuthenticator
		{
			private readonly string _apikey;

			public GcApiKeyAuthenticator(string apiKey)
			{
				_apikey = apiKey;
			}

			public void Authenticate(IRestClient client, IRestRequest request)
			{
				request.AddHeader("API-Key", _apikey);
			}
		}

		/// <summary>
		/// Asks the server for a new key, labelled with the current short date. It authenticates
		/// with the session header when session is given, and with the username and password
		/// headers otherwise. A completed non-403 response yields an anonymous object: key comes
		/// from the body's "value", and id is the last Location segment kept as a string. A 403, a
		/// transport failure, an empty or missing Location, or any exception gives null.
		/// </summary>
		public static object CreateApiKey(string username, string password, string session = null)
		{
			try
			{
				string label = string.Format("VelvoNix publisher for ArcMap on {0:d}", DateTime.Now);
				
				var request = new RestRequest("keys.json", Method.POST);
				request.RequestFormat = DataFormat.Json;
				request.AddJsonBody(new { realname = label });
				
				if (session != null)
				{
					request.AddHeader("API-Sessid", session);
				}
				else
				{
					request.AddHeader("API-Username", username);
					request.AddHeader("API-Password", password);
				}
				
				// Built by hand instead of through getResponse, because this call authenticates
				// with the headers added above rather than an API key.
				RestClient client = new RestClient();
				client.UserAgent = ArcMapApplication.Id;
				client.BaseUrl = new Uri(BaseUrl());
				
				var response = client.Execute(request);

				if (response.ResponseStatus == ResponseStatus.Completed)
				{
					if (response.StatusCode == HttpStatusCode.Forbidden)
					{
						return null;
					}
					
					var json = JObject.Parse(response.Content);
					var s = response.Headers.FirstOrDefault(t => t.Name == "Location").Value.ToString();
					
					if (string.IsNullOrEmpty(s))
						return null;
					
					return new { key = json.Value<string>("value"), id = s.Substring(s.LastIndexOf('/') + 1) };
				}
				return null;
			}
			catch (Exception)
			{
				return null;
			}
		}

		/// <summary>
		/// Authenticates with the key passed in rather than an instance's key. Returns true only on
		/// 204 No Content.
		/// </summary>
		public static bool DeleteApiKey(string id, string apiKey)
		{
			var request = new RestRequest(string.Format("keys/{0}", id), Method.DELETE);
			return getResponse(request, apiKey).StatusCode == HttpStatusCode.NoContent;
		}

		/// <summary>
		/// Caches the parsed JSON in user, which UserName reads. Any completed request is parsed
		/// whatever its status; a failed request clears the cache.
		/// </summary>
		public object GetUser()
		{
			var request = new RestRequest("users/current.json", Method.GET);
			var response = GetResponse(request);
			
			if (response.ResponseStatus == ResponseStatus.Completed)
			{
				user = JObject.Parse(response.Content);
			}
			else
			{
				user = null;
			}
			
			return user;
		}
	
		/// <summary>
		/// Reads resource_id, the kind of id PublishToPublic takes. Returns -1 when the request
		/// fails or the status is not 200.
		/// </summary>
		public int GetMapResourceId(int mapId)
		{
			var request = new RestRequest(string.Format("maps/{0}", mapId), Method.GET);
			var response = GetResponse(request);
				
			if (response.ResponseStatus == ResponseStatus.Completed && response.StatusCode == HttpStatusCode.OK)
			{
				var json = JObject.Parse(response.Content);
				return json.Value<int>("resource_id");
			}
			
			return -1;
		}
		
		/// <summary>
		/// Computed on first use as the MD5 hex of the user's id string. While GetUser yields
		/// nothing it stays unset, so the next read tries again.
		/// </summary>
		public string UserHash
		{
			get
			{
				if (string.IsNullOrEmpty(userHash))
				{
					var json = GetUser() as JObject;
					if (json != null)
					{
						var userId = json.Value<string>("id");
						userHash = Util.getMd5Hash(userId);
					}
				}
				
				return userHash;
			}
		}
		
		/// <summary>
		/// Uses the cached user when there is one and fetches it otherwise. Returns null when no
		/// user JSON is available.
		/// </summary>
		public string UserName
		{
			get
			{
				var json = user == null ? GetUser() as JObject : user as JObject;
				if (json != null)
				{
					return json.Value<string>("username");
				}
				
				return null;
			}
		}

		private string apikey;
		private string _username;
		private string _password;
		private object user;
		private string userHash;
	}
}
