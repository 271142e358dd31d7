using System.Windows.Forms;

namespace LiamTestTeams
{
    /// <summary>
    /// Asks for the role and the e-mail address of a permission to add or remove.
    /// </summary>
    public partial class frmPermissionInput : Form
    {
        public frmPermissionInput()
        {
            InitializeComponent();
        }
    }
}
