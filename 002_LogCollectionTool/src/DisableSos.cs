/*
 * Builds a small, fixed-size confirm dialog in code. Disable calls
 * SOSControl.ConfigSOSStatus(false) and then closes the dialog with OK. Cancel and Esc both close
 * it with Cancel, and the support OS is left as it was.
 */
using System.Drawing;
using System.Windows.Forms;
using utilities;

namespace LogCollectionTool
{
    /// <summary>
    /// The dialog behind Ctrl+K: asks before turning the support OS off, which SOSControl does by
    /// writing the off flag file on the support partition.
    /// </summary>
    public class DisableSos : Form
    {
        public DisableSos()
        {
            Text = LogExportForm.GetApplicationResource("DISABLE_SOS_TITLE");
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            ClientSize = new Size(360, 120);
            Label tips = new Label() { Text = LogExportForm.GetApplicationResource("DISABLE_SOS_TIPS"), Location = new Point(12, 12), Size = new Size(336, 56) };
            Button disable = new Button() { Text = LogExportForm.GetApplicationResource("BUTTON_DISABLE"), Location = new Point(172, 80), Size = new Size(85, 28) };
            // Because the button's DialogResult is set, clicking it closes a modal dialog with
            // Cancel without needing a click handler.
            Button cancel = new Button() { Text = LogExportForm.GetApplicationResource("BUTTON_CANCEL"), Location = new Point(263, 80), Size = new Size(85, 28), DialogResult = DialogResult.Cancel };
            disable.Click += (sender, e) =>
            {
                SOSControl.ConfigSOSStatus(false);
                // This line runs only after ConfigSOSStatus returns, so the caller sees OK only
                // once that call has come back.
                DialogResult = DialogResult.OK;
            };
            Controls.AddRange(new Control[] { tips, disable, cancel });
            // This makes Esc act as a click on the cancel button.
            CancelButton = cancel;
            UIHelper.setupFormDirectionBasedOnCurrentCultureInfomation(this);
        }
    }
}
