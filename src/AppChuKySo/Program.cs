/*
 * Starts a single-instance Windows Forms app whose context creates a ViewManager, starts it, and
 * stops it on dispose. A named mutex decides whether this process is the first instance; otherwise
 * it exits at once.
 */
using System;
using System.Threading;
using System.Windows.Forms;

namespace AppChuKySo
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main()
        {
            bool isFirstInstance;
            // The mutex name is the GUID of the Type returned by GetType() on the executing
            // Assembly object.
            string mutexId = System.Reflection.Assembly.GetExecutingAssembly().GetType().GUID.ToString();
            // The mutex is held for the app's whole lifetime; a later process that finds it
            // already exists returns without showing anything.
            using (new Mutex(false, mutexId, out isFirstInstance))
            {
                if (!isFirstInstance)
                    return;
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);

                try
                {
                    Application.Run(new STAApplicationContext());
                }
                catch (Exception ex)
                {
                    // Any exception that escapes the message loop is shown in a message box and
                    // ends the app.
                    MessageBox.Show(ex.Message, "Error");
                }
            }
        }
    }
    public class STAApplicationContext : ApplicationContext
    {
        ViewManager _viewManager;
        public STAApplicationContext()
        {
            _viewManager = new ViewManager();
            _viewManager.start();
        }
        /// <summary>
        /// Stops the view manager before the context goes away, then clears the reference so a
        /// repeat dispose does nothing.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (_viewManager != null)
            {
                _viewManager.stop();
            }
            _viewManager = null;
        }
    }
}
