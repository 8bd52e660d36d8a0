/*
 * A page that, when constructed, puts the whole text of agent.log from the application's isolated
 * storage into LogText. If the file does not exist, LogText is left as it was.
 */
using System.IO;
using System.IO.IsolatedStorage;
using Microsoft.Phone.Controls;

namespace Selrolia.WindowsPhone.Views
{
    /// <summary>
    /// Shows the log that the background agent writes.
    /// </summary>
    public partial class ViewAgentLog : PhoneApplicationPage
    {
        private const string AgentLogFileName = "agent.log";

        public ViewAgentLog()
        {
            InitializeComponent();

            using (var store = IsolatedStorageFile.GetUserStoreForApplication())
            {
                if (store.FileExists(AgentLogFileName))
                {
                    // FileShare.ReadWrite lets the log be opened even while another handle still
                    // has it open for writing.
                    using (var reader = new StreamReader(store.OpenFile(AgentLogFileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                    {
                        LogText.Text = reader.ReadToEnd();
                    }
                }
            }
        }
    }
}
