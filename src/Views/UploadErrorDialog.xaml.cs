/*
 * Modal dialog, owned by the main window, that asks after a failed upload whether to send the log,
 * with a text box for the user's own note. The caller reads ResultDialog and UserInput once
 * ShowDialog returns.
 */
using System.Windows;
using System.Windows.Controls;

namespace DorriRa.Views
{
    /// <summary>
    /// Interaction logic for UploadErrorDialog.xaml
    /// </summary>
    public partial class UploadErrorDialog : Window
    {
        /// <summary>
        /// Stays false if the window is closed in any way other than OK.
        /// </summary>
        public bool ResultDialog = false;
        public UploadErrorDialog()
        {
            InitializeComponent();

            this.Owner = Application.Current.MainWindow;
            ContentText.Text = DorriRa.Properties.Resources.UploadSendDataConfirmation;
            UserInput.Text = "";
            UserTextTips.Content = DorriRa.Properties.Resources.ErrorInputField;
        }

        private void okButton_Click(object sender, RoutedEventArgs e)
        {
            ResultDialog = true;
            Close();
        }

        private void cancelButton_Click(object sender, RoutedEventArgs e)
        {
            ResultDialog = false;
            Close();
        }
    }
}
