/*
 * Shows the progress of an outside operation by polling a per-job registry key under the current
 * user. The constructor opens that key, keeps it open in Regkey, and places the window from stored
 * Left/Top values. On Loaded, the window reads MaxTime and the first Val/Max/Txt values, then
 * starts a loop that refreshes progress and infoText every two seconds; the XAML binds to these
 * through DataContext = this and PropertyChanged. The loop ends at 100 percent, on timeout, or on
 * a confirmed cancel. Timeout and cancel both write CzyAnuluj = "1" back to the key before
 * CloseWindow releases it.
 */
using Microsoft.Win32;
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Timers;
using System.Threading;

namespace BCprogressBar
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window, INotifyPropertyChanged
    {

        /// <summary>
        /// CallerMemberName fills in the calling setter's name, so progress and infoText each raise
        /// the event under their own property name.
        /// </summary>
        private void NotifyChange([CallerMemberName] string propertyChange = "")
        {
            if (PropertyChanged != null)
            {
                this.PropertyChanged(this, new PropertyChangedEventArgs(propertyChange));
            }
        }

        private int start;
        private int total;
        /// <summary>
        /// Polling interval, used both by the Task.Delay between registry reads and as the wait
        /// that cancellation interrupts.
        /// </summary>
        private int checkingTimeMiliSec;
        private DateTime startTime;
        private int maxTimeOperationInMinutes;
        private Task RegistryReader;
        private string windowName;
        private string registrySubDirecory;
        private string registryFolder;
        private Boolean registryPathExist;
        private RegistryKey Regkey;
        private CancellationTokenSource tokenSource;
        /// <summary>
        /// Decides whether the outer do-while in CheckIfRegistryChanged starts another polling pass
        /// after a cancel prompt.
        /// </summary>
        private Boolean restartAfterCancel { get; set; }

        private int _progress;
        public int progress
        {
            get { return _progress; }
            set { _progress = value; NotifyChange(); }
        }

        private string _infoText;
        public string infoText
        {
            get { return _infoText; }
            set { _infoText = value; NotifyChange(); }
        }

        public event PropertyChangedEventHandler PropertyChanged = delegate { };



        public MainWindow(string registryFolder)
        {
            DataContext = this;
            this.registryFolder = registryFolder;

            checkingTimeMiliSec = 2000;
            windowName = "Raport postępu";

            InitializeComponent();

            registrySubDirecory = @"SOFTWARE\DRADEREX\pasekCDM\";
            registryPathExist = RegistryPathExists();

            setWindowOpeningLocation();
        }

        #region button
        private void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            if (!registryPathExist)
            {
                MessageBox.Show("Błąd odczytu danych z rejestrów. Ścieżka nie istnieje. \n", windowName, MessageBoxButton.OK, MessageBoxImage.Hand);

                CloseWindow();
                return;
            }

            if (!OpenRegistryAndGetInitialValues()) return;
            startTime = DateTime.Now;

            restartAfterCancel = false;
            InitializeTokenSource();
            RegistryReader = CheckIfRegistryChanged();
        }

        private Boolean RegistryPathExists()
        {
            // The key is opened writable because the timeout and cancel paths later write
            // CzyAnuluj through the same handle.
            Regkey = Registry.CurrentUser.OpenSubKey(registrySubDirecory + registryFolder, true);
            if (Regkey != null) return true;
            else return false;
        }

        private void setWindowOpeningLocation()
        {
            if (registryPathExist)
            {
                // Both Left and Top must exist to use a manual position; if either is missing, the
                // window is centered.
                if (Regkey.GetValue("Left") != null && Regkey.GetValue("Top") != null)
                {
                    this.WindowStartupLocation = WindowStartupLocation.Manual;
                    this.Left = Convert.ToDouble(Regkey.GetValue("Left").ToString());
                    this.Top = Convert.ToDouble(Regkey.GetValue("Top").ToString());
                }
                else this.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            }
        }

        private Boolean OpenRegistryAndGetInitialValues()
        {
            try
            {
                // MaxTime is required: if it is missing, ToString throws, and the catch below
                // shows the error and closes the window.
                maxTimeOperationInMinutes = Convert.ToInt32(Regkey.GetValue("MaxTime").ToString());

                SetDataFromRegistry();
                return true;
            }
            catch (Exception e)
            {
                MessageBox.Show("Błąd odczytu danych z rejestrów na starcie. \n" + e, windowName, MessageBoxButton.OK, MessageBoxImage.Hand);

                CloseWindow();
                return false;
            }
        }
        #endregion

        private void SetDataFromRegistry()
        {
            // Val and Max are required in the same way; Txt is optional and becomes an empty
            // string when absent.
            string val = Regkey.GetValue("Val").ToString();
            string max = Regkey.GetValue("Max").ToString();
            string txt;
            if (Regkey.GetValue("Txt") != null)
            {
                txt = Regkey.GetValue("Txt").ToString();
            }
            else
            {
                txt = "";
            }

            start = Convert.ToInt32(val);
            total = Convert.ToInt32(max);
            // The percentage is truncated, and the multiply is done in long so large Val values do
            // not overflow; Val 37 and Max 150 give 3700/150 = 24, and Max 0 gives 0.
            progress = (total != 0) ? (int)(start * 100L / total) : 0;

            infoText = txt;
        }

        #region checking
        public async Task CheckIfRegistryChanged()
        {
            do
            {
                CancellationToken token = tokenSource.Token;

                restartAfterCancel = false;

                try
                {
                    // The loop only stops at exactly 100, so a Val larger than Max keeps polling
                    // until timeout or cancel.
                    while (progress != 100 && !token.IsCancellationRequested)
                    {
                        await Task.Run(() =>
                        {
                            // This runs on the UI thread
                            Application.Current.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(() =>
                            {
                                SetDataFromRegistry();

                            }));
                        });

                        // If the token is cancelled during this wait, Task.Delay throws
                        // OperationCanceledException, which is how the Cancel button reaches the
                        // catch block.
                        await Task.Delay(checkingTimeMiliSec, token);

                        // Elapsed time is cut to whole minutes, so with MaxTime 5, the timeout
                        // fires on the first check after six full minutes.
                        if (GetPassedTime() > maxTimeOperationInMinutes)
                        {
                            MessageBox.Show("Przekroczono maksymalny czas operacji.", windowName, MessageBoxButton.OK, MessageBoxImage.Hand);

                            Regkey.SetValue("CzyAnuluj", "1");

                            CloseWindow();
                            return;
                        }
                    }

                    if (token.IsCancellationRequested)
                    {
                        token.ThrowIfCancellationRequested();
                        continue;
                    }
                    else
                    {
                        CloseWindow();
                    }
                }
                catch (OperationCanceledException ex)
                {
                    MessageBoxResult result = MessageBox.Show("Czy na pewno przerwać działanie programu?", windowName, MessageBoxButton.YesNo, MessageBoxImage.Warning);
                    // Answering Yes to the prompt stops the program, and No resumes polling.
                    Application.Current.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(() =>
                    {
                        SetRestartAfterCancelValue(result);
                    }));

                    if (!restartAfterCancel)
                    {
                        MessageBox.Show("Przerwano działanie programu.\n" + ex.Message, windowName, MessageBoxButton.OK, MessageBoxImage.Information);
                        tokenSource.Dispose();
                        Regkey.SetValue("CzyAnuluj", "1");
                        CloseWindow();
                    }
                    else
                    {
                        // A cancelled CancellationTokenSource stays cancelled, so resuming needs a
                        // new one before the do-while reads its token again.
                        Application.Current.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(() =>
                        {
                            InitializeTokenSource();
                        }));
                    }

                }

            } while (restartAfterCancel);
        }

        private int GetPassedTime()
        {
            // Measured from startTime, which is set once on Loaded and is not reset when polling
            // resumes after a cancel.
            return (int)(System.DateTime.Now - startTime).TotalMinutes;
        }

        #endregion

        private void BT_cancel_Click(object sender, RoutedEventArgs e)
        {
            // This only signals the token; the loop reacts during the current delay or at its next
            // condition check.
            if (tokenSource != null) tokenSource.Cancel();
        }

        private void CloseWindow()
        {
            if (Regkey != null) Regkey.Close();
            Close();
        }

        private void SetRestartAfterCancelValue(MessageBoxResult result)
        {
            if (result == MessageBoxResult.Yes) restartAfterCancel = false;
            if (result == MessageBoxResult.No) restartAfterCancel = true;
        }

        private void InitializeTokenSource()
        {
            tokenSource = new CancellationTokenSource();
        }
    }
}
