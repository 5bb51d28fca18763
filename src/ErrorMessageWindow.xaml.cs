/*
 * Shows a message in a draggable dialog, with an optional smaller second text, a width and a title
 * that can be hidden. When the main message is empty, the small text takes its place,
 * left-aligned. Without an owner, the window is centred on screen at construction. With an owner,
 * the first activation places it vertically against the owner once the message box has a rendered
 * size.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Input;

namespace EVVOLOR
{
    public partial class ErrorMessageWindow : Window
    {
        /// <summary>
        /// Set once placement is settled, so later activations never move the window again.
        /// </summary>
        bool setLocation = false;
        public ErrorMessageWindow(Window owner, string errorMessage, string smallText = null, int? width = null, bool hideTitle = false)
        {
            InitializeComponent();
            this.Owner = owner;

            this.errorText.Text = errorMessage;

            if (string.IsNullOrEmpty(errorMessage))
            {
                errorText.Text = smallText ?? "";
                errorText.TextAlignment = TextAlignment.Left;
            }
            else
            {
                errorTextSmall.Text = smallText ?? "";
            }

            this.Width = width ?? 300;

            if (hideTitle)
            {
                this.errorTitle.Visibility = Visibility.Collapsed;
                this.errorTitleRow.MaxHeight = 0;
                this.errorTitleRow.Height = new GridLength(0);
                this.errorTextRow.Height = new GridLength(40);
                this.errorText.Margin = new Thickness(10, 0, 10, 10);
            }

            // Long messages raise the minimum height by 60 per newline, so 12 newlines give 720.
            if (this.errorText.Text.Count(ch => ch == '\n') > 10)
            {
                this.MinHeight = 60 * this.errorText.Text.Count(ch => ch == '\n');

            }

            if (this.Owner == null)
            {
                this.WindowStartupLocation = WindowStartupLocation.CenterScreen;
                this.setLocation = true;
            }
        }

        protected override void OnActivated(EventArgs e)
        {
            base.OnActivated(e);

            if (this.Owner != null && !this.setLocation)
            {
                if (this.boxMessage.RenderSize.Height < this.Owner.Height)
                {
                    // Centres the message box on the owner's mid-height, shifted 40 units up. This
                    // is skipped when the box is not shorter than the owner.
                    this.Top = this.Owner.Top - 40 + this.Owner.RenderSize.Height / 2 - this.boxMessage.RenderSize.Height / 2;
                }
                this.setLocation = true;
            }
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void Window_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left)
                this.DragMove();
        }
    }
}
