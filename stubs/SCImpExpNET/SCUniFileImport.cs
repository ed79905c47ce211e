// Working replacement of SpeedyCraft's ImpExp library (not the maker's code): the importer that puts a file
// into the Uni document archive (c..Dok) through the Uni client connection.
using System;
using System.IO;
using Fennotor.Interop.UniV3.UserConnections;

namespace NSSCUniFileImport
{
    public class SCUniFileImport
    {
        private readonly IUniClientConnection connection;

        public SCUniFileImport(IUniClientConnection connection) { this.connection = connection; }

        /// <summary>Reason of the last false from ImportFileToUni.</summary>
        public string ERROR { get; private set; } = "";

        /// <summary>
        /// Adds the local file to c..Dok with its name, description, order, project and customer (the
        /// customer only when linkToCustomer), by a parameterised insert. False with ERROR when the file is
        /// missing or the insert fails.
        /// </summary>
        public bool ImportFileToUni(string localFile, string docName, string description, string orderNo, string projectNo, string customerNo, bool linkToCustomer)
        {
            ERROR = "";
            if (!File.Exists(localFile ?? ""))
            {
                ERROR = "Fil finnes ikke: " + localFile;
                return false;
            }
            try
            {
                int result = connection.Execute("INSERT INTO c..Dok (doknavn, Beskrivelse, binHeader, binData, Ordrenr, Prosjektnr, Kundenr) VALUES (@1, @2, @3, @4, @5, @6, @7)",
                    docName ?? Path.GetFileName(localFile), description ?? "", localFile, File.ReadAllBytes(localFile), orderNo ?? "", projectNo ?? "",
                    linkToCustomer ? customerNo ?? "" : "");
                if (result < 0)
                    ERROR = "Kunne ikke lagre dokumentet " + docName + " i Uni";
            }
            catch (Exception e)
            {
                ERROR = "Kunne ikke lagre dokumentet " + docName + " i Uni: " + e.Message;
            }
            return ERROR == "";
        }
    }
}
