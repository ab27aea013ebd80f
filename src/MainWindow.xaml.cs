/*
 * Code-behind for the main window. It labels the three navigation buttons from resource strings,
 * makes the wizard view model the window's DataContext, and forwards each button click to that
 * view model.
 */
using System.Windows;
using DorriRa.ViewModels;

namespace DorriRa
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Created once in the constructor. The click handlers call into it, and the XAML bindings
        /// read it through DataContext.
        /// </summary>
        MainWindowViewModel viewModel;
        public MainWindow()
        {
            InitializeComponent();

            btnNext.Content = DorriRa.Properties.Resources.Next;
            btnPrevious.Content = DorriRa.Properties.Resources.Previous;
            btnRestart.Content = DorriRa.Properties.Resources.Restart;

            viewModel = new MainWindowViewModel();

            DataContext = viewModel;
        }

        private void PrevButton_Click(object sender, RoutedEventArgs e)
        {
            viewModel.ChangeStateMachine(false);
        }

        private void NextButton_Click(object sender, RoutedEventArgs e)
        {
            viewModel.ChangeStateMachine(true);
        }

        private void RestartButton_Click(object sender, RoutedEventArgs e)
        {
            viewModel.RestartStateMachine();
        }
    }
}
