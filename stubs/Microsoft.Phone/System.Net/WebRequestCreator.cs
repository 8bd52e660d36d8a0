// Stand-in for Silverlight's WebRequestCreator: the client HTTP stack makes real
// HTTP requests through .NET's HttpWebRequest.
using System;
using System.Net;

namespace System.Net.Browser
{
    public static class WebRequestCreator
    {
        private class ClientHttpCreator : IWebRequestCreate
        {
            public WebRequest Create(Uri uri)
            {
                return WebRequest.CreateHttp(uri);
            }
        }

        public static IWebRequestCreate ClientHttp { get; } = new ClientHttpCreator();
    }
}
