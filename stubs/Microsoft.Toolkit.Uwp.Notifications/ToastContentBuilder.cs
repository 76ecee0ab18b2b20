// Stand-in for Microsoft.Toolkit.Uwp.Notifications.ToastContentBuilder (Windows toasts, not restorable for net48):
// the members 007 calls. Show() puts the toast up, for 10 s, as the balloon of a tray icon carrying the app logo.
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
            // A missing text is shown as empty.
            _texts.Add(text ?? "");
            return this;
        }

        public ToastContentBuilder SetProtocolActivation(Uri protocol)
        {
            _protocol = protocol;
            return this;
        }

        /// <summary>
        /// The first text is the title, the others the body. Toasts go up as balloons of one tray icon of
        /// their own, which takes the toast's logo and lives on its own thread with a message loop, like
        /// the toast outliving the call; a click on the balloon opens the protocol activation.
        /// </summary>
        public void Show()
        {
            var title = _texts.Count > 0 ? _texts[0] : "";
            var text = string.Join(Environment.NewLine, _texts.GetRange(Math.Min(1, _texts.Count), Math.Max(0, _texts.Count - 1)));
            // Loaded here so that a missing logo fails the call, as the toast API fails on a bad image.
            var icon = new Icon(_appLogo.LocalPath);
            var tray = ToastTray.Get();
            tray.Invoke((Action)(() => tray.Show(icon, title, text, _protocol)));
            Console.WriteLine($"Toast shown: title \"{title}\", text \"{text}\", logo {_appLogo.LocalPath}, protocol {_protocol}");
        }

        private class ToastTray : Control
        {
            private static ToastTray _instance;
            private readonly NotifyIcon _notifyIcon = new NotifyIcon();
            private readonly System.Windows.Forms.Timer _timer = new System.Windows.Forms.Timer { Interval = BalloonTimeout };
            private Uri _protocol;

            public static ToastTray Get()
            {
                lock (typeof(ToastTray))
                {
                    if (_instance == null)
                    {
                        var created = new ManualResetEventSlim();
                        var thread = new Thread(() =>
                        {
                            var tray = new ToastTray();
                            tray.CreateControl();
                            _instance = tray;
                            created.Set();
                            Application.Run();
                        }) { IsBackground = true };
                        thread.SetApartmentState(ApartmentState.STA);
                        thread.Start();
                        created.Wait();
                    }
                    return _instance;
                }
            }

            private ToastTray()
            {
                // The toast is gone after its time: the icon leaves the tray (hidden while the loop runs).
                _timer.Tick += (sender, e) =>
                {
                    _timer.Stop();
                    _notifyIcon.Visible = false;
                };
                _notifyIcon.BalloonTipClicked += (sender, e) =>
                {
                    if (_protocol != null)
                        Process.Start(new ProcessStartInfo(_protocol.ToString()) { UseShellExecute = true });
                };
            }

            public void Show(Icon icon, string title, string text, Uri protocol)
            {
                var previous = _notifyIcon.Icon;
                _notifyIcon.Icon = icon;
                previous?.Dispose();
                _notifyIcon.Text = title.Length > 63 ? title.Substring(0, 63) : title;
                _protocol = protocol;
                _notifyIcon.Visible = true;
                _notifyIcon.ShowBalloonTip(BalloonTimeout, title, text, ToolTipIcon.None);
                _timer.Stop();
                _timer.Start();
            }
        }
    }
}
