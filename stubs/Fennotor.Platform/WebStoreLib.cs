// Stand-in for SpeedyCraft's web-store library (SpeedyCraftWebStoreLib), which the web-store order
// import calls: called members only, not the maker's code. It lives here because it is only
// reached from the platform-side import. The order lines sit in the Uni database, which a
// connection string can't reach here, so the document carries the order's transaction number and
// export time for SpeedyCraft's ImportXMLString.
using System;
using System.Globalization;
using System.Xml.Linq;

namespace SpeedyCraftWebStoreLib
{
    public class WebStoreLines
    {
        public string getEAWebStoreLines(string transactionNo, string connectionString, DateTime exportTime)
        {
            return new XElement("EAWebStoreLines",
                new XAttribute("Transactionno", transactionNo ?? ""),
                new XAttribute("Exported", exportTime.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture))).ToString();
        }
    }
}
