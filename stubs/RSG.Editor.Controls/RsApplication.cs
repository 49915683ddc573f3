// Stand-in for the studio's application and window library RSG.Editor.Controls, which no
// registry serves: only the members ManagedSync calls. OnEntry runs the application with the
// window that CreateMainWindow returns.
using System;
using System.Windows;

namespace RSG.Editor.Controls
{
    /// <summary>
    /// How the application is run.
    /// </summary>
    public enum ApplicationMode
    {
        Automatic,
    }

    /// <summary>
    /// The base of the studio's applications.
    /// </summary>
    public abstract class RsApplication : Application
    {
        #region Properties

        public abstract String AuthorEmailAddress { get; }

        #endregion // Properties

        #region Controller Methods

        protected abstract Window CreateMainWindow();

        /// <summary>
        /// Runs the application. The main window is created from Startup, once the dispatcher
        /// runs, so that what it starts posts back to the UI thread.
        /// </summary>
        public static void OnEntry(RsApplication app, ApplicationMode mode)
        {
            app.Startup += (sender, e) =>
            {
                app.MainWindow = app.CreateMainWindow();
                app.MainWindow.Show();
            };
            app.Run();
        }

        #endregion // Controller Methods
    }

    /// <summary>
    /// The base of the studio's windows.
    /// </summary>
    public class RsWindow : Window
    {
    }
} // RSG.Editor.Controls namespace
