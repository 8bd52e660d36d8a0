/*
 * A message whose text, caption and buttons are fixed at construction, with OK as the default
 * button. Only Result is publicly settable, so whoever handles it records the user's answer on the
 * message.
 */
using System.Windows;

namespace Selrolia.WindowsPhone.Messages
{
    public class ShowMessageBox
    {
        public ShowMessageBox(string text, string caption, MessageBoxButton button = MessageBoxButton.OK)
        {
            Text = text;
            Caption = caption;
            Button = button;
        }

        public string Text { get; private set; }

        public string Caption { get; private set; }

        public MessageBoxButton Button { get; private set; }

        public MessageBoxResult Result { get; set; }
    }
}
