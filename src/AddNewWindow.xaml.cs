/*
 * Collects a host name or IP address and a role, then hands them to a controller built on the
 * given context and a UDP protocol helper. Setting DialogResult in either button handler closes
 * the dialog and gives that value to the caller of ShowDialog. Any error message is first shown in
 * its own modal window.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using EVVOLOR;
using EVVOLOR.Base;
using EVVOLOR.Base.Tests;
using EVVOLOR.ViewModels;
using EVVOLOR.Base.Core;
using EVVOLOR.Networks;

namespace EVVOLOR
{
    public partial class AddNewWindow : Window
    {
        internal EVVOLORContext Context;
        SlaveController controller;

        public AddNewWindow(Window owner, EVVOLORContext context)
        {
            InitializeComponent();

            this.Context = context;
            // With a null context, the role list gets a null ItemsSource and stays empty.
            cbRole.ItemsSource = Context?.ProductRoles;
            controller = new SlaveController(Context, new UdpProtocolHelper());
            Owner = owner;
        }

        private void BtnAdd_Click(object sender, RoutedEventArgs e)
        {
            string errorMessage = "";
            var result = controller.AddSlave(tbHostnameOrIP.Text, cbRole.SelectionBoxItem as ProductRole, ref errorMessage);
            if (!String.IsNullOrEmpty(errorMessage))
            {
                var mbw = new ErrorMessageWindow(this, errorMessage);
                mbw.ShowDialog();
            }
            // A null result leaves DialogResult untouched, so the dialog stays open for the user
            // to correct the input.
            if (result != null) DialogResult = result;            
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;            
        }
    }
}
