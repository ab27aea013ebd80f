/*
 * Modal message dialog owned by the main window. It shows the given text and closes when OK is
 * clicked.
 */
using System.Windows;

namespace DorriRa.Views
{
    /// <summary>
    /// Interaction logic for UserMassageDialog.xaml
    /// </summary>
    public partial class UserMassageDialog : Window
    {
        public UserMassageDialog(string message)
        {
            InitializeComponent();

            this.Owner = Application.Current.MainWindow;
            ContentText.Text = message;
        }

        private void okButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
