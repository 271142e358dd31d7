using System;
using System.Collections.Generic;
using System.Net;
using System.Threading.Tasks;
using LORDALIX.HTTP;
using Newtonsoft.Json.Linq;

namespace LORDALIX.MsGraph
{
    public class cMsGraphLogonInfo : cOAuthLogonInfo
    {
    }

    /// <summary>
    /// Microsoft Graph client: logs on with client credentials and sends requests to v1.0 or beta.
    /// The base URLs default to the public endpoints; the environment variables MSGRAPH_URL and
    /// MSGRAPH_LOGIN_URL, or these static properties, point a run elsewhere.
    /// </summary>
    public class cMsGraphBase : cHttpApiBase
    {
        public static string GraphUrl { get; set; } = Environment.GetEnvironmentVariable("MSGRAPH_URL") ?? "https://graph.microsoft.com/";
        public static string LoginBaseUrl { get; set; } = Environment.GetEnvironmentVariable("MSGRAPH_LOGIN_URL") ?? "https://login.microsoftonline.com/";
        public const string constGraphScope = "https://graph.microsoft.com/.default";

        /// <summary>
        /// The app registration the logon used, read after each successful logon.
        /// </summary>
        public cMsGraphResultApplication Me { get; private set; } = null;

        public cMsGraphBase() : base("MsGraph", LoginBaseUrl.TrimEnd('/') + "/{Tenant}/oauth2/v2.0/token")
        {
            KnownAutoRetryErrors.Add((HttpStatusCode)429);
            KnownAutoRetryErrors.Add(HttpStatusCode.ServiceUnavailable);
        }

        public async Task<bool> LogonAsync(cMsGraphLogonInfo LogonInfo)
        {
            LogonInfo.Scope = constGraphScope;
            Me = null;
            if (!await base.LogonAsync(LogonInfo))
                return false;
            cMsGraphResultList Apps = await RequestListAsync("applications?$filter=appId eq '" + LogonInfo.ClientID?.Replace("'", "''") + "'");
            if (Apps != null && Apps.Count > 0)
                Me = new cMsGraphResultApplication(Apps[0]);
            return true;
        }

        public static string GetUrl(string Request, bool UseBeta = false)
        {
            if (Request.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || Request.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                return Request;
            return GraphUrl.TrimEnd('/') + (UseBeta ? "/beta/" : "/v1.0/") + Request.TrimStart('/');
        }

        /// <summary>
        /// Returns the answer wrapped: a JSON object, true for 204, the Location string for 202, or
        /// null on any error (see LastErrorMessage).
        /// </summary>
        public async Task<cMsGraphResultBase> RequestAsync(string Request, bool UseBeta = false, eHttpMethod httpMethod = eHttpMethod.get, object JsonData = null, bool AutoRetry = false)
        {
            object Result = await privRequestAsync(GetUrl(Request, UseBeta), httpMethod, JsonData, AutoRetry);
            return Result == null ? null : new cMsGraphResultBase(Result);
        }

        /// <summary>
        /// Reads the entries of a collection answer, following @odata.nextLink when AllPages is set.
        /// </summary>
        public async Task<cMsGraphResultList> RequestListAsync(string Request, bool UseBeta = false, bool AutoRetry = false, bool AllPages = true, bool NoAutoRelogon = false)
        {
            cMsGraphResultList RetVal = new cMsGraphResultList();
            string Url = GetUrl(Request, UseBeta);
            while (Url != null)
            {
                JObject Page = await privRequestAsync(Url, eHttpMethod.get, null, AutoRetry, NoAutoRelogon) as JObject;
                if (Page == null || !(Page["value"] is JArray Values))
                    return null;
                foreach (JToken Entry in Values)
                    RetVal.Add(new cMsGraphResultBase(Entry));
                Url = AllPages ? (string)Page["@odata.nextLink"] : null;
            }
            return RetVal;
        }
    }

    public class cMsGraphResultList : List<cMsGraphResultBase>
    {
    }
}
