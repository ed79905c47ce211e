/*
 * Builds a display entry for an employee whose Fullname puts the last name first and an identifier
 * in parentheses after it.
 */
using System;

namespace Fennotor.SpeedyCraftOrderTab.UI.Main
{
    public class EmployeeItem
    {
        public int EmployeeID { get; set; }
        public string Fullname { get; set; }

        public EmployeeItem(int inEmployeeID, string inLastname)
        {
            EmployeeID = inEmployeeID;
            // With ID 42 and last name L this gives "L (42)".
            Fullname = String.Format("{1} ({0})", inEmployeeID, inLastname);
        }

        public EmployeeItem(int inEmployeeID, string inLastname, string inExt)
        {
            EmployeeID = inEmployeeID;
            // Uses the same layout, but the part in parentheses is the external ID text instead of
            // the numeric ID.
            Fullname = String.Format("{1} ({0})", inExt, inLastname);
        }


    }
}
