using System;
using System.Threading.Tasks;
using System.Windows.Forms;

using LORDALIX.LIAM;
using LORDALIX.Matrix42.ServerInfo;

namespace LiamTestTeams
{
    /// <summary>
    /// Main window: the connection settings, and the same tenant shown twice, straight from Graph
    /// and through the LIAM MS Teams plug-in.
    /// </summary>
    public partial class frmMain : Form
    {
        public const string LiamProductGuid = "28757DE2-690F-4D3B-9AB7-4AB7FB630901";

        private readonly cLiamTestTeamsConfig Config = new cLiamTestTeamsConfig();

        public frmMain()
        {
            InitializeComponent();
        }

        private void frmMain_Load(object sender, EventArgs e)
        {
            // The LIAM plug-ins check the product licence; this program loads no licence string,
            // so the licence stays refused.
            if (cLORDALIXLicenseM42ESM.Instance == null)
                new cLORDALIXLicenseM42ESM(new Guid(LiamProductGuid));
            Config.Load();
            textBoxTenant.Text = Config.Tenant;
            textBoxClientAppID.Text = Config.ClientAppID;
            textBoxClientSecret.Text = Config.ClientSecret;
        }

        private cLiamProviderData GetProviderData()
        {
            return new cLiamProviderData()
            {
                ProviderType = eLiamProviderTypes.MsTeams,
                Domain = textBoxTenant.Text.Trim(),
                Credential = new cLiamCredential()
                {
                    Identification = textBoxClientAppID.Text.Trim(),
                    Secret = textBoxClientSecret.Text.Trim()
                }
            };
        }

        private async void buttonLogon_Click(object sender, EventArgs e)
        {
            buttonLogon.Enabled = false;
            this.Cursor = Cursors.WaitCursor;
            try
            {
                cLiamProviderData Data = GetProviderData();
                if (await LogonAsync(ctrlTabMsTeams, new TreeNodeMsTeamsRoot(Data)))
                {
                    Config.Tenant = Data.Domain;
                    Config.ClientAppID = Data.Credential.Identification;
                    Config.ClientSecret = Data.Credential.Secret;
                    Config.Save();
                }
                await LogonAsync(ctrlTabLiamProvider, new TreeNodeLiamRoot(GetProviderData()));
            }
            finally
            {
                this.Cursor = Cursors.Default;
                buttonLogon.Enabled = true;
            }
        }

        /// <summary>
        /// Logs the root on and fills its page, or shows the root's last error on the page.
        /// </summary>
        public static async Task<bool> LogonAsync(ctrlTabLiam Tab, TreeNodeRoot Root)
        {
            if (!await Root.LogonAsync())
            {
                string Message = Root.getLastError();
                Tab.ShowErrorMessage(string.IsNullOrEmpty(Message) ? "Logon failed for tenant '" + Root.Provider.Domain + "'" : Message);
                return false;
            }
            Tab.SetTitle(Root.ToString());
            await Tab.Refresh(Root);
            return true;
        }
    }
}
