/*
 * Shows the deployer window and starts the deployment straight from the constructor: it builds a
 * Deploy from the command line, fills the localized labels and the postpone list, then hides
 * itself, runs the deployment and closes. A WrongParameterException reports a wrong-parameter
 * result, shows a message box that closes itself, and closes the window. The Closing event is tied
 * to cancelling the deployment only while the window is waiting for the user. It is detached
 * before the deployment runs or a postpone is recorded, so closing the window after that does not
 * cancel anything. The postpone handler turns the selected period text into a retry result code.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using WinAPI = Torritix.Excalibur.NativeWrapper.WinAPI;
using System.Timers;
using Resources = Deployer.Resx.Resources;
using utilities;
using System.Threading;
using Deployer;
using Deployer.Properties;

namespace Deployer
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        //while wrong Parameter, how many seconds to show the information
        private const int WRONG_PARAMETER_MESSAGE_TIMEOUT_MS = 10000;

        #region Constructor

        public MainWindow()
        {
            //do not use Utils.Log here, since Deployer may run in ME, and Log is not allowed in ME.
            string[] cmdArgs = System.Environment.GetCommandLineArgs();

            try
            {
               
                InitializeComponent();

                ActionExplainLabel.IsReadOnly = true;
                _windowHelper = new WindowHelper(this);
                // Deploy parses the arguments, and a WrongParameterException from it skips all the
                // setup steps that follow.
                _deploy = new Deploy(cmdArgs);

                // This must come after _deploy is created, because it asks _deploy for the
                // deployment time.
                LoadLocalResouce();

                this.FlowDirection = App.Direction;

                // Until it is detached, closing the window calls _deploy.OnCancel.
                this.Closing += this.OnUserCancel;

                // Runs as soon as the window is constructed; the window is hidden and then closed
                // once ExecuteDeploy returns.
                executeDeploy();
            }
            catch (WrongParameterException ex)
            {
                // The error result is reported before the message box, so it is recorded even if
                // the box cannot be shown.
                WindowHelper.NotifyError(xmlhelper.Result.InstallResultCode.FAIL_WRONG_PARAMETER);
                // In case UI can't show in some case
                WindowHelper.ShowAutoCloseMessageBox(ex.Message, "Wrong parameter",
                    WRONG_PARAMETER_MESSAGE_TIMEOUT_MS, WinAPI.MsgBoxStyle.IconError);
                this.Close();
            }

        }

        #endregion
        #region Private

        private object _lock = new object();

        private const string _period30min = "Welcom_period_30mins";
        private const string _period60min = "Welcom_period_1hour";
        private const string _period2hour = "Welcom_period_2hours";

        private void LoadLocalResouce()
        {
            //Welcom window
            string UpdateNowBtnLabel = Resx.Resources.Welcom_UpdateNowBtnLabel;
            string OrUpdateLaterLableContent = Resx.Resources.Welcom_OrUpdateLaterLableContent;
            string PostponeUpdateBtnLabel = Resx.Resources.Welcom_PostponeUpdateBtnLabel;

            //common
            string windowTitle = WindowHelper.GetWindowTitleString();
            UpdateNowBtn.Content = UpdateNowBtnLabel;
            OrUpdateLaterLable.Content = OrUpdateLaterLableContent;
            PostponeUpdateBtn.Content = PostponeUpdateBtnLabel;
            TitleLabel.Content = windowTitle;

            int wholeDeploymentTimeSeconds;
            _deploy.GetWholeDeploymentTimeSeconds(out wholeDeploymentTimeSeconds);
            // Rounds seconds up to whole minutes: 61 s gives (61+59)/60 = 2, 60 s gives 1, and 0 s
            // gives 0.
            int wholeDeploymentTimeMinutes = (wholeDeploymentTimeSeconds + 60 - 1) / 60;
            string ActionExplainLabelContent = String.Format(Resx.Resources.Welcom_ActionExplainLabelContent, wholeDeploymentTimeMinutes);

            ActionExplainLabel.Text = ActionExplainLabelContent;

            string tmpstring = Resx.Resources.Welcom_period_30mins;
            string tmpstring2 = Resx.Resources.Welcom_period_1hour;
            string tmpstring3 = Resx.Resources.Welcom_period_2hours;

            // Keys are the localized display texts and values are milliseconds (1,800,000,
            // 3,600,000 and 7,200,000). Two translations with identical text would make the
            // initializer throw.
            _postponePeriods = new Dictionary<string, int>()
                {
                    {tmpstring, 1000*60*30},
                    {tmpstring2, 1000*60*60},
                    {tmpstring3, 1000*60*60*2}
                };

            foreach (KeyValuePair<string, int> _kv in _postponePeriods)
            {
                PostponePeriodCombo.Items.Add(_kv.Key);
            }

            // Preselecting the first entry means SelectedItem has a value when the postpone button
            // is pressed.
            PostponePeriodCombo.SelectedIndex = 0;

        }

        private void OnUserCancel(object sender, System.ComponentModel.CancelEventArgs e)
        {
            this._deploy.OnCancel();
        }


        private void executeDeploy()
        {
            // The window is hidden while the deployment runs and shows its own messages.
            Hide();
            //disable _user_cancel interaction, since msg window is showing 
            Closing -= this.OnUserCancel;

            // Closing is detached first, so the Close that follows the deployment does not trigger
            // OnUserCancel.
            _deploy.ExecuteDeploy();

            Close();
        }

        #endregion

        #region event Handler
        private void OnStartDeploy(object sender, RoutedEventArgs e)
        {
            executeDeploy();

        }

        private void OnPostponeDeployment(object sender, RoutedEventArgs e)
        {
            string postponePeriodStr = (string)this.PostponePeriodCombo.SelectedItem;
            // Stays at 120 minutes if the selected text matches none of the three periods below.
            xmlhelper.Result.InstallResultCode retryCode = xmlhelper.Result.InstallResultCode.RETRY_AFTER_120M;

            utilities.Utils.Log.Info("user delay :" + postponePeriodStr);

            //do not allow user to cancel now.
            Closing -= OnUserCancel;

            // The comparison uses the same resource strings that filled the combo box, so a
            // culture change between the two would make every branch miss.
            if (postponePeriodStr == Resx.Resources.Welcom_period_30mins)
            {
                retryCode = xmlhelper.Result.InstallResultCode.RETRY_AFTER_30M;
            }
            else if (postponePeriodStr == Resx.Resources.Welcom_period_1hour)
            {
                retryCode = xmlhelper.Result.InstallResultCode.RETRY_AFTER_60M;
            }
            else if (postponePeriodStr == Resx.Resources.Welcom_period_2hours)
            {
                retryCode = xmlhelper.Result.InstallResultCode.RETRY_AFTER_120M;
            }
            else
            {
                utilities.Utils.Log.Fatal("invalide retryCode.");
            }

            // The enum name, such as "RETRY_AFTER_30M", is passed as a string. A failure is only
            // logged, and the window still closes.
            if (!_deploy.CreateRetryUpdateConfigResult(retryCode.ToString()))
            {
                utilities.Utils.Log.Info("build deploy result for retry update fail.");
            }
            this.Close();
        }

        private void OnTitleMouseDown(object sender, MouseButtonEventArgs e)
        {
            this.DragMove();
        }

        private void OnTitleMouseUp(object sender, MouseButtonEventArgs e)
        {
            // Called on mouse-up after the DragMove that the mouse-down started.
            _windowHelper.OnDragMoveEnd();
        }

        #endregion

        private Dictionary<string, int> _postponePeriods;
        private System.Timers.Timer _postponeDeployTimer;
        private WindowHelper _windowHelper;
        private Deploy _deploy;
    }
}
