/*
 * A user control whose state is a single Help string, kept in a dependency property so XAML can
 * set, bind or style it.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace EVVOLOR
{
    public partial class ToolTipControl : UserControl
    {
        /// <summary>
        /// Bindings and styles set the dependency property directly and skip this wrapper, so logic
        /// placed here would not run for them.
        /// </summary>
        public string Help
        {
            get { return (string) GetValue(HelpProperty); }
            set { SetValue(HelpProperty, value); }
        }

        /// <summary>
        /// The default is an empty string, so Help reads "" rather than null until it is set.
        /// </summary>
        public static readonly DependencyProperty HelpProperty =
            DependencyProperty.Register("Help", typeof(string), typeof(ToolTipControl),
                new FrameworkPropertyMetadata(string.Empty));

        public ToolTipControl()
        {
            InitializeComponent();
        }

        private void Button_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
        }

        private void Button_PreviewMouseUp(object sender, MouseButtonEventArgs e)
        {
        }
    }
}
