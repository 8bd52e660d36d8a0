/*
 * Pairs a display text with a command and its parameter; Clone copies the text and command but
 * takes a new parameter, so one command can be offered once per item.
 */
using System.Windows.Input;

namespace Selrolia.WindowsPhone.Model
{
    public class NamedCommand
    {
        public NamedCommand(string text, ICommand command, object commandParameter = null)
        {
            this.Text = text;
            this.Command = command;
            this.CommandParameter = commandParameter;
        }
        
        public string Text { get; set; }
        public ICommand Command { get; set; }
        public object CommandParameter { get; set; }

        public NamedCommand Clone(object commandParameter)
        {
            return new NamedCommand(this.Text, this.Command, commandParameter);
        }
    }
}
