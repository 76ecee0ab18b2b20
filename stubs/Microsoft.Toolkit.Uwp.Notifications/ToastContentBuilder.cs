// Stand-in for Microsoft.Toolkit.Uwp.Notifications.ToastContentBuilder (Windows toasts, not restorable for net48):
// the members 007 calls. Show() puts the toast up as the balloon of a tray icon carrying the app logo.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

namespace Microsoft.Toolkit.Uwp.Notifications
{
    public enum ToastGenericAppLogoCrop
    {
        Default,
        None,
        Circle
    }

    public class ToastContentBuilder
    {
        private const int BalloonTimeout = 10000;
        private readonly List<string> _texts = new List<string>();
        private Uri _appLogo;
        private Uri _protocol;

        public ToastContentBuilder AddAppLogoOverride(Uri uri, ToastGenericAppLogoCrop? hintCrop = null)
        {
            _appLogo = uri;
            return this;
        }

        public ToastContentBuilder AddText(string text)
        {
            _texts.Add(text);
            return this;
        }

        public ToastContentBuilder SetProtocolActivation(Uri protocol)
        {
            _protocol = protocol;
            return this;
        }

        /// <summary>
        /// The first text is the title, the others the body. The balloon lives on its own thread with its
        /// own message loop, like a toast outliving the call; a click opens the protocol activation.
        /// </summary>
        public void Show()
        {
            var title = _texts.Count > 0 ? _texts[0] : "";
            var text = string.Join(Environment.NewLine, _texts.GetRange(Math.Min(1, _texts.Count), Math.Max(0, _texts.Count - 1)));
            // Loaded here so that a missing logo fails the call, as the toast API fails on a bad image.
            var icon = new Icon(_appLogo.LocalPath);
            var protocol = _protocol;
            var shown = new ManualResetEventSlim();
            var thread = new Thread(() =>
            {
                var notifyIcon = new NotifyIcon { Icon = icon, Text = title, Visible = true };
                notifyIcon.BalloonTipClicked += (sender, e) =>
                {
                    if (protocol != null)
                        Process.Start(new ProcessStartInfo(protocol.ToString()) { UseShellExecute = true });
                };
                notifyIcon.BalloonTipClosed += (sender, e) => Application.ExitThread();
                notifyIcon.ShowBalloonTip(BalloonTimeout, title, text, ToolTipIcon.None);
                Console.WriteLine($"Toast shown: title \"{title}\", text \"{text}\", logo {_appLogo.LocalPath}, protocol {protocol}");
                shown.Set();
                Application.Run();
                notifyIcon.Visible = false;
                notifyIcon.Dispose();
                icon.Dispose();
            }) { IsBackground = true };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            shown.Wait();
        }
    }
}
