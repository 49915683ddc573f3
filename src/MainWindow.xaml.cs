using RSG.Editor.Controls;
using System;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace ManagedSync
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : RsWindow
    {
        #region Private Members

        private ManagedSyncOperation _managedSyncOperation;

        #endregion

        #region Constructor(s)
        
        public MainWindow():base()
        {
            InitializeComponent();

            // Auto centre this window once it's loaded
            this.Loaded += new RoutedEventHandler(loaded);

            // Arguments are rejoined with a space after each; one containing spaces is quoted so
            // that it stays one argument.
            StringBuilder commandLineArguments = new StringBuilder();
            foreach (String CommandLineArg in App.CommandLineArguments)
            {
                commandLineArguments.Append(
                    CommandLineArg.Contains(" ") ? "\"" + CommandLineArg + "\"" : CommandLineArg);
                commandLineArguments.Append(" ");
            }

            // Create our syncOperation
            _managedSyncOperation = new ManagedSyncOperation(commandLineArguments.ToString());
            DataContext = _managedSyncOperation;

            // Subscribe before starting so a completion raised during Start is not missed.
            _managedSyncOperation.Completed += managedSyncOperation_Completed;

            _managedSyncOperation.Start();
        }
        #endregion

        #region Controller Methods

        private void loaded(object sender, RoutedEventArgs e)
        {
            Int32 X;
            Int32 Y;

            // Centres on the primary screen's working area, ignoring its offset; ActualWidth is
            // only valid after load. Example: 1920x1040 area and a 400x200 window gives Left 760,
            // Top 420.
            System.Drawing.Rectangle rect = System.Windows.Forms.Screen.PrimaryScreen.WorkingArea;

            X = ( rect.Width / 2 );
            Y = ( System.Windows.Forms.Screen.PrimaryScreen.WorkingArea.Height / 2 );

            this.Left = X - ( this.ActualWidth / 2 );
            this.Top = Y - ( this.ActualHeight / 2 );
        }

        private void managedSyncOperation_Completed(object sender, EventArgs e)
        {
            // This gives the user a chance to see the operation is complete
            System.Threading.Thread.Sleep(1000);

            // Close this window
            Close();
        }

        private void CancelButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // Cancel may be clicked at any time; the null check guards calls before construction
            // finishes.
            if (_managedSyncOperation != null)
            {
                _managedSyncOperation.Cancel();
            }
        }
        
        #endregion
    }
} // ManagedSync namespace
