/*
 * Keeps the shared state that views bind to and reports each change through PropertyChanged. Every
 * property setter goes through Set, which stores the value and raises the event with the
 * property's name only when the value actually differs.
 */
using System.ComponentModel;
using QuavaNia;

namespace ELDADEXRealTimeResponseConsole.ViewModel
{
    /// <summary>
    /// Change notification and the state every view model shares: unsaved changes, errors, selection
    /// in a list and a running update.
    /// </summary>
    public class BaseViewModel : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public ErrorHelper ErrorHelper { get; } = new ErrorHelper();

        private bool isDirty;
        public bool IsDirty { get { return isDirty; } set { Set(ref isDirty, value, nameof(IsDirty)); } }

        private bool hasErrors;
        public bool HasErrors { get { return hasErrors; } set { Set(ref hasErrors, value, nameof(HasErrors)); } }

        private string errorMessage;
        public string ErrorMessage { get { return errorMessage; } set { Set(ref errorMessage, value, nameof(ErrorMessage)); } }

        private bool isSelected;
        public bool IsSelected { get { return isSelected; } set { Set(ref isSelected, value, nameof(IsSelected)); } }

        private bool isUpdating;
        public bool IsUpdating { get { return isUpdating; } set { Set(ref isUpdating, value, nameof(IsUpdating)); } }

        private void Set<T>(ref T field, T value, string propertyName)
        {
            // object.Equals treats two nulls as equal and compares strings by value, so setting
            // ErrorMessage to the text it already holds raises no event.
            if (Equals(field, value)) return;
            field = value;
            OnPropertyChanged(propertyName);
        }
    }
}
