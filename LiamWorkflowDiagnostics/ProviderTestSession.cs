/*
 * Sets up one provider test from supplied provider data and writes progress messages to a
 * caller-provided log. InitializeAsync copies the data, logs a JSON form of it with the credential
 * secret masked, and stores the optional config IDs. It then builds the provider through the
 * caller's factory and attempts a logon. The copy, provider and IDs stay on the session for later
 * use.
 */
using System;
using System.Threading.Tasks;
using LORDALIX.LIAM;
using Newtonsoft.Json;

namespace LiamWorkflowDiagnostics
{
    internal class ProviderTestSession
    {
        private readonly Action<string> _log;

        public ProviderTestSession(Action<string> log)
        {
            // Every method writes through this delegate, so a null log is rejected up front.
            _log = log ?? throw new ArgumentNullException(nameof(log));
        }

        public cLiamProviderBase Provider { get; private set; }
        public cLiamProviderData ProviderData { get; private set; }

        public string SanitizedConfigJson { get; private set; }
        public string ProviderConfigId { get; private set; }
        public string ProviderConfigObjectId { get; private set; }
        /// <summary>
        /// Returns false when the factory yields null; otherwise returns the logon result.
        /// Exceptions from the factory or LogonAsync are not caught here.
        /// </summary>
        public async Task<bool> InitializeAsync(cLiamProviderData data, string maskToken, Func<cLiamProviderData, cLiamProviderBase> factory, string providerConfigId = null, string providerConfigObjectId = null)
        {
            if (data == null) throw new ArgumentNullException(nameof(data));
            if (factory == null) throw new ArgumentNullException(nameof(factory));

            // The provider is built from this copy, so later changes to the caller's object do not
            // reach it.
            ProviderData = Clone(data);
            SanitizedConfigJson = BuildSanitizedJson(ProviderData, maskToken);
            _log("Sanitisiertes Provider-Setup:");
            _log(SanitizedConfigJson);

            // Blank or whitespace-only IDs are stored as null and are not logged.
            ProviderConfigId = string.IsNullOrWhiteSpace(providerConfigId) ? null : providerConfigId;
            ProviderConfigObjectId = string.IsNullOrWhiteSpace(providerConfigObjectId) ? null : providerConfigObjectId;

            if (!string.IsNullOrWhiteSpace(ProviderConfigId))
                _log("Config Class ID: " + ProviderConfigId);
            if (!string.IsNullOrWhiteSpace(ProviderConfigObjectId))
                _log("Config Object ID: " + ProviderConfigObjectId);

            Provider = factory(ProviderData);
            if (Provider == null)
            {
                _log("Provider-Fabrik lieferte kein Objekt. Prüfe Provider-Typ und Assemblies.");
                return false;
            }

            bool success = await Provider.LogonAsync().ConfigureAwait(false);
            if (!success)
            {
                // Only an Exchange provider adds an error code to the failure message.
                var exchangeProvider = Provider as cLiamProviderExchange;
                if (exchangeProvider != null)
                    _log("Logon fehlgeschlagen [" + exchangeProvider.GetLastErrorCode() + "]: " + Provider.GetLastErrorMessage());
                else
                    _log("Logon fehlgeschlagen: " + Provider.GetLastErrorMessage());
            }
            else
            {
                _log("Logon erfolgreich.");
            }

            return success;
        }

        public static string BuildSanitizedJson(cLiamProviderData data, string maskToken)
        {
            if (data == null) throw new ArgumentNullException(nameof(data));

            // The mask is written into a second copy, so the real secret in data and ProviderData
            // stays intact.
            var clone = Clone(data);
            if (clone.Credential != null)
                clone.Credential.Secret = string.IsNullOrWhiteSpace(maskToken) ? "***" : maskToken;

            return JsonConvert.SerializeObject(clone, Formatting.Indented);
        }

        private static cLiamProviderData Clone(cLiamProviderData data)
        {
            // The copy holds only what Newtonsoft serializes; anything it skips comes back with
            // its default value.
            string json = JsonConvert.SerializeObject(data);
            return JsonConvert.DeserializeObject<cLiamProviderData>(json);
        }
    }
}
