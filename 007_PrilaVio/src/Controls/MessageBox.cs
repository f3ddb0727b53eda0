/*
 * Provides a modal dialog whose buttons report their choice through a routed command. Show builds
 * the window, fills the read-only button, image and default-button properties that its style
 * reads, and blocks in ShowDialog. A button executes SetResultCommand with a MessageBoxResult
 * parameter; the class-wide binding stores it in Result and sets DialogResult, which ends
 * ShowDialog so Show can return it.
 */
using System.Windows;
using System.Windows.Input;

namespace PrilaVio.Controls {
    public class MessageBox : Window {
        public static RoutedCommand SetResultCommand = new RoutedCommand("SetResultCommand", typeof(MessageBox));

        /// <summary>
        /// Points the default style key at this type, so the look and buttons come from a style
        /// keyed by MessageBox, and binds SetResultCommand once for every instance at class level.
        /// </summary>
        static MessageBox() {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(MessageBox), new FrameworkPropertyMetadata(typeof(MessageBox)));
            CommandManager.RegisterClassCommandBinding(typeof(MessageBox), new CommandBinding(SetResultCommand, SetResult));
        }

        /// <summary>
        /// Read-only to callers: only the private setter, used in Show, can change it, while the
        /// style can still bind to it.
        /// </summary>
        private static readonly DependencyPropertyKey MessageBoxButtonPropertyKey = DependencyProperty.RegisterReadOnly("MessageBoxButton", typeof(MessageBoxButton), typeof(MessageBox), new PropertyMetadata(MessageBoxButton.OK));
        public static readonly DependencyProperty MessageBoxButtonProperty = MessageBoxButtonPropertyKey.DependencyProperty;

        public MessageBoxButton MessageBoxButton {
            get => (MessageBoxButton) GetValue(MessageBoxButtonProperty);
            private set => SetValue(MessageBoxButtonPropertyKey, value);
        }

        private static readonly DependencyPropertyKey MessageBoxImagePropertyKey = DependencyProperty.RegisterReadOnly("MessageBoxImage", typeof(MessageBoxImage), typeof(MessageBox), new PropertyMetadata(MessageBoxImage.None));
        public static readonly DependencyProperty MessageBoxImageProperty = MessageBoxImagePropertyKey.DependencyProperty;

        public MessageBoxImage MessageBoxImage {
            get => (MessageBoxImage) GetValue(MessageBoxImageProperty);
            private set => SetValue(MessageBoxImagePropertyKey, value);
        }

        private static readonly DependencyPropertyKey MessageBoxDefaultButtonPropertyKey = DependencyProperty.RegisterReadOnly("MessageBoxDefaultButton", typeof(MessageBoxDefaultButtons), typeof(MessageBox), new PropertyMetadata(MessageBoxDefaultButtons.Button1));
        public static readonly DependencyProperty MessageBoxDefaultButtonProperty = MessageBoxDefaultButtonPropertyKey.DependencyProperty;

        public MessageBoxDefaultButtons MessageBoxDefaultButton {
            get => (MessageBoxDefaultButtons) GetValue(MessageBoxDefaultButtonProperty);
            private set => SetValue(MessageBoxDefaultButtonPropertyKey, value);
        }

        /// <summary>
        /// Picks a default button by position; which result each position stands for is up to the
        /// template.
        /// </summary>
        public enum MessageBoxDefaultButtons {
            Button1,
            Button2,
            Button3
        }

        /// <summary>
        /// Expects the command parameter to be a boxed MessageBoxResult, otherwise the cast throws.
        /// Setting DialogResult closes the window opened by ShowDialog.
        /// </summary>
        private static void SetResult(object sender, ExecutedRoutedEventArgs e) {
            MessageBox _sender = (MessageBox) sender;
            _sender.Result = (MessageBoxResult) e.Parameter;
            _sender.DialogResult = true;
        }

        public static MessageBoxResult? Show(
            string content = null,
            string title = null,
            MessageBoxButton messageBoxButton = MessageBoxButton.YesNoCancel,
            MessageBoxImage messageBoxImage = MessageBoxImage.Asterisk,
            MessageBoxDefaultButtons messageBoxDefaultButton = MessageBoxDefaultButtons.Button1,
            double width = 400,
            double height = 175,
            WindowStartupLocation windowStartupLocation = WindowStartupLocation.CenterOwner) {
            MessageBox _messageBox =
                new MessageBox {
                    Title = title ?? string.Empty,
                    Content = content,
                    MessageBoxImage = messageBoxImage,
                    MessageBoxButton = messageBoxButton,
                    MessageBoxDefaultButton = messageBoxDefaultButton,
                    WindowStartupLocation = windowStartupLocation,
                    Owner = Application.Current.MainWindow,
                    Height = height,
                    Width = width
                };

            _messageBox.ShowDialog();
            return _messageBox.Result;
        }

        /// <summary>
        /// Starts as Cancel, so closing the window without running the command makes Show return
        /// Cancel; Show's nullable result therefore always has a value.
        /// </summary>
        public MessageBoxResult Result { get; private set; } = MessageBoxResult.Cancel;
    }


}
