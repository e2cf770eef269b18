/*
 * Shows elapsed time against a maximum: StartTimer records the start time and the limit, then
 * starts a 100 ms dispatcher timer whose ticks rewrite the label.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace FBRecorderWPFTest
{
    /// <summary>
    /// Interaction logic for SimpleTimerWindow.xaml
    /// </summary>
    public partial class SimpleTimerWindow : Window
    {
        private System.Windows.Threading.DispatcherTimer dispatcherTimer = new System.Windows.Threading.DispatcherTimer();
        private long lMaxMS;
        private DateTime dtStartTime = DateTime.Now;

        public SimpleTimerWindow()
        {
            InitializeComponent();
            dispatcherTimer.Tick += new EventHandler(dispatcherTimer_Tick);
            dispatcherTimer.Interval = new TimeSpan(0, 0, 0, 0, 100);
        }
        public void StartTimer(long lMaxSeconds)
        {
            this.lMaxMS = lMaxSeconds * 1000;
            this.dtStartTime = DateTime.Now;
            this.dispatcherTimer.Start();
        }
        private void dispatcherTimer_Tick(object sender, EventArgs e)
        {
            // Ticks are 100 ns each, so dividing by 10000 gives milliseconds; for example
            // 25,000,000 ticks is 2500 ms, shown as "2.50 secs of 10.00 secs" when lMaxSeconds is
            // 10. The limit is only displayed, and nothing stops the timer when it is reached.
            Int64 dwCurrentMS = ((DateTime.Now.Ticks - dtStartTime.Ticks) / (10000));
            this.lbTime.Content = String.Format("{0:0.00} secs of {1:0.00} secs", (double)dwCurrentMS / 1000, (double)lMaxMS / 1000);
        }
    }
}
