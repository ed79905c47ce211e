// Stand-in for Fennotor.Sync.Client: the client a plug-in uses to ask the separately running Fennotor
// sync host to run a sync now. Called members only. Not the maker's code: the request is one line
// ("SYNC <client no>") sent over TCP to 127.0.0.1:Port; with no host listening the connect throws.
using System.IO;
using System.Net.Sockets;
using Fennotor.Interop.UniV3.UserConnections;

namespace Fennotor.Sync.Client
{
    public class FennotorSyncClient
    {
        /// <summary>Port the sync host listens on.</summary>
        public static int Port = 47800;

        /// <summary>Signals the sync host to sync the connection's client; throws when no host is listening.</summary>
        public void StartSync(IUniClientConnection connection)
        {
            using (var client = new TcpClient("127.0.0.1", Port))
            using (var writer = new StreamWriter(client.GetStream()))
                writer.WriteLine("SYNC " + connection.ClientNo);
        }
    }
}
