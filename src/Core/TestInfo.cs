/*
 * Bindable state for one test row, identified by a slave ID and a command ID. Name, status,
 * running flag and failure link are dependency properties, and each of their CLR setters calls
 * InitStatus. InitStatus recomputes five Visibility dependency properties that the UI binds to.
 * Description and ProgressPercent raise PropertyChanged instead. Writes made through a binding or
 * SetValue on these properties bypass the CLR setters, so the visibilities are recomputed only
 * when the setters are used.
 */
using EVVOLOR.Base.Tests;
using System;
using System.ComponentModel;
using System.Windows;

namespace EVVOLOR.Core
{
    public class TestInfo : DependencyObject, INotifyPropertyChanged
    {
        public Guid ConnectionInfoID { get; private set; }
        public Guid ProductCommandID { get; private set; }

        public TestInfo(Guid connectionInfoID, Guid productCommandID)
        {
            ConnectionInfoID = connectionInfoID;
            ProductCommandID = productCommandID;
            // The Status setter already recomputes the visibilities. The following call repeats
            // that work.
            Status = TestStatusEnum.None;
            InitStatus();
        }

        public static readonly DependencyProperty NameProperty = DependencyProperty.Register(
            "Name", typeof(string), typeof(TestInfo));

        public string Name
        {
            get { return (string)GetValue(NameProperty); }
            set { SetValue(NameProperty, value); InitStatus(); }
        }

        private string _description;

        public string Description { get { return _description; } set { _description = value; OnPropertyChanged("Description"); OnPropertyChanged("ShowDescription"); } }

        private int _progressPercent;

        public int ProgressPercent { get { return _progressPercent; } set { _progressPercent = value; OnPropertyChanged("ProgressPercent"); } }

        public static readonly DependencyProperty StatusProperty = DependencyProperty.Register(
            "Status", typeof(TestStatusEnum), typeof(TestInfo));

        public TestStatusEnum Status
        {
            get { return (TestStatusEnum)GetValue(StatusProperty); }
            set { SetValue(StatusProperty, value); InitStatus(); }
        }

        public static readonly DependencyProperty IsRunningProperty = DependencyProperty.Register(
            "IsRunning", typeof(bool), typeof(TestInfo));

        public bool IsRunning
        {
            get { return (bool)GetValue(IsRunningProperty); }
            set { SetValue(IsRunningProperty, value); InitStatus(); }
        }

        public static readonly DependencyProperty OnFailShowLinkProperty = DependencyProperty.Register(
            "OnFailShowLink", typeof(string), typeof(TestInfo));

        public string OnFailShowLink
        {
            get { return (string)GetValue(OnFailShowLinkProperty); }
            set { SetValue(OnFailShowLinkProperty, value); InitStatus(); }
        }

        #region Visibility

        public static readonly DependencyProperty ShowSuccessProperty = DependencyProperty.Register(
            "ShowSuccess", typeof(Visibility), typeof(TestInfo));

        /// <summary>
        /// Read-only wrapper. The value is set only by InitStatus.
        /// </summary>
        public Visibility ShowSuccess
        {
            get { return (Visibility)GetValue(ShowSuccessProperty); }
        }

        public static readonly DependencyProperty ShowFailedProperty = DependencyProperty.Register(
            "ShowFailed", typeof(Visibility), typeof(TestInfo));

        public Visibility ShowFailed
        {
            get { return (Visibility)GetValue(ShowFailedProperty); }
        }

        public static readonly DependencyProperty ShowErrorProperty = DependencyProperty.Register(
            "ShowError", typeof(Visibility), typeof(TestInfo));

        public Visibility ShowError
        {
            get { return (Visibility)GetValue(ShowErrorProperty); }
        }

        public static readonly DependencyProperty ShowRetryProperty = DependencyProperty.Register(
            "ShowRetry", typeof(Visibility), typeof(TestInfo));

        public Visibility ShowRetry
        {
            get { return (Visibility)GetValue(ShowRetryProperty); }
        }

        public static readonly DependencyProperty ShowProgressProperty = DependencyProperty.Register(
            "ShowProgress", typeof(Visibility), typeof(TestInfo));

        public Visibility ShowProgress
        {
            get { return (Visibility)GetValue(ShowProgressProperty); }
        }

        /// <summary>
        /// Computed on read. Setting Description raises "ShowDescription" too, so the UI refreshes
        /// this property.
        /// </summary>
        public Visibility ShowDescription
        {
            get
            {
                if (!string.IsNullOrEmpty(Description)) return Visibility.Visible;
                return Visibility.Collapsed;
            }
        }
        #endregion

        /// <summary>
        /// Not read or set by any code in this class.
        /// </summary>
        public BaseTest BaseTest { get; set; }

        #region Init

        /// <summary>
        /// Truth table: Successfull shows success. Failed while running shows failed, and Failed
        /// while not running shows retry. Failed with a link shows the error regardless of running.
        /// InProgress shows progress only while running. Example: Failed, running, with a link
        /// gives failed and error visible and retry collapsed.
        /// </summary>
        private void InitStatus()
        {
            SetValue(ShowSuccessProperty, Status == TestStatusEnum.Successfull ? Visibility.Visible : Visibility.Collapsed);
            SetValue(ShowFailedProperty, Status == TestStatusEnum.Failed && IsRunning ? Visibility.Visible : Visibility.Collapsed);
            SetValue(ShowErrorProperty, Status == TestStatusEnum.Failed && !string.IsNullOrEmpty(OnFailShowLink) ? Visibility.Visible : Visibility.Collapsed);
            SetValue(ShowRetryProperty, Status == TestStatusEnum.Failed && !IsRunning ? Visibility.Visible : Visibility.Collapsed);
            SetValue(ShowProgressProperty, (Status == TestStatusEnum.InProgress && IsRunning) ? Visibility.Visible : Visibility.Collapsed);
        }
        #endregion

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Public, so outside code can raise a change notification for any property name.
        /// </summary>
        public void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
