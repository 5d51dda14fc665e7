using System.Windows.Forms;

namespace RALNONO.Ge.Deployment.Patch.InstallShield
{
    /// <summary>
    /// Defines the <see cref="WaittingForm" />, shown while the patch is applied.
    /// </summary>
    public partial class WaittingForm : Form
    {
        /// <summary>
        /// Has no control box, so the user cannot close it while waiting.
        /// </summary>
        public WaittingForm()
        {
            InitializeComponent();
        }
    }
}
