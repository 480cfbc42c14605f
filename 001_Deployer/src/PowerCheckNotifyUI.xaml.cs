/*
 * A modal prompt that asks the user whether to continue or cancel on battery power, and returns
 * the answer through DialogResult. Continue starts disabled. It is re-evaluated on every system
 * power mode change by querying the battery status again. The window's position comes from a
 * WindowHelper, and dragging the title bar updates the margins that helper shares with other
 * windows.
 */
using System;
using System.Windows;
using System.Windows.Input;
using Microsoft.Win32;

using Deployer.Resx;

namespace Deployer
{
    /// <summary>
    /// Interaction logic for PowerCheckNotifyUI.xaml
    /// </summary>
    public partial class PowerCheckNotifyUI : Window
    {
        private WindowHelper _windowHelper;

        public PowerCheckNotifyUI()
        {
            InitializeComponent();
            LoadLocalResouce();
            // The handler runs on every power mode change for the lifetime of the subscription, so
            // Continue can be enabled and later disabled again.
            SystemEvents.PowerModeChanged += new PowerModeChangedEventHandler(onPowerModeChanged);
            // WindowHelper reads this window's Width and Height to place it, so it must come after
            // InitializeComponent has applied the XAML sizes.
            _windowHelper = new WindowHelper(this);

            this.FlowDirection = App.Direction;
        }

        private void LoadLocalResouce()
        {
            // button
            btnContinue.Content = Resx.Resources.PowerCheck_Continue;
            // Only a power mode change can enable Continue; Cancel is usable from the start.
            btnContinue.IsEnabled = false;
            btnCancel.Content = Resx.Resources.PowerCheck_Cancel;

            // text
            lblPWInfo.Text = Resx.Resources.PowerCheck_PwInfo;
        }

        /// <summary>
        /// The mode carried in ev is ignored; the decision rests only on the freshly queried
        /// battery status.
        /// </summary>
        protected void onPowerModeChanged(object sender, PowerModeChangedEventArgs ev)
        {
            // Any status in the first group, including INVALID, counts as permission to continue;
            // Undefined, UNINSTALLED and anything unlisted keep Continue disabled.
            switch (utilities.OSUtilities.GetBatteryStatus())
            {
                case utilities.OSUtilities.BatteryStatus.Charging:
                case utilities.OSUtilities.BatteryStatus.ChargingAndHigh:
                case utilities.OSUtilities.BatteryStatus.ChargingAndLow:
                case utilities.OSUtilities.BatteryStatus.ChargingAndCritical:
                case utilities.OSUtilities.BatteryStatus.FullyCharged:
                case utilities.OSUtilities.BatteryStatus.Low:
                case utilities.OSUtilities.BatteryStatus.Critical:
                case utilities.OSUtilities.BatteryStatus.INVALID:
                    btnContinue.IsEnabled = true;
                    break;
                case utilities.OSUtilities.BatteryStatus.Undefined:
                case utilities.OSUtilities.BatteryStatus.UNINSTALLED:
                default:
                    btnContinue.IsEnabled = false;
                    break;
            };
        }

        protected void onPowerCharging()
        {
            btnContinue.IsEnabled = true;
        }

        protected void onContinueClicked(object sender, EventArgs ev)
        {
            // WPF only allows setting DialogResult on a window opened with ShowDialog, and throws
            // otherwise.
            DialogResult = true;
            this.Close();
        }

        protected void onCancelClicked(object sender, EventArgs ev)
        {
            DialogResult = false;
            this.Close();
        }

        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);
        }

        private void OnTitleMouseDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove blocks until the mouse button is released.
            this.DragMove();
        }

        private void OnTitleMouseUp(object sender, MouseButtonEventArgs e)
        {
            // Dragging changes the shared static margins, so later windows open at the spot the
            // user chose.
            _windowHelper.OnDragMoveEnd();
        }

    }
}
