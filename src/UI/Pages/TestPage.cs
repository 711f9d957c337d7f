/*
 * Shows a text resource in a borderless multi-line text box. LoadPage reads it by manifest
 * resource name through Util.GetManifestResourceText.
 */
using System.Windows.Forms;
using ImageDiags.UI.Controls;

namespace ImageDiags.UI.Pages
{
    public partial class TestPage : PageControl
    {
        public TestPage()
            : base("TestPage", "TestPage")
        {
            InitializeComponent();
        }

        public override void LoadPage()
        {
            this.textLicenseAgreement.Text = Util.GetManifestResourceText("ImageDiags.LicenseAgreement_NoCRLF.txt");
        }
    }
}
