/*
 * A control that shows one test. Its retry button passes that test back to the callback given at
 * construction, and its error-info button opens the test's failure link.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using EVVOLOR.Core;
using EVVOLOR.Properties;

namespace EVVOLOR
{
    /// <summary>
    /// Interaction logic for TestControl.xaml
    /// </summary>
    public partial class TestControl
    {
        private Action<TestInfo> call;
        public TestInfo Test { get; set; }

        public TestControl(TestInfo test, Action<TestInfo> call)
        {
            Test = test;
            InitializeComponent();
            this.call = call;
        }

        private void BtnRetry_Click(object sender, RoutedEventArgs e)
        {
            // The caller decides what retrying means. This control only reports which test was
            // chosen.
            call.Invoke(Test);
        }

        private void BtnOpenErrorInfo_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Links starting with "http" go straight to the shell. Other links open as a path
                // if the file exists, or otherwise relative to the application base directory. Any
                // exception, including a null link failing StartsWith, shows the file-not-found
                // dialog.
                if (Test.OnFailShowLink.StartsWith("http"))
                {
                    Process.Start(Test.OnFailShowLink);
                }
                else
                {
                    if (File.Exists(Test.OnFailShowLink))
                    {
                        Process.Start(Test.OnFailShowLink);
                    }
                    else
                    {
                        Process.Start(AppDomain.CurrentDomain.BaseDirectory + Test.OnFailShowLink);
                    }
                }
            }
            catch
            {
                new ErrorMessageWindow(null, Properties.Resources.Error_FileNotFound).ShowDialog();
            }
        }
    }
}
