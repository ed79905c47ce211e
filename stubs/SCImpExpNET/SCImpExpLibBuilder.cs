// Working replacement of SpeedyCraft's ImpExp library (not the maker's code): the builder that
// "connects" to a SpeedyCraft database. Nothing is contacted: the settings name a store file.
using System;
using System.IO;
using System.Net;
using SCImpExpNET;

namespace NSSCImpExpLibBuilder
{
    public class SCImpExpLibBuilder
    {
        /// <summary>Folder of the store files; the SPEEDYCRAFT_STORE environment variable, else the working folder.</summary>
        public static string StoreFolder => Environment.GetEnvironmentVariable("SPEEDYCRAFT_STORE") ?? Directory.GetCurrentDirectory();

        public string ERROR { get; private set; } = "";

        /// <summary>
        /// Opens the store file named by the server name (ServerName.xml in StoreFolder). Returns null
        /// with ERROR set when the address or port is not valid, the server name is empty or the file
        /// can't be read.
        /// </summary>
        public CSCImpExpNET CreateSCImpExpObject(string ip, string port, string engine, string serverName)
        {
            ERROR = "";
            IPAddress address;
            int portNumber;
            if (!IPAddress.TryParse(ip ?? "", out address))
                ERROR = "Ugyldig IP-adresse for SpeedyCraft databasen: '" + ip + "'";
            else if (!int.TryParse(port ?? "", out portNumber) || portNumber <= 0 || portNumber > 65535)
                ERROR = "Ugyldig port for SpeedyCraft databasen: '" + port + "'";
            else if (string.IsNullOrWhiteSpace(serverName))
                ERROR = "Mangler servernavn for SpeedyCraft databasen";
            if (ERROR != "")
                return null;
            try
            {
                return new CSCImpExpNET(SCStore.Get(Path.Combine(StoreFolder, serverName + ".xml")));
            }
            catch (Exception e)
            {
                ERROR = "Kunne ikke åpne SpeedyCraft databasen " + serverName + ": " + e.Message;
                return null;
            }
        }
    }
}
