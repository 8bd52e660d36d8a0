// Starts the stand-in catalog servers: dotnet run --project stubs/StoreCatalog [-- port [catalog.json]]
using System;
using System.IO;

namespace StoreCatalog
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            var port = args.Length > 0 ? int.Parse(args[0]) : 8888;
            var catalogFile = args.Length > 1 ? args[1] : Path.Combine(AppContext.BaseDirectory, "catalog.json");
            var certificateFile = Path.Combine(Path.GetTempPath(), "storecatalog-ca.pem");
            using (var server = new Server(catalogFile, port, certificateFile))
            {
                Console.WriteLine("The store catalog answers at " + server.Uri + ". Start the app with:");
                Console.WriteLine("  HTTP_PROXY=" + server.Uri + " HTTPS_PROXY=" + server.Uri + " NO_PROXY=127.0.0.1,localhost SSL_CERT_FILE=" + certificateFile + " dotnet run --project stubs/PhoneHost");
                Console.WriteLine("Press Enter to stop.");
                if (Console.ReadLine() == null)
                    System.Threading.Thread.Sleep(System.Threading.Timeout.Infinite);
            }
        }
    }
}
