using System;
using System.Windows;
using LORDALIX.LIAM;
using LORDALIX.Matrix42.ServerInfo;
using Newtonsoft.Json;

namespace LiamWorkflowDiagnostics
{
    /// <summary>
    /// Takes a provider setup as JSON and a secret, creates the provider through the plug-in
    /// loader and logs on, writing the session's log.
    /// </summary>
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
            // The plug-ins check the product licence; no licence string is loaded, so it stays refused.
            if (cLORDALIXLicenseM42ESM.Instance == null)
                new cLORDALIXLicenseM42ESM(new Guid("28757DE2-690F-4D3B-9AB7-4AB7FB630901"));
        }

        private async void LogonButton_Click(object sender, RoutedEventArgs e)
        {
            LogonButton.IsEnabled = false;
            try
            {
                cLiamProviderData data = JsonConvert.DeserializeObject<cLiamProviderData>(ProviderJsonBox.Text);
                if (data.Credential == null) data.Credential = new cLiamCredential();
                data.Credential.Secret = SecretBox.Password;
                var session = new ProviderTestSession(AppendLog);
                await session.InitializeAsync(data, null, d => cLiamProviderBase.CreateInstance(new cLiamConfiguration(), d));
            }
            catch (Exception ex)
            {
                AppendLog("Fehler: " + ex.Message);
            }
            finally
            {
                LogonButton.IsEnabled = true;
            }
        }

        /// <summary>
        /// Appends a line to the log; callable from any thread.
        /// </summary>
        private void AppendLog(string line)
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new Action<string>(AppendLog), line);
                return;
            }
            LogBox.AppendText(line + Environment.NewLine);
            LogBox.ScrollToEnd();
        }
    }
}
