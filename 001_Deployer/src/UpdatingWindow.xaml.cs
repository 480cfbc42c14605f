using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using Torritix.Excalibur.NativeWrapper;
using Microsoft.Win32;
using Deployer.Resx;
using utilities;


namespace Deployer
{
    /// <summary>
    /// Interaction logic for UpdatingWindow.xaml
    /// </summary>
    public partial class UpdatingWindow : Window
    {

        /// <summary>
        /// How often that remained time is updated, in secs
        /// </summary>
        private const int Remaind_Time_Update_Frequency_Second = 1;

        private WindowHelper _windowHelper;

        /// <summary>
        /// Total estimate for the current installer, used as the denominator of the progress bar.
        /// </summary>
        private int _totalSecsRemaining;
        /// <summary>
        /// The countdown value shown to the user; it decreases once per tick until it reaches
        /// _secondsEndOffset.
        /// </summary>
        private int _secondsStartOffset;
        private int _secondsEndOffset;
        private DispatcherTimer _remaindTimeUpdaterTimer;
        private bool _isSilentMode;
        /// <summary>
        /// Counts timer ticks since the current installer started; it is reset on each
        /// InstallationStart.
        /// </summary>
        private int _countNum = 0;
        
        public UpdatingWindow()
        {
            InitializeComponent();
            LoadLocalResouce();

            _windowHelper = new WindowHelper(this);

            this.FlowDirection = App.Direction;

            // initialize a timer used to update remaind time
            _remaindTimeUpdaterTimer = new DispatcherTimer();
            _remaindTimeUpdaterTimer.Tick += new EventHandler(UpdateRemaindTimeTimerCallback);
            _remaindTimeUpdaterTimer.Interval = TimeSpan.FromSeconds(Remaind_Time_Update_Frequency_Second);
        }

        /// <summary>
        /// Loading local resources including strings and images.
        /// </summary>
        private void LoadLocalResouce()
        {
            // text content/format
            string NoticeUpdatingTBText = Resx.Resources.Updating_NoticeUpdatingTBText;
            string UpdatingProgramLabelContent = Resx.Resources.Updating_UpdatingProgramLabelContent;
            string RemainedTimeTipLabelContent = Resx.Resources.Updating_RemainedTimeTipLabelContent;
            string RemainedTimeTipMinLabelContent = Resx.Resources.Updating_RemainedTimeTipMinLabelContent;
            string RemainedTimeTipSecondLabelContent = Resx.Resources.Updating_RemainedTimeTipSecondLabelContent;


            // Set content of widget
            NoticeUpdatingTB.Text = NoticeUpdatingTBText;
            UpdatingProgramLabel.Content = UpdatingProgramLabelContent;
            RemainedTimeTipLabel.Content = RemainedTimeTipLabelContent;
            RemainedTimeTipMinLabel.Content = RemainedTimeTipMinLabelContent;
            RemainedTimeTipSecondLabel.Content = RemainedTimeTipSecondLabelContent;

        }

        #region Public Functions

        //device power mode
        public void RunInSilentMode(bool isSilentMode)
        {
            Utils.Log.Info("RunInSilentMode(): " + isSilentMode);
            _isSilentMode = isSilentMode;
        }

        /// <summary>
        /// Starts the countdown for one installer; in silent mode, or when totalSecsRemaining is 0
        /// or less, nothing is shown and the timer does not start.
        /// </summary>
        public void InstallationStart(string currentInstallerDisplayName, int totalSecsRemaining, int secondsStartOffset, int secondsEndOffset)
        {

            if ((!_isSilentMode) && (totalSecsRemaining > 0))
            {
                _totalSecsRemaining = totalSecsRemaining;

                // if a timer has been running, stop it.
                _remaindTimeUpdaterTimer.Stop();

                _countNum = 0;

                // reset remaind time
                UpdateRemaindTimeLabel(secondsStartOffset);

                // update and start
                this.Dispatcher.Invoke(new System.Action(() =>
                {
                    // update displayed program label with new installer DisplayName
                    UpdatingProgramLabel.Content = currentInstallerDisplayName;

                    Show();

                }));

                _secondsEndOffset = secondsEndOffset;
                _secondsStartOffset = secondsStartOffset;
                // The offsets are stored before the timer starts, so the first tick already sees
                // the new range.
                _remaindTimeUpdaterTimer.Start();
            }


        }

        /// <summary>
        /// Stops the countdown and hands over to the result window; this window always closes, even
        /// in silent mode.
        /// </summary>
        public void InstallationEnd(bool isSuccessful)
        {
            if (!_isSilentMode)
            {
                // if a timer has been running, stop it.
                _remaindTimeUpdaterTimer.Stop();

                // if this installer has 0 remaind secs, updated remaind time
                if (_totalSecsRemaining == 0)
                {
                    // reset remaind time: 0
                    UpdateRemaindTimeLabel(0);
                }
            }

            this.Dispatcher.Invoke(new System.Action(() =>
            {
                if (!_isSilentMode)
                {
                    UpdateResultWindow window = new UpdateResultWindow();
                    window.SetUpdateResult(isSuccessful, _isSilentMode);

                    window.Show();
                }

                this.Close();

            }));
        }

        public void UpdateProgramLabelContent(string programLabelText)
        {
            this.Dispatcher.Invoke(new System.Action(() =>
            {
                UpdatingProgramLabel.Content = programLabelText;
            }));
        }
        #endregion

        #region Private Functions

        /// <summary>
        /// Callback of _remaindTimeUpdaterTimer. 
        /// Update the remaind time on remaind time label.
        /// </summary>
        /// <param name="sender">Timer sender</param>
        /// <param name="e">Event args</param>
        private void UpdateRemaindTimeTimerCallback(object sender, EventArgs e)
        {
            // The countdown stops at _secondsEndOffset rather than going negative; the tick count
            // keeps growing after that.
            if (_secondsStartOffset >_secondsEndOffset)
            {
                _secondsStartOffset--;
            }

            _countNum ++;

            // update displayed remaind time
            UpdateRemaindTimeLabel(_secondsStartOffset);

        }/* END OF UpdateRemaindTimeTimerCallback() */


        /// <summary>
        /// Update remaind time on the remaind time label
        /// </summary>
        /// <param name="remaindSeconds">Remaind seconds to show</param>
        private void UpdateRemaindTimeLabel(int remaindSeconds)
        {
            // update remaind time label
            int minute = remaindSeconds / 60;
            int seconds = remaindSeconds % 60;
            // The minute and second values are computed on the calling thread; only the control
            // updates run on the UI thread.
            this.Dispatcher.Invoke(new System.Action(() =>
            {
                RemainingTimeMinuteLable.Content = minute;
                RemainingTimeSecondLable.Content = seconds;
                //update progress bar
                if (_totalSecsRemaining != 0)
                {
                    RemainedTimeProgressBar.Value = (RemainedTimeProgressBar.Maximum - RemainedTimeProgressBar.Minimum) * (_totalSecsRemaining - remaindSeconds) / _totalSecsRemaining + RemainedTimeProgressBar.Minimum;
                }
            }));
        }


        private void OnTitleMouseDown(object sender, MouseButtonEventArgs e)
        {
            this.DragMove();
        }

        private void OnTitleMouseUp(object sender, MouseButtonEventArgs e)
        {
            _windowHelper.OnDragMoveEnd();
        }

        #endregion
    }
}
