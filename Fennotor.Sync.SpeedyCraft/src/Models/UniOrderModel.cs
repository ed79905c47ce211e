/*
 * Holds one order as a flat set of public get/set properties: an order number, ten integer
 * dimension fields, customer and contact text, flags and several timestamps. The class has no
 * constructor or logic, so each property keeps its CLR default (0, false or null) until the code
 * that fills it sets a value.
 */
namespace Fennotor.Sync.SpeedyCraft.Models
{
    using System;

    using Dapper;
    using Fennotor.Connections.Uni;

    public class UniOrderModel
    {
        public int Ordrenr { get; set; }
        /// <summary>
        /// dim1 to dim10 are plain int, so a dimension that was never set reads as 0, not null.
        /// </summary>
        public int dim1 { get; set; }
        public int dim2 { get; set; }
        public int dim3 { get; set; }
        public int dim4 { get; set; }
        public int dim5 { get; set; }
        public int dim6 { get; set; }
        public int dim7 { get; set; }
        public int dim8 { get; set; }
        public int dim9 { get; set; }
        public int dim10 { get; set; }
        public bool ExistProjectAsOrder { get; set; }
        /// <summary>
        /// The timestamps are nullable: ProjectExported and DownloadedAt are DateTimeOffset?, while
        /// OrdreDato, StartDate, FinishDate and LastEdit are DateTime?. A missing value stays null
        /// instead of becoming DateTime.MinValue.
        /// </summary>
        public DateTimeOffset? ProjectExported { get; set; }
        public int Kundenr { get; set; }
        public int Manager { get; set; }
        public int Status { get; set; }
        public DateTime? OrdreDato { get; set; }
        public bool ExportOrderlinesToSC { get; set; }
        public string Deres_Ref { get; set; }
        public string Levering { get; set; }
        public DateTime? StartDate { get; set; }
        public DateTime? FinishDate { get; set; }
        public string Message { get; set; }
        public string Beskrivelse { get; set; }
        public string Sted { get; set; }
        public string Jobbeskrive { get; set; }
        public bool ms_avsluttet { get; set; }
        public string Telephone1 { get; set; }
        public string Telephone2 { get; set; }
        public string Ref1 { get; set; }
        public string Ref2 { get; set; }
        public string CustomerName { get; set; }
        public string CustomerAddress { get; set; }
        public string CustomerAddress2 { get; set; }
        public string CustomerPostalCode { get; set; }
        public string CustomerCity { get; set; }
        public string CustomerMail { get; set; }
        public string ContactName { get; set; }
        public string ContactPhone1 { get; set; }
        public string ContactPhone2 { get; set; }
        public string ContactMailAdr { get; set; }
        public string Fritekst { get; set; }
        public DateTimeOffset? DownloadedAt { get; set; }
        public DateTime? LastEdit { get; set; }
        /// <summary>
        /// Nullable, unlike Manager and Kundenr, so an order with no case worker holds null rather
        /// than 0.
        /// </summary>
        public int? ProjectCaseWorker { get; set; }
    }
}
