/*
 * Hosts the installer window. On load it starts a stopwatch shown through a timer and runs the
 * install or uninstall chosen by App.ProgramAction. On success it fills the progress bar and
 * closes; on failure it stops the clock, colours the bar crimson and leaves the window open with
 * the error in the details text. A static Instance exposes the current window, and Write and
 * CloseMainWindow move themselves onto the dispatcher thread so they can be called from any
 * thread.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using System.Windows.Controls;

namespace evlalin.uiInstaller
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Set by the constructor and cleared by CloseMainWindow only while it still refers to this
        /// window.
        /// </summary>
        public static MainWindow Instance { get; set; }
        public DispatcherTimer DispatcherTimer { get; set; }
        private Stopwatch Stopwatch;

        public MainWindow()
        {
            this.InitializeComponent();
            Instance = this;

            DispatcherTimer = new DispatcherTimer();
            DispatcherTimer.Tick += (sender, e) => {
                c_Time.Content = Stopwatch?.Elapsed.ToString(@"hh\:mm\:ss\.fff") ?? @"??:??:??.???";
            };
            // The 1 ms interval requests updates as often as the dispatcher can deliver them; the
            // shown time comes from the stopwatch, not from counting ticks.
            DispatcherTimer.Interval = TimeSpan.FromMilliseconds(1);
        }

        public void Write(string str)
        {
            // Off the UI thread the call is repeated through the synchronous Dispatcher.Invoke, so
            // the caller waits until the text has been appended.
            if (!Dispatcher.CheckAccess()) { Dispatcher.Invoke(() => { Write(str); }); return; }
            c_Details.Text += str;
        }

        public void CloseMainWindow()
        {
            if (!Dispatcher.CheckAccess()) { Dispatcher.Invoke(() => { CloseMainWindow(); }); return; }
            this.Close();
            if (ReferenceEquals(Instance, this)) { Instance = null; }
        }

        private void Expander_Expanded(object sender, RoutedEventArgs e) => Height = 500;
        private void Expander_Collapsed(object sender, RoutedEventArgs e) => Height = 125;
        private void C_Details_SizeChanged(object sender, SizeChangedEventArgs e) { c_ScrollViewer.ScrollToBottom(); }

        private void C_Details_TextChanged(object sender, TextChangedEventArgs e)
        {
            c_ScrollViewer.ScrollToBottom();
            // Shows the last non-blank line, trimmed: for text "Copying ... Done\n\n" the label
            // reads "Copying ... Done", and empty text gives an empty label.
            c_StatusLabel.Content = c_Details.Text.Split('\n').LastOrDefault(line => !string.IsNullOrWhiteSpace(line))?.Trim() ?? "";
        }

        /// <summary>
        /// Both outcomes fill the bar to 1 of 1; a failure differs only in the crimson foreground.
        /// </summary>
        public void IndicateComplete(bool success)
        {
            if (success)
            {
                c_ProgressBar.IsIndeterminate = false;
                c_ProgressBar.Minimum = 0;
                c_ProgressBar.Maximum = 1;
                c_ProgressBar.Value   = 1;
            }
            else
            {
                c_ProgressBar.IsIndeterminate = false;
                c_ProgressBar.Foreground      = System.Windows.Media.Brushes.Crimson;
                c_ProgressBar.Minimum         = 0;
                c_ProgressBar.Maximum         = 1;
                c_ProgressBar.Value           = 1;
            }
        }

        /// <summary>
        /// As an async void handler, nothing can be thrown back to a caller, so every failure is
        /// caught and shown in the window.
        /// </summary>
        private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                Stopwatch = new Stopwatch();
                DispatcherTimer.Start();
                Stopwatch.Start();

                switch (App.ProgramAction)
                {
                    case ProgramAction.Install:
                        await App.RunInstall();
                        break;

                    case ProgramAction.Uninstall:
                        // RunUninstall is called without await and finishes on this thread before
                        // completion is indicated.
                        App.RunUninstall();
                        break;

                    default:
                        throw new Exception(string.Format("Bad program action: {0}", App.ProgramAction));
                }

                IndicateComplete(true);
                // On success the window closes immediately after the bar is filled.
                Close();
            }
            catch (Exception ex)
            {
                DispatcherTimer.Stop();
                IndicateComplete(false);
                App.WriteLine("Error: {0}", ex.Message);
                return;
            }
        }
    }
}
