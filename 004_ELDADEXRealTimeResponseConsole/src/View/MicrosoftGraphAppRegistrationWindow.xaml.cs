using System.Windows;
using PrilaVio;

namespace ELDADEXRealTimeResponseConsole.View
{
    /// <summary>
    /// Interaction logic for MicrosoftGraphAppRegistrationWindow.xaml
    /// </summary>
    public partial class MicrosoftGraphAppRegistrationWindow
    {
        public MicrosoftGraphAppRegistrationWindow()
        {
            InitializeComponent();

            // Closing the main window also closes this dialog, so it never outlives the console
            // that opened it. The handler is removed when the dialog closes, so the main window
            // does not keep closed dialogs alive.
            Window mainWindow = System.Windows.Application.Current.MainWindow;
            System.EventHandler closeWithMainWindow = (s, e) => { this.Close(); };
            mainWindow.Closed += closeWithMainWindow;
            Closed += (s, e) => { mainWindow.Closed -= closeWithMainWindow; };
            DataContextChanged += MicrosoftGraphAppRegistrationWindow_OnDataContextChanged;
        }

        private void MicrosoftGraphAppRegistrationWindow_OnDataContextChanged(
            object sender,
            DependencyPropertyChangedEventArgs e)
        {
            // Only a data source that implements IRequestCloseViewModel can close the dialog; any
            // other DataContext leaves closing to the user.
            if (e.NewValue is IRequestCloseViewModel viewModel)
                viewModel.RequestClose += (s, ea) => { this.Close(); };
        }
    }
}
