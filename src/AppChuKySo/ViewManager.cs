using System;
using System.Drawing;
using System.Windows;
using System.Windows.Forms; // Form API
using System.Windows.Interop; // Imaging
using System.Windows.Media; // ImageSource
using System.Windows.Media.Imaging; // BitmapSizeOptions
using WpfFormLibrary.View;
using AppChuKySo.Properties;

namespace AppChuKySo
{
    /// <summary>
    /// Handles the tray icon and the state of hiding/showing the about view.
    /// </summary>
    public class ViewManager
    {
        /// <summary>
        /// The handler added below marshals onto the hidden window's dispatcher, so the host's
        /// event may be raised from any thread.
        /// </summary>
        HostSocket host;
        #region Hidden window
        /// <summary>
        /// This window is only used to marshal the balloon tip notifications onto the UI thread.
        /// It is hidden by default.
        /// </summary>
        private Window _hiddenWindow;
        #endregion

        #region Tray icon
        /// <summary>
        /// Exit item of the tray icon's context menu.
        /// </summary>
        private System.Windows.Forms.ToolStripMenuItem _exitMenuItem;

        #endregion

        #region Abouts view
        private System.ComponentModel.IContainer _components;
        private NotifyIcon _notifyIcon;
        private AboutView _aboutView = null;

        /// <summary>
        /// A new ImageSource is built from the resource icon's handle on each read.
        /// </summary>
        private ImageSource AppIcon
        {
            get
            {
                return Imaging.CreateBitmapSourceFromHIcon(
                            Resources.AppIcon.Handle,
                            System.Windows.Int32Rect.Empty,
                            BitmapSizeOptions.FromEmptyOptions());
            }
        }
        #endregion
        /// <summary>
        /// Constructeur du gestionnaire de vue.
        /// </summary>
        public ViewManager()
        {
            host = new HostSocket();
            host.thongBaoHeDieuHanh += DisplayStatusMessage;

            // The NotifyIcon is added to this container, which then owns it.
            _components = new System.ComponentModel.Container();
            // Insert the Notify Icon to the system tray.
            this._notifyIcon = new System.Windows.Forms.NotifyIcon(this._components);
            // The strip starts empty. Its items are added on the first Opening.
            this._notifyIcon.ContextMenuStrip = new System.Windows.Forms.ContextMenuStrip();
            _notifyIcon.ContextMenuStrip.Opening += ContextMenuStrip_Opening;
            this._notifyIcon.Icon = Resources.AppIcon;
            this._notifyIcon.Text = "Pritalia chữ ký số";
            this._notifyIcon.DoubleClick += new EventHandler(notifyIcon_DoubleClick);
            this._notifyIcon.MouseUp += new System.Windows.Forms.MouseEventHandler(notifyIcon_MouseUp);
            this._notifyIcon.Visible = true;

            // This window is created here, so its Dispatcher belongs to the thread that constructs
            // ViewManager. That must be the UI thread, or DisplayStatusMessage cannot reach it.
            _hiddenWindow = new Window();
            _hiddenWindow.Hide();
        }

        public void start()
        {
            host.start();
        }

        public void stop()
        {
            host.stop();
        }

        #region NotifyIconContextMenu
        /// <summary>
        /// Convencience method for adding a context menu item to the tray icon.
        /// </summary>
        /// <param name="displayText">Text to display to the user.</param>
        /// <param name="tooltipText">Tooltip text of the item.</param>
        /// <param name="eventHandler">Event handler that will be bound to the Click event of the item. You may leave it null if you don't want handling the event.</param>
        private System.Windows.Forms.ToolStripMenuItem ToolStripMenuItemWithHandler(string displayText, string tooltipText, EventHandler eventHandler)
        {
            var item = new System.Windows.Forms.ToolStripMenuItem(displayText);
            if (eventHandler != null) { item.Click += eventHandler; }
            item.ToolTipText = tooltipText;
            return item;
        }

        private void exitItem_Click(object sender, EventArgs e)
        {
            System.Windows.Forms.Application.Exit();
        }
        #endregion

        #region Utility methods
        /// <summary>
        /// Display a bubble with a message to the user,
        /// as a balloon tip of the tray icon.
        /// </summary>
        private void DisplayStatusMessage(string text)
        {
            // Invoke is synchronous: the raising thread waits until the balloon tip has been set
            // and shown.
            _hiddenWindow.Dispatcher.Invoke(() =>
            {
                _notifyIcon.BalloonTipText = text;
                // The timeout is in milliseconds.
                _notifyIcon.ShowBalloonTip(3000);
            });

        }

        private void showHelpItem_Click(object sender, EventArgs e)
        {
            ShowAboutView();
        }

        /// <summary>
        /// Handles the visibility state of the about view window.
        /// </summary>
        private void ShowAboutView()
        {
            // Only one about window exists at a time. Closing clears the field, so the next
            // request builds a new window instead of activating a closed one.
            if (_aboutView == null)
            {
                _aboutView = new AboutView();
                _aboutView.Closing += (sender, e) =>
                {
                    _aboutView = null;
                };

                _aboutView.WindowStartupLocation = WindowStartupLocation.CenterScreen;
                _aboutView.Show();
            }
            else
            {
                _aboutView.Activate();
            }
            // The icon is set on both branches, each time the view is shown.
            _aboutView.Icon = AppIcon;
        }
        #endregion

        private void notifyIcon_DoubleClick(object sender, EventArgs e)
        {
            // Display the about box
            ShowAboutView();
        }

        private void notifyIcon_MouseUp(object sender, System.Windows.Forms.MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left)
            {
                // This calls the private ShowContextMenu, so a left click opens the same menu as a
                // right click. If the method is not found, mi is null and Invoke throws.
                System.Reflection.MethodInfo mi = typeof(NotifyIcon).GetMethod("ShowContextMenu",
                   System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                mi.Invoke(this._notifyIcon, null);
            }
        }

        private void ContextMenuStrip_Opening(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Force the context menu to open even if no items are added.
            e.Cancel = false;

            // The Count check adds the items only once, however often the menu opens.
            if (_notifyIcon.ContextMenuStrip.Items.Count == 0)
            {
                // The letter after & is the item's access key.
                _notifyIcon.ContextMenuStrip.Items.Add(ToolStripMenuItemWithHandler("&Thông tin", "", showHelpItem_Click));
                _exitMenuItem = ToolStripMenuItemWithHandler("&Thoát", "", exitItem_Click);




                _notifyIcon.ContextMenuStrip.Items.Add(_exitMenuItem);
            }

        }
    }
}
