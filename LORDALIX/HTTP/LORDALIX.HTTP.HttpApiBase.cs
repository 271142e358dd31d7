/*
 * Base for API clients that log on with OAuth client credentials, keep the access token, and send
 * JSON requests with it. LogonAsync posts form data to a tenant-specific token URL and stores the
 * token with an expiry time scaled by RelogonFactor. privRequestAsync waits out a running logon,
 * renews the token through privRelogon once that expiry passes, then takes a per-tenant request
 * semaphore and loops while known error codes allow retries. Semaphores live in static
 * dictionaries keyed by tenant, so instances for the same tenant share them. LogonAsync must
 * succeed first; until then IsOnline stays false and requests return null, with details left in
 * LastHttpErrorCode, LastErrorMessage and LastException.
 */
#region

using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using LORDALIX.Logging;
using Newtonsoft.Json;

#endregion

namespace LORDALIX.HTTP
{
	public abstract class cHttpApiBase
	{

		/// <summary>
		/// Stores name of the helper logged on tenant
		/// </summary>
		public string LogonTenantName { get; private set; }
		/// <summary>
		/// Stores name of the helper logged on source - used for messages
		/// </summary>
		public string RequestProviderName { get; private set; }
		/// <summary>
		/// May hold a "{Tenant}" placeholder that GetLoginUrl fills in from the logon info.
		/// </summary>
		public string LoginUrl { get; private set; }
		/// <summary>
		/// Set only after a successful LogonAsync; privRelogon reuses it to renew the token and
		/// privRequestAsync passes it to GetRequestHeaders.
		/// </summary>
		private cOAuthLogonInfo privLogonInfo = null;
		/// <summary>
		/// Fraction of the server's expires_in that counts as usable, so renewal happens early:
		/// expires_in 300 with 0.8 gives 240 seconds, renewing 60 seconds before the real expiry.
		/// </summary>
		public double RelogonFactor { get; private protected set; } = 0.8;
		/// <summary>
		/// Is this helper online?
		/// </summary>
		public bool IsOnline { get; private protected set; } = false;

		/// <summary>
		/// Null until a logon has read access_token from the token response.
		/// </summary>
		public string AccessToken { get; private protected set; } = null;
		public string AccessTokenName { get; set; } = "Bearer";
		/// <summary>
		/// MinValue makes any expiry check in privRelogon treat the token as expired.
		/// </summary>
		public DateTime TokenExpiresAt { get; private protected set; } = DateTime.MinValue;
		public HttpStatusCode? LastHttpErrorCode { get; private protected set; } = null;
		public Exception LastException { get; private protected set; } = null;
		public string LastErrorMessage { get; private protected set; } = null;


		#region Thread concurrency protection

		/// <summary>
		/// Shared by all instances and keyed by tenant, so clients of one tenant serialize logons
		/// and share the request limit; each dictionary is guarded by a lock on itself.
		/// </summary>
		private static Dictionary<string, SemaphoreSlim> loginSemaphores = new Dictionary<string, SemaphoreSlim>();
		private static Dictionary<string, SemaphoreSlim> requestSemaphores = new Dictionary<string, SemaphoreSlim>();

		/// <summary>
		/// This instance's references into the shared dictionaries; they stay null until
		/// LogonAsync, which disables the matching waits.
		/// </summary>
		private SemaphoreSlim loginSemaphore = null;
		private SemaphoreSlim requestSemaphore = null;

		/// <summary>
		/// Max parallel requests of same authentication (realm in keycloak)
		/// 0 = no restriction
		/// </summary>
		private protected int MaxConcurrentRequests { get; set; } = 1;

		#endregion

		#region Autoretry Handling

		/// <summary>
		/// Default used by privRequestAsync when its autoRetry argument is null.
		/// </summary>
		private protected bool autoRetryOnKnownErrors { get; set; } = false;
		/// <summary>
		/// Auto retry List for HTTP error codes
		/// </summary>
		private protected List<HttpStatusCode> KnownAutoRetryErrors = new List<HttpStatusCode>();
		/// <summary>
		/// Extra attempts after the first, so 2 allows at most three sends of one request.
		/// </summary>
		private protected int autoRetryCount { get; set; } = 2;
		/// <summary>
		/// Pause in milliseconds before each retry.
		/// </summary>
		private protected int autoRetryDelay { get; set; } = 100;

		#endregion

		private protected cHttpApiBase(string logonTenantName, string LoginUrl, string requestProviderName = null)
		{
			this.LogonTenantName = logonTenantName;
			this.LoginUrl = LoginUrl;
			if (requestProviderName == null)
				RequestProviderName = logonTenantName;
			else
				RequestProviderName = requestProviderName;
		}

		#region Logon

		private protected string GetLoginUrl(cOAuthLogonInfo LogonInfo)
		{
			return LoginUrl.Replace("{Tenant}", LogonInfo.Tenant);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public void ResetError()
		{
			LastException = null;
			LastErrorMessage = null;
			LastHttpErrorCode = null;
		}

		/// <summary>
		/// The log gets only the action text, while LastErrorMessage also carries the exception
		/// message.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public void SetErrorException(string Action, Exception E, LogLevels Level = LogLevels.Error)
		{
			LastException = E;
			LastErrorMessage = Action + ": " + E.Message;
			cLogManager.LogEntry(Action, Level);
		}

		private protected virtual async Task<bool> privLogonAsync(cOAuthLogonInfo LogonInfo)
		{
			System.Reflection.MethodBase CM = null;
			if (cLogManager.DefaultLogger.IsDebug)
			{
				CM = System.Reflection.MethodInfo.GetCurrentMethod();
				cLogManager.LogMethodBegin(CM);
			}

			try
			{
				ResetError();
				// Cleared first so concurrent requests see the client offline during the logon,
				// and a failed logon leaves it offline.
				IsOnline = false;

				List<KeyValuePair<string, string>> postData = GetLogonParams(LogonInfo);

				var formData = new FormUrlEncodedContent(postData);
				string strUrl = GetLoginUrl(LogonInfo);

				HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, strUrl);
				request.Content = formData;

				using (HttpClient httpClient = new HttpClient())
				{
					HttpResponseMessage response = await httpClient.SendAsync(request);

					// Stored on success as well, so after a good logon it holds the success code.
					LastHttpErrorCode = response.StatusCode;
					if (!response.IsSuccessStatusCode)
					{

						string errContent = await response.Content.ReadAsStringAsync();

						LastErrorMessage = $"HTTP request error {response.StatusCode} while {LogonTenantName} login: {response.ReasonPhrase}";
						return false;
					}

					string content = await response.Content.ReadAsStringAsync();

					dynamic iToken = JsonConvert.DeserializeObject(content);
					AccessToken = iToken.access_token;
					int ExpiresIn = iToken.expires_in;
					// The expiry is scaled by RelogonFactor: expires_in 3600 with 0.8 sets the
					// expiry 2880 seconds from now.
					TokenExpiresAt = DateTime.UtcNow + TimeSpan.FromSeconds(ExpiresIn * RelogonFactor);

					dynamic TokenType = iToken.token_type;
					// Only these two spellings count; with any other type the method returns false
					// after AccessToken and TokenExpiresAt are already set, and IsOnline stays
					// false.
					if (TokenType != "Bearer" && TokenType != "bearer") return false;
				}

				if (AccessToken != null)
				{
					IsOnline = true;
					return true;
				}
			}
			catch (Exception E)
			{
				// Logged at Debug level only, so logon failures stay quiet in normal logging.
				SetErrorException("HTTP exception error while " + LogonTenantName + " login", E, LogLevels.Debug);
				cLogManager.LogException(E, LogLevels.Debug);

			}
			finally
			{
				if (CM != null)
					cLogManager.LogMethodEnd(CM);
			}
			// Reached after a caught exception or when access_token was absent.
			return false;
		}

		/// <summary>
		/// Renews the token at most once per expiry and tenant: the expiry check runs inside the
		/// login semaphore, so callers queued behind a renewal find the new expiry and return true
		/// without posting again.
		/// </summary>
		private async Task<bool> privRelogon()
		{
			System.Reflection.MethodBase CM = null;
			if (cLogManager.DefaultLogger.IsDebug)
			{
				CM = System.Reflection.MethodInfo.GetCurrentMethod();
				cLogManager.LogMethodBegin(CM);
			}

			var logID = Guid.NewGuid();

			cLogManager.LogEntry($"2####: privRelogon start ({logID})", LogLevels.Debug);


			if (loginSemaphore != null)
			{
				cLogManager.LogEntry($"2####: semaphore enter start ({logID}): actual semaphore count: {loginSemaphore.CurrentCount}", LogLevels.Debug);
				await loginSemaphore.WaitAsync();
				cLogManager.LogEntry($"2####: semaphore enter done ({logID}): actual semaphore count: {loginSemaphore.CurrentCount}", LogLevels.Debug);
			}

			try
			{
				// Compared in UTC, matching how privLogonAsync sets the expiry.
				if (DateTime.UtcNow < TokenExpiresAt)
				{
					cLogManager.LogEntry($"2####: token not expired ({logID}): {TokenExpiresAt}", LogLevels.Debug);
					return true;
				}
				// Without logon info from a successful LogonAsync there is nothing to renew with.
				if (privLogonInfo == null)
				{
					cLogManager.LogEntry("2####: no logon info", LogLevels.Debug);
					return false;
				}
				cLogManager.LogEntry($"2####: token expired, starting relogon ({logID}):{TokenExpiresAt}", LogLevels.Debug);
				bool RetVal = await privLogonAsync(privLogonInfo);
				cLogManager.LogEntry($"2####: logon status ({logID}): {RetVal}", LogLevels.Debug);
				return RetVal;
			}
			catch (Exception E)
			{
				cLogManager.LogException(E, LogLevels.Error);
			}
			finally
			{
				if (loginSemaphore != null)
				{
					cLogManager.LogEntry($"2####: semaphore release start ({logID}): actual semaphore count: {loginSemaphore.CurrentCount}", LogLevels.Debug);
					loginSemaphore.Release();
					cLogManager.LogEntry($"2####: semaphore release end ({logID}): actual semaphore count: {loginSemaphore.CurrentCount}", LogLevels.Debug);
				}
				cLogManager.LogEntry($"2####: privRelogon end ({logID})", LogLevels.Debug);

				if (CM != null)
					cLogManager.LogMethodEnd(CM);
			}
			// Only reached when the try block threw; every normal path returns earlier.
			cLogManager.LogEntry($"2####: error, logon status ({logID}): {false}", LogLevels.Debug);
			return false;
		}

		/// <summary>
		/// Builds a client-credentials grant and leaves out scope when it is null or empty;
		/// subclasses can override it for other grants.
		/// </summary>
		private protected virtual List<KeyValuePair<string, string>> GetLogonParams(cOAuthLogonInfo LogonInfo)
		{
			List<KeyValuePair<string, string>> PostData = new List<KeyValuePair<string, string>>();
			PostData.Add(new KeyValuePair<string, string>("grant_type", "client_credentials"));
			PostData.Add(new KeyValuePair<string, string>("client_id", LogonInfo.ClientID));
			PostData.Add(new KeyValuePair<string, string>("client_secret", LogonInfo.ClientSecret));
			if (!String.IsNullOrEmpty(LogonInfo.Scope))
				PostData.Add(new KeyValuePair<string, string>("scope", LogonInfo.Scope));
			return PostData;
		}

		/// <summary>
		/// Logon into the API (get an Access Token)
		/// </summary>
		/// <param name="LogonInfo">Information / Setting for Logon</param>
		/// <returns>TRUE in case of success, otherwise (error) FALSE</returns>
		public async Task<bool> LogonAsync(cOAuthLogonInfo LogonInfo)
		{
			// Gets or creates the tenant's login semaphore as a 1-slot mutex, so only one logon
			// per tenant runs at a time through privRelogon.
			lock (loginSemaphores)
			{
				if (!loginSemaphores.TryGetValue(LogonInfo.Tenant, out loginSemaphore))
				{
					loginSemaphore = new SemaphoreSlim(1, 1);
					loginSemaphores.Add(LogonInfo.Tenant, loginSemaphore);
				}
			}
			lock (requestSemaphores)
			{
				// With MaxConcurrentRequests 0 no semaphore is looked up or created, so
				// requestSemaphore keeps its current value and requests run without a limit.
				if (MaxConcurrentRequests > 0 && !requestSemaphores.TryGetValue(LogonInfo.Tenant, out requestSemaphore))
				{
					requestSemaphore = new SemaphoreSlim(MaxConcurrentRequests, MaxConcurrentRequests);
					requestSemaphores.Add(LogonInfo.Tenant, requestSemaphore);
				}
			}

			// LogonAsync itself does not take the login semaphore; only privRelogon does.
			bool RetVal = await privLogonAsync(LogonInfo);

			// Stored only on success, so a failed logon keeps any earlier logon info for renewals.
			if (RetVal)
				privLogonInfo = LogonInfo;
			return RetVal;
		}

		#endregion

		/// <summary>
		/// Optional for creating request headers. This replaces the default "Access Token" header.
		/// </summary>
		private protected virtual List<KeyValuePair<string, string>> GetRequestHeaders(cOAuthLogonInfo LogonInfo)
		{
			return null;
		}


		/// <param name="Url">The url query string.  Example: https://localhost:1001/api/v2/discovery/devices </param>
		private protected async Task<dynamic> privRequestAsync(string Url, eHttpMethod httpMethod = eHttpMethod.get, object JsonData = null, bool? autoRetry = null, bool noAutoRelogon = false, List<KeyValuePair<string, string>> CustomHeaders = null)
		{
			System.Reflection.MethodBase CM = null;
			if (cLogManager.DefaultLogger.IsDebug)
			{
				CM = System.Reflection.MethodInfo.GetCurrentMethod();
				cLogManager.LogMethodBegin(CM);
			}

			var logID = Guid.NewGuid();

			cLogManager.LogEntry($"####: privRequestAsync start ({logID})", LogLevels.Debug);

			try
			{
				// A null argument falls back to the instance setting, so callers can override it
				// per request.
				if (autoRetry == null)
					autoRetry = autoRetryOnKnownErrors;

				ResetError();

				// A token renewal clears IsOnline while it runs, so wait until it ends.
				if (!IsOnline && loginSemaphore != null)
				{
					// Released at once, so this only blocks until a running logon ends and holds
					// nothing afterwards.
					await loginSemaphore.WaitAsync();
					loginSemaphore.Release();
				}

				// Still offline after the wait means the last logon failed or none was made.
				if (!IsOnline) return null;

				// With noAutoRelogon the token is used as is, even past its scaled expiry.
				if (!noAutoRelogon)
				{
					bool privLogonRes = await privRelogon();

					cLogManager.LogEntry($"####: relogon result ({logID}): {privLogonRes}", LogLevels.Debug);
					if (!privLogonRes)
					{
						cLogManager.LogEntry($"####: relogon not successful", LogLevels.Debug);
						return null;
					}
					cLogManager.LogEntry($"####: relogon successful", LogLevels.Debug);
					
				}

				// Held across all retries of this request and released in the inner finally,
				// including on early returns.
				if (requestSemaphore != null)
				{
					cLogManager.LogEntry($"####: semaphore enter start ({logID}): actual semaphore count: {requestSemaphore.CurrentCount}", LogLevels.Debug);
					await requestSemaphore.WaitAsync();
					cLogManager.LogEntry($"####: semaphore enter done ({logID}): actual semaphore count: {requestSemaphore.CurrentCount}", LogLevels.Debug);
				}

				try
				{
					int retryCount = 0;
					int dbgCount = 0;

					// Ends only by a return or an exception; a retry just goes round again.
					while (true)
					{
						dbgCount++;
						cLogManager.LogEntry($"\"####: while loop count  ({logID}): {dbgCount} , {retryCount}", LogLevels.Debug);

						// A new handler and client are built on each pass, so headers are set
						// fresh for every attempt.
						using (HttpClientHandler handler = new HttpClientHandler())
						{
							using (HttpClient client = new HttpClient(handler))
							{
								// Http	Headers
								client.DefaultRequestHeaders.Accept.Clear();
								client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

								// Called on each attempt with the stored logon info, so overrides
								// can build headers from it.
								List<KeyValuePair<string, string>> _customHeaders = GetRequestHeaders(privLogonInfo);
								if (_customHeaders != null)
								{
									foreach (var _header in _customHeaders)
									{
										client.DefaultRequestHeaders.Add(_header.Key, _header.Value);
									}
								}
								else
								{
									// AccessTokenName is the scheme, giving for example "Bearer
									// <token>".
									client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue(AccessTokenName, AccessToken);
								}

								// Per-call headers are added on top of either the Authorization
								// header or the override headers.
								if (CustomHeaders != null)
								{
									foreach (var header in CustomHeaders)
										client.DefaultRequestHeaders.Add(header.Key, header.Value);
								}

								client.DefaultRequestHeaders.UserAgent.ParseAdd("F4SD");	

								StringContent RequestContent = null;
								// The body is sent only for post and put; get and delete ignore
								// JsonData.
								if (JsonData != null)
								{
									string strJson = JsonConvert.SerializeObject(JsonData);
									RequestContent = new StringContent(strJson, Encoding.UTF8, "application/json");
								}

								cLogManager.LogEntry($"\"####: start async http operation ({logID}): {httpMethod} , {Url}", LogLevels.Debug);

								HttpResponseMessage response;
								switch (httpMethod)
								{
									case eHttpMethod.get: response = await client.GetAsync(Url); break;
									case eHttpMethod.post: response = await client.PostAsync(Url, RequestContent); break;
									case eHttpMethod.delete: response = await client.DeleteAsync(Url); break;
									case eHttpMethod.put: response = await client.PutAsync(Url, RequestContent); break;
									// An unhandled method value returns null; the finally blocks
									// still release the semaphore.
									default: return null;
								}

								cLogManager.LogEntry($"\"####: end async http operation ({logID}): {response.StatusCode.ToString()}", LogLevels.Debug);

								LastHttpErrorCode = response.StatusCode;

								if (!response.IsSuccessStatusCode)
								{
									// known HTTP errors will restarted (autoretry)
									if (autoRetry.Value && KnownAutoRetryErrors.Contains(response.StatusCode) && retryCount < autoRetryCount)
									{
										cLogManager.LogEntry($"\"####: HTTP retryCount ({logID}): {retryCount}", LogLevels.Debug);
										retryCount++;
										await Task.Delay(autoRetryDelay);
										cLogManager.LogEntry($"\"####: delay end ({logID})", LogLevels.Debug);
									}
									// other HTTP errors end the request with no result
									else
									{
										string content = await response.Content.ReadAsStringAsync();
										LastErrorMessage = $"HTTP request error {(int)response.StatusCode} while {RequestProviderName} request '{Url}': {response.ReasonPhrase}";
										// The warning goes to the log only in debug mode;
										// otherwise only LastErrorMessage holds it.
										if (cLogManager.DefaultLogger.IsDebug) cLogManager.DefaultLogger.LogEntry(LogLevels.Warning, LastErrorMessage);
										return null;
									}
								}
								else
								{
									// 204 carries no body to parse, so true marks success.
									if (response.StatusCode == HttpStatusCode.NoContent)
									{
										cLogManager.LogEntry($"\"####: returning TRUE ({logID})", LogLevels.Debug);
										return true;
									}
									// 202 returns where the result can be fetched later, taken
									// from the Location header.
									if (response.StatusCode == HttpStatusCode.Accepted)
									{
										if (response.Headers.TryGetValues("Location", out var locationValues))
										{
											string location = locationValues.FirstOrDefault();
											cLogManager.LogEntry($"\"####: returning location ({logID}): {location}", LogLevels.Debug);
											return location;
										}
										cLogManager.LogEntry($"\"####: returning NULL ({logID})", LogLevels.Debug);
										return null;
									}

									string content = await response.Content.ReadAsStringAsync();

									dynamic jsonData = Newtonsoft.Json.JsonConvert.DeserializeObject(content);

									cLogManager.LogEntry($"\"####: returning valid JSON data ({logID})", LogLevels.Debug);

									return jsonData;
								}
							}
						}
					}
				}
				catch (Exception E)
				{
					// Covers network, serialization and parse failures; the semaphore is still
					// released in the finally below.
					SetErrorException($"HTTP exception error while {RequestProviderName} request '{Url}'", E);
					cLogManager.LogException(E, LogLevels.Error);
				}
				finally
				{
					if (requestSemaphore != null)
					{
						cLogManager.LogEntry($"####: semaphore release start ({logID}): actual semaphore count: {requestSemaphore.CurrentCount}", LogLevels.Debug);
						requestSemaphore.Release();
						cLogManager.LogEntry($"####: semaphore release end ({logID}): actual semaphore count: {requestSemaphore.CurrentCount}", LogLevels.Debug);
					}
				}
			}
			catch (Exception E)
			{
				// Catches failures outside the request block, such as in relogon.
				cLogManager.LogException(E, LogLevels.Error);
			}
			finally
			{
				cLogManager.LogEntry($"####: privRequestAsync end ({logID})", LogLevels.Debug);

				if (CM != null)
					cLogManager.LogMethodEnd(CM);
			}
			// Reached only after an exception was caught.
			return null;
		}
	}
}
