/*
 * Extends OrderProductStandardModel with nullable properties: an int job reference, a date, int
 * and float values, and five float header amounts.
 */
using Fennotor.Import.Data.Model;
using Fennotor.Import.Data.UniV3.OrderContracts.Model;
using System;
using Fennotor.Import.Data;


namespace Fennotor.Import.SpeedyCraft.Model
{
	public class OrderProductModel : OrderProductStandardModel
	{
		#region Public Properties

		public int? SC_JobNrRef { get; set; }

		public DateTime? leveringsdato { get; set; }

		public int? rabatt { get; set; }

		public float? InnPris { get; set; }

		/// <summary>
		/// All the header_ values are float?, so null stays distinct from zero.
		/// </summary>
		public float? header_totalsum { get; set; }

		public float? header_mvagrunnlag { get; set; }

		public float? header_moms { get; set; }

		public float? header_nettosum { get; set; }

		public float? header_valutasum { get; set; }

		#endregion
	}
}
