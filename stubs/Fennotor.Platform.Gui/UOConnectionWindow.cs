// Stand-in for the platform's Uni log-in window (UOConnectionWindow): the user picks a Uni client and
// signs in, and the window hands back the connection. Called members only; the sign-in itself is not
// rebuilt: Connection stays null, as when the user cancels. Not the maker's code.
using System.Windows;
using Fennotor.Interop.UniV3.UserConnections;

namespace Fennotor.Sync
{
    public class UOConnectionWindow : Window
    {
        /// <summary>The signed-in Uni connection; null when the window was cancelled.</summary>
        public IUniClientConnection Connection { get; private set; }
    }
}
