/*
 * Shared HTTP request types: a method enum, a delegate taking its fourth argument by reference, an
 * OAuth credential holder and a static one-slot semaphore.
 */
using LORDALIX.Logging;
using System.Net.Http;
using System.Threading;
using Newtonsoft.Json;
using System.Net.Http.Headers;

namespace LORDALIX.HTTP
{
    public enum eHttpMethod
    {
        get = 0,
        post = 1,
        put = 2,
        delete = 3,
    }

    delegate TResult SafeSemaphoreWrapper<T1, T2, T3, T4, TResult>(T1 arg1, T2 arg2, T3 arg3, ref T4 arg4);

    public class cOAuthLogonInfo
    {
        public string Tenant;
        public string ClientID;
        public string ClientSecret;
        public string InstanceId;
        public string Scope = null;
    }

    public static class RequestCriticalSection
    {
        /// <summary>
        /// The static constructor sets its initial and maximum count to 1, so at most one holder
        /// runs at a time.
        /// </summary>
        public static SemaphoreSlim Semaphore;
        static RequestCriticalSection()
        {
            // Limit access to one thread at a time.
            Semaphore = new SemaphoreSlim(1, 1);
        }
    }
}
