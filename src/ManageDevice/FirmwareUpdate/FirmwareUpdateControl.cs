/*
 * WinUI control that shows firmware update status; callers pass stage and progress strings, which
 * replace the contents of two text elements.
 */
using Microsoft.UI.Xaml.Controls;

namespace X3FTester.ManageDevice.FirmwareUpdate
{
    public sealed partial class FirmwareUpdateControl : UserControl
    {
        public FirmwareUpdateControl()
        {
            // Creates StageText and ProgressText from the markup, which UpdateState and
            // UpdateProgress then write into.
            this.InitializeComponent();
        }

        public void UpdateState(string stage)
        {
            StageText.Text = stage;
        }

        public void UpdateProgress(string progress)
        {
            ProgressText.Text = progress;
        }
    }
}
