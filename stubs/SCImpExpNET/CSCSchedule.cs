// Working replacement of SpeedyCraft's ImpExp library (not the maker's code): scheduler entries (tblSchedule).
using System;

namespace SCImpExpNET
{
    public class CSCSchedule : CSCBase
    {
        public CSCSchedule(SCStore store) : base(store, "tblSchedule", "ScheduleID", "ScheduleIDExt") { }

        public DateTime StartTime { get => Get<DateTime>("StartTime"); set => Set("StartTime", value); }
        public DateTime EndTime { get => Get<DateTime>("EndTime"); set => Set("EndTime", value); }

        /// <summary>Links the entry to the order with that external id; false when there is none.</summary>
        public bool SetAssignmentIDExt(string assignmentIdExt) => SetRef("AssignmentID", "tblAssignment", assignmentIdExt);

        /// <summary>Links the entry to the employee with that external id; false when there is none.</summary>
        public bool SetEmployeeIDExt(string employeeIdExt) => SetRef("EmployeeID", "tblEmployee", employeeIdExt);
    }
}
