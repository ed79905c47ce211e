/*
 * Serializable phone entry: the Phone string plus nullable int fields, so absent values stay null
 * rather than zero.
 */
using System;

namespace Fennotor.Import.SpeedyCraft.Model
{
    [Serializable]
	public class PhoneModel
	{
		#region Public Properties

		public int? id { get; set; }

		public int? standard { get; set; }

        public string Phone { get; set; }

        public int? Status { get; set; }

        public int? phonetype { get; set; }
        #endregion
    }
}
