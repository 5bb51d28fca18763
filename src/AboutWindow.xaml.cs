/*
 * Shows the running assembly's name and version in a window that the caller's window owns. The
 * close button closes it.
 */
using System.Reflection;
using System.Windows;

namespace EVVOLOR
{
    public partial class AboutWindow : Window
    {
        public AboutWindow(Window owner)
        {
            InitializeComponent();
            Owner = owner;
            var name = Assembly.GetExecutingAssembly().GetName();
            txtName.Text = name.Name;
            txtVersion.Text = "Version " + name.Version;
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
