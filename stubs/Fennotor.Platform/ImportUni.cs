// Stand-in for the Fennotor platform's Uni import objects (Fennotor.Import.Data.Model and
// Fennotor.Import.Data.UniV3.*) and the Uni order COM object that the plug-ins get through
// CreateCOM: called members only, not the maker's code. Every save is a parameterised statement
// through the Uni connection, so it shows in the Uni stand-in's statement log; a new record takes
// the key that the statement gives back (column ID).
using System;
using System.Collections.Generic;
using System.Data;
using System.Dynamic;
using System.Linq;
using IUniClientConnection = Fennotor.Interop.UniV3.UserConnections.IUniClientConnection;

namespace Fennotor.Import.Data.Model
{
    /// <summary>The platform's customer payload (c..DEBITOR header).</summary>
    public class CustomerStandardModel
    {
        public int? Kontonr { get; set; }
        public string Name { get; set; }
        public string MVANr { get; set; }
        public string Kommentar { get; set; }
    }

    /// <summary>The platform's order payload (c..ORDRE header).</summary>
    public class OrderStandardModel
    {
        public int? ordrenr { get; set; }
        public int? kundenr { get; set; }
        public string kundenavn { get; set; }
        public DateTime? Ordredato { get; set; }
        public DateTime? leveringsdato { get; set; }
        public DateTime? finishedDate { get; set; }
        public string deres_ref { get; set; }
        public string vaar_ref { get; set; }
        public string kommentarer { get; set; }
        public string fritekst { get; set; }
        public string rekvisisjon { get; set; }
        public int? selgernr1 { get; set; }
        public int? status { get; set; }
        public int? ms_pricecollectionref { get; set; }
        public int? Rabattavtalenr { get; set; }
        public int? dim1 { get; set; }
        public int? dim2 { get; set; }
        public int? dim3 { get; set; }
        public int? dim4 { get; set; }
        public int? dim5 { get; set; }
        public int? dim6 { get; set; }
        public int? dim7 { get; set; }
        public int? dim8 { get; set; }
        public int? dim9 { get; set; }
        public int? dim10 { get; set; }
    }
}

namespace Fennotor.Import.Data.UniV3
{
    /// <summary>Parameterised upsert used by the Uni objects below.</summary>
    internal static class UniWrite
    {
        /// <summary>
        /// Updates the row with that key, or inserts it (key null = next MAX + 1). Returns the row key,
        /// or null when the statement failed.
        /// </summary>
        public static int? Upsert(IUniClientConnection connection, string table, string keyColumn, object key, IDictionary<string, object> values)
        {
            var names = values.Keys.Where(k => !string.Equals(k, keyColumn, StringComparison.OrdinalIgnoreCase)).ToList();
            var args = new List<object> { key ?? (object)DBNull.Value };
            args.AddRange(names.Select(n => values[n] ?? DBNull.Value));
            string sets = string.Join(", ", names.Select((n, i) => n + " = @" + (i + 2)));
            string sql = "DECLARE @ID INT = @1; "
                + "IF @ID IS NOT NULL AND EXISTS (SELECT 1 FROM " + table + " WHERE " + keyColumn + " = @ID)"
                + (names.Count > 0 ? " UPDATE " + table + " SET " + sets + " WHERE " + keyColumn + " = @ID" : " SET @ID = @ID")
                + " ELSE BEGIN IF @ID IS NULL SET @ID = (SELECT ISNULL(MAX(" + keyColumn + "), 0) + 1 FROM " + table + "); "
                + "INSERT INTO " + table + " (" + string.Join(", ", new[] { keyColumn }.Concat(names)) + ") VALUES (@ID"
                + string.Concat(names.Select((n, i) => ", @" + (i + 2))) + ") END; SELECT @ID AS ID";
            DataTable result = connection.ExecuteDataTable(sql, args.ToArray());
            if (result == null || result.Rows.Count == 0)
                return null;
            return key != null ? Convert.ToInt32(key) : Convert.ToInt32(result.Rows[0][0]);
        }

        public static IDictionary<string, object> Of(object expando)
        {
            return (IDictionary<string, object>)expando;
        }
    }
}

namespace Fennotor.Import.Data.UniV3.OrderContracts.Model
{
    /// <summary>The platform's order line payload (c..VARELNORDRE).</summary>
    public class OrderProductStandardModel
    {
        public int? ordrenr { get; set; }
        public string varenr { get; set; }
        public string varetekst { get; set; }
        public int? trackingid { get; set; }
        public double? antall { get; set; }
        public double? pris { get; set; }
        public int? lager { get; set; }
        public string itemnr { get; set; }
    }
}

namespace Fennotor.Import.Data.UniV3.OrderContracts
{
    /// <summary>A project (c..OrderContract); Header "id" picks the project, without it Save creates one. Field names ignore case, as in Uni.</summary>
    public class UniOrderContract
    {
        private readonly IUniClientConnection connection;
        public UniOrderContract(IUniClientConnection connection) { this.connection = connection; }

        public Dictionary<string, object> Header { get; } = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        public bool NewProjectWithSpecifiedId { get; set; }
        public int? OrderContractNumber { get; private set; }
        public string m_error { get; private set; } = "";

        /// <summary>Next free project number.</summary>
        public int GetProjectNumber()
        {
            return connection.GetSQLDefault<int>("SELECT ISNULL(MAX(ID), 0) + 1 AS it FROM c..OrderContract", 1);
        }

        public bool Save()
        {
            m_error = "";
            object id;
            Header.TryGetValue("id", out id);
            var values = Header.Where(h => h.Key != "id").ToDictionary(h => h.Key, h => h.Value);
            OrderContractNumber = Fennotor.Import.Data.UniV3.UniWrite.Upsert(connection, "c..OrderContract", "ID", id, values);
            if (OrderContractNumber == null)
                m_error = "Kunne ikke lagre prosjekt i c..OrderContract.";
            return OrderContractNumber != null;
        }
    }
}

namespace Fennotor.Import.Data.UniV3.Orders
{
    public class SyncCreateFailedUniOrderException : Exception
    {
        public SyncCreateFailedUniOrderException(string message) : base(message) { }
    }

    /// <summary>
    /// A Uni sales order (c..ORDRE) and its lines (c..VARELNORDRE). Header "ordrenr" picks an existing
    /// order; a new order needs a kundenr.
    /// </summary>
    public class UniOrder
    {
        private readonly IUniClientConnection connection;
        public UniOrder(IUniClientConnection connection) { this.connection = connection; }

        public Dictionary<string, object> Header { get; } = new Dictionary<string, object>();
        public Dictionary<string, object> Product { get; } = new Dictionary<string, object>();
        public bool IsOrderDelivery { get; set; }
        public int OrderNumber { get; private set; }
        public int TrackinID { get; private set; }
        public string m_error { get; private set; } = "";

        public bool Save()
        {
            m_error = "";
            object nr;
            Header.TryGetValue("ordrenr", out nr);
            if (nr == null && !Header.ContainsKey("kundenr"))
                throw new SyncCreateFailedUniOrderException("Kan ikke opprette ordre uten kundenr.");
            int? saved = Fennotor.Import.Data.UniV3.UniWrite.Upsert(connection, "c..ORDRE", "Ordrenr", nr == null ? null : (object)Convert.ToInt32(nr), Header);
            if (saved == null)
            {
                m_error = "Kunne ikke lagre ordre i c..ORDRE.";
                return false;
            }
            OrderNumber = saved.Value;
            return true;
        }

        /// <summary>Adds the Product line to the order in Header "ordrenr" (and saves the header's other fields).</summary>
        public bool AddProduct()
        {
            m_error = "";
            object nr;
            if (!Header.TryGetValue("ordrenr", out nr) || nr == null)
                throw new SyncCreateFailedUniOrderException("Ordrelinjen mangler ordrenr.");
            OrderNumber = Convert.ToInt32(nr);
            if (Header.Count > 1 && Fennotor.Import.Data.UniV3.UniWrite.Upsert(connection, "c..ORDRE", "Ordrenr", OrderNumber, Header) == null)
            {
                m_error = "Kunne ikke oppdatere ordre " + OrderNumber + ".";
                return false;
            }
            var line = Product.Where(p => p.Key != "trackingid").ToDictionary(p => p.Key, p => p.Value);
            line["ordrenr"] = OrderNumber;
            object quantity;
            line["levert"] = IsOrderDelivery && line.TryGetValue("antall", out quantity) ? quantity : 0;
            object tracking;
            Product.TryGetValue("trackingid", out tracking);
            int? saved = Fennotor.Import.Data.UniV3.UniWrite.Upsert(connection, "c..VARELNORDRE", "trackingid", tracking, line);
            if (saved == null)
            {
                m_error = "Kunne ikke lagre ordrelinje på ordre " + OrderNumber + ".";
                return false;
            }
            TrackinID = saved.Value;
            return true;
        }
    }

    /// <summary>The Uni order COM object (got through CreateCOM); TransactionNo is null until Save or Find.</summary>
    public interface IUniOrder
    {
        string TransactionNo { get; set; }
        bool Find();
        T Field<T>(string name);
        int accountno { get; set; }
        string debitor_reference { get; set; }
        string company_name { get; set; }
        string address { get; set; }
        string address2 { get; set; }
        string postal_code { get; set; }
        string city { get; set; }
        string delivery_name { get; set; }
        string delivery_address { get; set; }
        string delivery_address2 { get; set; }
        string delivery_postal_code { get; set; }
        string delivery_city { get; set; }
        string phone { get; set; }
        string email { get; set; }
        DateTime corderdate { get; set; }
        DateTime cexportdate { get; set; }
        DateTime ShippingDate { get; set; }
        int SalesMan { get; set; }
        int ProvideSalesmanRef(string initials);
        bool UpdateDetRest { get; set; }
        bool UsePriceInclVAT { get; set; }
        bool Invoice { get; set; }
        string goods_marking { get; set; }
        string Memo { get; set; }
        bool Save();
    }

    /// <summary>Plain stand-in for the Uni order COM object; UniStandInConnection hands it out for IUniOrder.</summary>
    public class UniOrderCOM : IUniOrder
    {
        private readonly IUniClientConnection connection;
        private DataRow found;
        public UniOrderCOM(IUniClientConnection connection) { this.connection = connection; }

        public string TransactionNo { get; set; }
        public int accountno { get; set; }
        public string debitor_reference { get; set; }
        public string company_name { get; set; }
        public string address { get; set; }
        public string address2 { get; set; }
        public string postal_code { get; set; }
        public string city { get; set; }
        public string delivery_name { get; set; }
        public string delivery_address { get; set; }
        public string delivery_address2 { get; set; }
        public string delivery_postal_code { get; set; }
        public string delivery_city { get; set; }
        public string phone { get; set; }
        public string email { get; set; }
        public DateTime corderdate { get; set; }
        public DateTime cexportdate { get; set; }
        public DateTime ShippingDate { get; set; }
        public int SalesMan { get; set; }
        public bool UpdateDetRest { get; set; }
        public bool UsePriceInclVAT { get; set; }
        public bool Invoice { get; set; }
        public string goods_marking { get; set; }
        public string Memo { get; set; }

        /// <summary>Finds the order with TransactionNo.</summary>
        public bool Find()
        {
            DataTable t = connection.ExecuteDataTable("SELECT * FROM c..ORDRE WHERE TransactionNo = @1", TransactionNo);
            found = t != null && t.Rows.Count > 0 ? t.Rows[0] : null;
            return found != null;
        }

        public T Field<T>(string name)
        {
            if (found == null || !found.Table.Columns.Contains(name) || found[name] is DBNull)
                return default(T);
            return (T)Convert.ChangeType(found[name], typeof(T));
        }

        /// <summary>The salesman number with those initials, or 0.</summary>
        public int ProvideSalesmanRef(string initials)
        {
            return connection.GetSQLDefault<int>("SELECT TOP 1 nr AS it FROM c..Selger WHERE initialer = @1", 0, initials);
        }

        public bool Save()
        {
            var values = new Dictionary<string, object>
            {
                { "kundenr", accountno }, { "debitor_reference", debitor_reference }, { "kundenavn", company_name }, { "adresse", address },
                { "adresse2", address2 }, { "postnr", postal_code }, { "sted", city }, { "lev_navn", delivery_name }, { "lev_adresse", delivery_address },
                { "lev_adresse2", delivery_address2 }, { "lev_postnr", delivery_postal_code }, { "lev_sted", delivery_city }, { "telefon", phone },
                { "epost", email }, { "Ordredato", corderdate }, { "Eksportdato", cexportdate }, { "leveringsdato", ShippingDate }, { "selgernr1", SalesMan },
                { "UpdateDetRest", UpdateDetRest }, { "PrisInklMva", UsePriceInclVAT }, { "Faktura", Invoice }, { "godsmerking", goods_marking }, { "kommentarer", Memo }
            };
            int? saved = Fennotor.Import.Data.UniV3.UniWrite.Upsert(connection, "c..ORDRE", "TransactionNo", TransactionNo == null ? null : (object)int.Parse(TransactionNo), values);
            if (saved != null)
                TransactionNo = saved.Value.ToString();
            return saved != null;
        }
    }

    /// <summary>One line of the order with that transaction number; the pricing program runs after the save unless use_pricing_program is false.</summary>
    public class UniOrderLine
    {
        private readonly IUniClientConnection connection;
        public UniOrderLine(IUniClientConnection connection, string transactionNo)
        {
            this.connection = connection;
            Fennotor.Import.Data.UniV3.UniWrite.Of(Header)["Transactionno"] = transactionNo;
        }

        public ExpandoObject Header { get; } = new ExpandoObject();
        public string CustomPricingUSPS { get; set; }

        public bool Save()
        {
            var values = Fennotor.Import.Data.UniV3.UniWrite.Of(Header);
            object usePricing;
            bool pricing = !values.TryGetValue("use_pricing_program", out usePricing) || !(usePricing is bool) || (bool)usePricing;
            int? line = Fennotor.Import.Data.UniV3.UniWrite.Upsert(connection, "c..VARELNORDRE", "trackingid", null,
                values.Where(v => v.Key != "use_pricing_program").ToDictionary(v => v.Key, v => v.Value));
            if (line == null)
                return false;
            if (pricing && !string.IsNullOrEmpty(CustomPricingUSPS))
                return connection.Execute("EXEC " + CustomPricingUSPS) >= 0;
            return true;
        }
    }
}

namespace Fennotor.Import.Data.UniV3.Customers
{
    public class UniCustomerException : Exception
    {
        public UniCustomerException(string message) : base(message) { }
    }

    /// <summary>
    /// A Uni customer (c..DEBITOR) with its address, phone, mail and contact records. Header "kontonr"
    /// picks an existing customer; without it Save takes the next number of NumberSerie (or MAX + 1).
    /// </summary>
    public class UniCustomer
    {
        private readonly IUniClientConnection connection;
        private int kontonr;
        public UniCustomer(IUniClientConnection connection) { this.connection = connection; }

        public string NumberSerie { get; set; }
        public ExpandoObject Header { get; } = new ExpandoObject();
        public ExpandoObject Address { get; } = new ExpandoObject();
        public ExpandoObject Phone { get; } = new ExpandoObject();
        public ExpandoObject Mail { get; } = new ExpandoObject();
        public ExpandoObject Contact { get; } = new ExpandoObject();

        /// <summary>The account number, or 0 when the save failed.</summary>
        public int Save()
        {
            var header = Fennotor.Import.Data.UniV3.UniWrite.Of(Header);
            object nr;
            header.TryGetValue("kontonr", out nr);
            if (nr == null && !string.IsNullOrEmpty(NumberSerie))
            {
                DataTable next = connection.ExecuteDataTable("DECLARE @Nr INT = (SELECT Neste FROM c..NrSerie WHERE Navn = @1); "
                    + "UPDATE c..NrSerie SET Neste = Neste + 1 WHERE Navn = @1; SELECT @Nr AS ID", NumberSerie);
                if (next == null || next.Rows.Count == 0 || next.Rows[0][0] is DBNull)
                    throw new UniCustomerException("Fant ikke nummerserien " + NumberSerie + ".");
                nr = Convert.ToInt32(next.Rows[0][0]);
            }
            kontonr = Fennotor.Import.Data.UniV3.UniWrite.Upsert(connection, "c..DEBITOR", "Kontonr", nr, header) ?? 0;
            return kontonr;
        }

        public bool SaveAddress() { return SaveDetail("c..Adresse", Address); }
        public bool SavePhone() { return SaveDetail("c..Telefon", Phone); }
        public bool SaveMail() { return SaveDetail("c..Mail", Mail); }
        public bool SaveContact() { return SaveDetail("c..Kontakt", Contact); }

        private bool SaveDetail(string table, ExpandoObject detail)
        {
            if (kontonr <= 0)
                throw new UniCustomerException("Kunden må lagres før " + table + ".");
            var values = new Dictionary<string, object>(Fennotor.Import.Data.UniV3.UniWrite.Of(detail));
            object id;
            values.TryGetValue("id", out id);
            values.Remove("id");
            values["kontonr"] = kontonr;
            return Fennotor.Import.Data.UniV3.UniWrite.Upsert(connection, table, "ID", id, values) != null;
        }
    }
}
