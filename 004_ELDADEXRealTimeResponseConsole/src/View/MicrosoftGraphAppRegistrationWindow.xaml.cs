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
            // that opened it.
            System.Windows.Application.Current.MainWindow.Closed += (s, e) => { this.Close(); };
            DataContextChanged += MicrosoftGraphAppRegistrationWindow_OnDataContextChanged;
        }

        private void MicrosoftGraphAppRegistrationWindow_OnDataContextChanged(
            object sender,
            DependencyPropertyChangedEventArgs e)
        {
            // Only a data source that implements IRequestCloseViewModel can close the dialog; any
            // other DataContext leaves closing to the user.
            if (e.NewValue is IRequestCloseViewModel window)
                window.RequestClose += (s, ea) => { this.Close(); };
        }
    }
}
