/*
 * Keeps a tenant, client app ID and client secret and stores them under the fixed registry path
 * constRegPathConfig. Save and Load hand this object to cConfigRegistryHelper, and the fields it
 * covers carry the RegConfig attribute.
 */
namespace LiamTestTeams
{
    public class cLiamTestTeamsConfig
    {
        public const string constRegPathConfig = @"Software\AlveVia GmbH\LIAM\LiamTestTeams";

        [LORDALIX.Configuration.RegConfig]
        public string Tenant = "";

        [LORDALIX.Configuration.RegConfig]
        public string ClientAppID= "";

        [LORDALIX.Configuration.RegConfig]
        public string ClientSecret = "";

        public void Save(string Property = null) {
            LORDALIX.Configuration.cConfigRegistryHelper.Save(constRegPathConfig, this, Property);
        }

        public void Load() {
            LORDALIX.Configuration.cConfigRegistryHelper.Load(constRegPathConfig, this);
        }
    }
}
