/*
 * A message carrying a NetworkCredential and a callback that takes the message itself. A handler
 * can fill in Caption, Text, Result or a new Credential and pass the same message back through
 * Callback, which is fixed at construction.
 */
using System;
using System.Net;
using Microsoft.Phone.Controls;

namespace Selrolia.WindowsPhone.Messages
{
    public class ShowAuthenticationMessageBox
    {
        public ShowAuthenticationMessageBox(NetworkCredential credential, Action<ShowAuthenticationMessageBox> callback)
        {
            Credential = credential;
            Callback = callback;
        }

        public string Caption { get; set; }

        public string Text { get; set; }

        public NetworkCredential Credential { get; set; }

        public CustomMessageBoxResult Result { get; set; }

        public Action<ShowAuthenticationMessageBox> Callback { get; private set; }
    }
}
