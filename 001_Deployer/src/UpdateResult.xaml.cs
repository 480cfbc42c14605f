using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Torritix.Excalibur.NativeWrapper;
using Microsoft.Win32;
using Deployer.Resx;
using System.Windows.Media.Imaging;


namespace Deployer
{
    /// <summary>
    /// Interaction logic for UpdateResult.xaml
    /// </summary>
    public partial class UpdateResultWindow : Window
    {
        // auto close the notice window if user does not click the button for a while. 
        private const int AUTO_DISAPPEAR_SECONDS_SILENT_MODE = 3;
        private const int AUTO_DISAPPEAR_SECONDS_NORMAL_MODE = 10;

        /// <summary>
        /// Image path of successful installations.
        /// </summary>
        private const string ICON_PATH_SUCCEEDED = "res/update_succeeded.png";

        /// <summary>
        /// Image path of failed installations.
        /// </summary>
        private const string ICON_PATH_FAILED = "res/update_failed.png";

        private WindowHelper _windowHelper;

        /// <summary>
        /// Contructor of the UpdateResultWindow
        /// </summary>
        public UpdateResultWindow()
        {
            InitializeComponent();

            _windowHelper = new WindowHelper(this);

            LoadLocalResouce();

            this.FlowDirection = App.Direction;
        }

        /// <summary>
        /// Loading local resources including strings and images.
        /// </summary>
        private void LoadLocalResouce()
        {
            // Button label
            string okBtnContent = Resx.Resources.Result_UpdateResultNoticeOKBtnContent;
            UpdateResultNoticeOKBtn.Content = okBtnContent;
        }

        /// <summary>
        /// Fills in the result text and icon and starts the auto close countdown, so call it before
        /// showing the window.
        /// </summary>
        public void SetUpdateResult(bool isSuccessful, bool isSilentMode)
        {
            // update result infomation
            string resultTextLabelText = Resx.Resources.Result_ResultTextLabelTextSucceeded;
            // On failure the generic update error text is shown instead of a specific message.
            string resultTextLabelTipText = Resx.Resources.Update_Error;
            string resultTextLabelResult;
            Uri resultImageSource;
            string resultImagePath;
            if (isSuccessful)
            {
                resultTextLabelResult = resultTextLabelText;
                resultImagePath = ICON_PATH_SUCCEEDED;
            }
            else
            {
                resultTextLabelResult = resultTextLabelTipText;
                resultImagePath = ICON_PATH_FAILED;
            }

            // set result label
            ResultTextLabel.Text = resultTextLabelResult;

            // set icons
            resultImageSource = new Uri(resultImagePath, UriKind.Relative);
            UpdateResultImage.Source = new BitmapImage(resultImageSource);

            // start automatic closing this window
            int autoCloseTimerLength = (isSilentMode == true) ? AUTO_DISAPPEAR_SECONDS_SILENT_MODE : AUTO_DISAPPEAR_SECONDS_NORMAL_MODE;
            // The timer is only referenced through its Tick handler, and it is not stopped after
            // the first tick; after the window closes it can still tick and call Close again.
            DispatcherTimer autoCloseTimer = new DispatcherTimer();
            autoCloseTimer.Tick += new EventHandler(AutoCloseTimerCallback);
            // For example, with silent mode false the window closes after 10 seconds unless OK is
            // clicked first.
            autoCloseTimer.Interval = TimeSpan.FromSeconds(autoCloseTimerLength);
            autoCloseTimer.Start();

        }

        private void AutoCloseTimerCallback(object sender, EventArgs e)
        {
            // kick off the process of exit the program
            ExitProgram();
        }

        private void UpdateResultNoticeOKBtn_Click(object sender, RoutedEventArgs e)
        {
            // kick off the process of exit the program
            ExitProgram();
        }

        /// <summary>
        /// Both the OK button and the timer end up here, so whichever comes first closes the
        /// window.
        /// </summary>
        private void ExitProgram()
        {
            this.Close();
        }

        private void OnTitleMouseDown(object sender, MouseButtonEventArgs e)
        {
            this.DragMove();
        }

        private void OnTitleMouseUp(object sender, MouseButtonEventArgs e)
        {
            _windowHelper.OnDragMoveEnd();
        }

    }
}
