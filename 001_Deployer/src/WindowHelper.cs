/*
 * Anchors a notification window near a corner of the work area, blocks F4 in key-down events, and
 * records new margins after the user drags the window. The margins are static, so every window
 * built afterwards opens at the last dragged offset. The static members keep the first non-success
 * install code as the process exit code, show a timed message box through WinAPI, and build the
 * title text.
 */
using System;
using System.Windows;
using System.Windows.Input;

using Torritix.Excalibur.NativeWrapper;

using Deployer.Resx;

using InstallResultCode = xmlhelper.Result.InstallResultCode;
using utilities;

namespace Deployer
{
    /// <summary>
    /// Helper methods instead of extend Window
    /// </summary>
    class WindowHelper
    {
        /// <summary>
        /// Shared by all helpers; OnDragMoveEnd overwrites both margins.
        /// </summary>
        private static int _windowMarginRight = 40;
        private static int _windowMarginBottom = 20;
        private Window _targetWindow;

        public WindowHelper(Window targetWindow)
        {
            _targetWindow = targetWindow;
            targetWindow.KeyDown += new KeyEventHandler(Window_KeyDown);
            targetWindow.KeyUp += new KeyEventHandler(Window_KeyUp);
            if (App.Direction == System.Windows.FlowDirection.LeftToRight)
            {
                // For example, a 1920 work area, a 400 window and a 40 margin give Left = 1480.
                targetWindow.Left = SystemParameters.WorkArea.Width - targetWindow.Width - _windowMarginRight;
            }
            else
            {
                // In right-to-left layouts the same margin value is used as the distance from the
                // left edge.
                targetWindow.Left = _windowMarginRight;
            }
            // For example, a 1040 work area, a 200 window and a 20 margin give Top = 820.
            targetWindow.Top = SystemParameters.WorkArea.Height - targetWindow.Height - _windowMarginBottom;
        }

        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            // prevent Alt+F4
            if (e.SystemKey != Key.LeftAlt
                && e.SystemKey != Key.RightAlt 
                && e.Key != Key.LeftAlt 
                && e.Key != Key.RightAlt)
            {
                // With Alt held, WPF reports Key.System with SystemKey F4, which passes the Alt
                // test above, so Alt+F4 is swallowed and the window stays open.
                if (e.SystemKey == Key.F4 || e.Key == Key.F4)
                {
                    e.Handled = true;
                }
            }
        }

        private void Window_KeyUp(object sender, KeyEventArgs e)
        {
            // console usage
            if (e.SystemKey != Key.LeftAlt 
                && e.SystemKey != Key.RightAlt 
                && e.Key != Key.LeftAlt)
            {
                switch (e.Key)
                {
                    case Key.T:
                        break;
                    default:
                        break;
                }
            }
        }

        public void OnDragMoveEnd()
        {
            // For example, a 1920 work area, a 400 window and Left 1400 give a new right margin of
            // 120.
            _windowMarginRight = (int)(SystemParameters.WorkArea.Width - _targetWindow.Width - _targetWindow.Left);
            _windowMarginBottom = (int)(SystemParameters.WorkArea.Height - _targetWindow.Height - _targetWindow.Top);
        }

        public static void NotifyError(InstallResultCode resultCode)
        {
            if (resultCode != InstallResultCode.SUCCESS)
            {
                Utils.Log.Info("WindowHelper.NotifyError() resultCode:" + resultCode);
                // Only the first failing code is kept; later failures leave an already non-success
                // exit code untouched.
                InstallResultCode lastErrorResuleCode = (InstallResultCode)System.Environment.ExitCode;

                if (lastErrorResuleCode == InstallResultCode.SUCCESS)
                {
                    // SUCCESS results are never written, so they cannot clear an earlier failure.
                    System.Environment.ExitCode = (int)resultCode;
                }
            }
        }

        public static int ShowAutoCloseMessageBox(string bodyContent, string caption, int milliseconds, WinAPI.MsgBoxStyle style = WinAPI.MsgBoxStyle.MSGBOX_ERROR)
        {
            // The owner handle is IntPtr.Zero, so the box is not tied to any window, and
            // milliseconds sets how long it stays before closing itself.
            return WinAPI.MessageBoxTimeout(IntPtr.Zero, bodyContent, caption, (int)style, 0, milliseconds);
        }

        public static string GetWindowTitleString()
        {
            // The leading space pads the localized title text.
            return " " + Resources.TitleLabelContent;
        }
    }
}
