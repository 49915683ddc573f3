/*
 * Starts the application only when at least one command-line argument is given. It copies every
 * argument into the static list and then hands the app to RsApplication.OnEntry in automatic mode.
 * The list must be filled before OnEntry, because the main window built by CreateMainWindow reads
 * it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RSG.Editor.Controls;
using System.Windows.Threading;
using System.Windows;

namespace ManagedSync
{
    class App : RsApplication
    {
        public static List<String> CommandLineArguments = new List<string>();

        #region Properties

        public override String AuthorEmailAddress
        {
            get { return "author@studio.example"; }
        }

        #endregion // Properties

        #region Controller Methods

        protected override System.Windows.Window CreateMainWindow()
        {
            return new MainWindow();
        }

        [STAThread]
        public static void Main(string[] args)
        {
            // Sync tool must be run with command line arguments...
            if (args.Count() < 1)
            {
                // With no arguments, the process ends without creating the app or any window.
                return;
            }

            App app = new App();
            // Closing the main window ends the application.
            app.ShutdownMode = System.Windows.ShutdownMode.OnMainWindowClose;

            foreach (String arg in args)
            {
                CommandLineArguments.Add(arg);
            }
            
            RsApplication.OnEntry(app, ApplicationMode.Automatic);
        }
        

        #endregion // Controller Methods
    }
} // ManagedSync namespace
