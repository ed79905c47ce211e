/*
 * Serializable order record that extends the shared OrderStandardModel with SpeedyCraft order
 * data. It holds schedule dates, contact and reference text, description fields, the SpeedyCraft
 * order number, responsible people as integer references and the order totals. Nullable members
 * stay null when a value is absent.
 */
using System;

namespace Fennotor.Import.SpeedyCraft.Model
{
    [Serializable]
    public class OrderModel : Fennotor.Import.Data.Model.OrderStandardModel 
    {
        public DateTime? StartDateTime { get; set; }
        public DateTime? EndDateTime { get; set; }
        public string message { get; set; }

        public string Telephone1 { get; set; }
        public string Telephone2 { get; set; }
        public string Sted { get; set; }
        public string Ref1 { get; set; }
        public string Ref2 { get; set; }
        public bool? Completed { get; set; }
        public string Beskrivelse { get; set; }
        public string Jobbeskrivelse { get; set; }
        public int? scOrdreNo { get; set; }
        public DateTime? hiddenfinishdate { get; set; }
        
        public int? manager { get; set; }
        public int? CaseWorker { get; set; }
        public DateTime? ProjectFinishDate { get; set; }
        public int? EmployeeInCharge { get; set; }

        /// <summary>
        /// Totals are nullable single-precision floats, so an absent sum stays null rather than 0.
        /// </summary>
        public float?  totalsum { get; set; }
        public float? mvagrunnlag { get; set; }
        public float? moms { get; set; }
        public float? nettosum { get; set; }
        public float? valutasum { get; set; }
        
        /// <summary>
        /// These two flags are plain bools and default to false when unset, unlike the nullable
        /// Completed.
        /// </summary>
        public bool SkipProjectOnOrderImport { get; set; } 
        public string SpeedyCraftOrdreStatus { get; set; }
        public bool IsMainOrderInSpeedy { get; set; }

    }
}
