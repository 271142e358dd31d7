using System.Windows;

namespace LiamWorkflowDiagnostics
{
    /// <summary>
    /// App.xaml の相互作用ロジック
    /// </summary>
    public partial class App : Application
    {
    }
}
