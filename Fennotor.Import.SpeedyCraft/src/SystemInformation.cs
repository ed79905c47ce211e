/*
 * Reports this library's version as a fixed string.
 */
namespace Fennotor.Import.SpeedyCraft
{
    public class SystemInformation
    {
        public string LibraryVersion()
        {
            return "2.6.0";
        }
    }
}
