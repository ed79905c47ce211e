// Working replacement of SpeedyCraft's ImpExp library (not the maker's code): orders (tblAssignment).
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace SCImpExpNET
{
    /// <summary>An order. AssignmentIDExt (and AssignmentIDText) hold the Uni order number.</summary>
    public class CSCAssignment : CSCBase
    {
        private const string Participants = "tblAssignmentParticipant";
        private DataRow[] participants = new DataRow[0];
        private int participantPosition;
        private readonly List<Action> pendingParticipants = new List<Action>();

        public CSCAssignment(SCStore store) : base(store, "tblAssignment", "AssignmentID", "AssignmentIDExt") { }

        public int AssignmentID => Get<int>("AssignmentID");
        public string AssignmentIDExt => Get<string>("AssignmentIDExt");
        public int ParentAssignmentID => Get<int>("ParentAssignmentID");
        public int CustomerID => Get<int>("CustomerID");
        public int DepartmentID => Get<int>("DepartmentID");
        public int OfficeClerkID => Get<int>("OfficeClerkID");
        public int EmployeeInChargeID => Get<int>("EmployeeInChargeID");
        public int AssignmentStatusID => Get<int>("AssignmentStatusID");
        public int AssignmentPriorityID => Get<int>("AssignmentPriorityID");
        public int AssignmentTypeID => Get<int>("AssignmentTypeID");
        public string Description { get => Get<string>("Description"); set => Set("Description", value); }
        public string InvoiceComment { get => Get<string>("InvoiceComment"); set => Set("InvoiceComment", value); }
        public string JobDescription { get => Get<string>("JobDescription"); set => Set("JobDescription", value); }
        public string Location { get => Get<string>("Location"); set => Set("Location", value); }
        public string OurReferenceCode { get => Get<string>("OurReferenceCode"); set => Set("OurReferenceCode", value); }
        public string Reference { get => Get<string>("Reference"); set => Set("Reference", value); }
        public string Email { get => Get<string>("Email"); set => Set("Email", value); }
        public string Phone { get => Get<string>("Phone"); set => Set("Phone", value); }
        public string Mobile { get => Get<string>("Mobile"); set => Set("Mobile", value); }
        public string Contact { get => Get<string>("Contact"); set => Set("Contact", value); }
        public string SiteName { get => Get<string>("SiteName"); set => Set("SiteName", value); }
        public string SiteAddress { get => Get<string>("SiteAddress"); set => Set("SiteAddress", value); }
        public string SitePostalNumber { get => Get<string>("SitePostalNumber"); set => Set("SitePostalNumber", value); }
        public string SitePostalPlace { get => Get<string>("SitePostalPlace"); set => Set("SitePostalPlace", value); }
        public DateTime AssignmentDate { get => Get<DateTime>("AssignmentDate"); set => Set("AssignmentDate", value); }
        public DateTime FromDate { get => Get<DateTime>("FromDate"); set => Set("FromDate", value); }
        public DateTime ToDate { get => Get<DateTime>("ToDate"); set => Set("ToDate", value); }
        public DateTime AssignmentCompleteTime => Get<DateTime>("AssignmentCompleteTime");
        public float TimeEstimate { get => Get<float>("TimeEstimate"); set => Set("TimeEstimate", value); }
        public double GPSPositionLat => Get<double>("GPSPositionLat");
        public double GPSPositionLon => Get<double>("GPSPositionLon");
        public int UpdateInfoExt { get => Get<int>("UpdateInfoExt"); set => Set("UpdateInfoExt", value); }

        /// <summary>The "completed" flag; completing stamps AssignmentCompleteTime, reopening clears it.</summary>
        public bool AssignmentComplete
        {
            get => Get<bool>("AssignmentComplete");
            set
            {
                if (value && !AssignmentComplete) Set("AssignmentCompleteTime", DateTime.Now);
                if (!value) Set("AssignmentCompleteTime", DateTime.MinValue);
                Set("AssignmentComplete", value);
            }
        }

        /// <summary>Sets the order's own external id (the Uni order number) and AssignmentIDText.</summary>
        public bool SetAssignmentIDExt(string assignmentIdExt) => SetOwnExt(assignmentIdExt);
        public bool SetCustomerIDExt(string customerIdExt) => SetRef("CustomerID", "tblCustomer", customerIdExt);
        public bool SetDepartmentIDExt(string departmentIdExt) => SetRef("DepartmentID", "tblDepartment", departmentIdExt);
        public bool SetAssignmentTypeIDExt(string typeIdExt) => SetRef("AssignmentTypeID", "tblAssignmentType", typeIdExt);
        public bool SetOfficeClerkIDExt(string employeeIdExt) => SetRef("OfficeClerkID", "tblEmployee", employeeIdExt);
        public bool SetEmployeeInChargeIDExt(string employeeIdExt) => SetRef("EmployeeInChargeID", "tblEmployee", employeeIdExt);
        public bool SetAssignmentStatusID(int id) => SetId("AssignmentStatusID", "tblAssignmentStatus", id);
        public bool SetAssignmentPriorityID(int id) => SetId("AssignmentPriorityID", "tblAssignmentPriority", id);
        public bool SetAssignmentTypeID(int id) => SetId("AssignmentTypeID", "tblAssignmentType", id);
        public bool SetOfficeClerkID(int employeeId) => SetId("OfficeClerkID", "tblEmployee", employeeId);
        /// <summary>0 clears the employee in charge.</summary>
        public bool SetEmployeeInChargeID(int employeeId) => SetId("EmployeeInChargeID", "tblEmployee", employeeId);

        public bool GetCustomerIDExt(ref string customerIdExt) => GetRef("CustomerID", "tblCustomer", ref customerIdExt);
        public bool GetDepartmentIDExt(ref string departmentIdExt) => GetRef("DepartmentID", "tblDepartment", ref departmentIdExt);
        public bool GetAssignmentTypeIDExt(ref string typeIdExt) => GetRef("AssignmentTypeID", "tblAssignmentType", ref typeIdExt);
        public bool GetOfficeClerkIDExt(ref string employeeIdExt) => GetRef("OfficeClerkID", "tblEmployee", ref employeeIdExt);
        public bool GetEmployeeInChargeIDExt(ref string employeeIdExt) => GetRef("EmployeeInChargeID", "tblEmployee", ref employeeIdExt);
        /// <summary>The parent order's external id; "" for a top-level order.</summary>
        public bool GetParentAssignmentIDExt(ref string assignmentIdExt) => GetRef("ParentAssignmentID", "tblAssignment", ref assignmentIdExt);

        public bool GetFromDateString(ref string value, string format) => GetDateString("FromDate", ref value, format);
        public bool GetToDateString(ref string value, string format) => GetDateString("ToDate", ref value, format);
        public bool SetFromDateString(string value, string format) => SetDateString("FromDate", value, format);
        public bool SetToDateString(string value, string format) => SetDateString("ToDate", value, format);

        /// <summary>SpeedyCraft's document window can't be shown here: -2 (SCAssignmentDocument not installed).</summary>
        public int DocumentMenu() => -2;

        /// <summary>Saves the order and the participant changes made since the last Save.</summary>
        public override bool Save()
        {
            if (Current == null) return false;
            pendingParticipants.ForEach(a => a());
            pendingParticipants.Clear();
            return base.Save();
        }

        /// <summary>
        /// Makes the employee (SC EmployeeID) a participant, status 0 "Tildelt", at the next Save (a removed
        /// or hidden participant comes back; an active one stays as it is):
        /// 0 OK, -1 no mobile device (PocketPCID 0), -2 no such employee, -4 no current order.
        /// </summary>
        public int ParticipantAdd(int employeeId)
        {
            if (Current == null) return -4;
            DataRow employee = Rows("tblEmployee").FirstOrDefault(r => (int)r["EmployeeID"] == employeeId);
            if (employee == null) return -2;
            if ((int)employee["PocketPCID"] == 0) return -1;
            int assignmentId = AssignmentID;
            pendingParticipants.Add(() =>
            {
                DataRow p = Participant(assignmentId, employeeId, false);
                if (p == null)
                {
                    DataTable table = Store.Table(Participants);
                    p = table.NewRow();
                    p["AssignmentParticipantID"] = NextId(table, "AssignmentParticipantID");
                    p["AssignmentID"] = assignmentId;
                    p["EmployeeID"] = employeeId;
                    table.Rows.Add(p);
                }
                else if ((bool)p["ShowRecord"] && (byte)p["Autostatus"] != 8)
                    return; // already an active participant
                p["Autostatus"] = (byte)0;
                p["ShowRecord"] = true;
            });
            return 0;
        }

        /// <summary>Removes the employee (SC EmployeeID) from the order at the next Save; codes as the string form.</summary>
        public int ParticipantRemove(int employeeId)
        {
            DataRow employee = Rows("tblEmployee").FirstOrDefault(r => (int)r["EmployeeID"] == employeeId);
            return employee == null ? -2 : RemoveParticipant(employee, false);
        }

        /// <summary>
        /// Removes the employee with that external id from the order at once: 0 OK, 1 not a participant,
        /// -1 no mobile device, -2 no such employee, -3 more than one employee with that id.
        /// </summary>
        public int ParticipantRemove(string employeeIdExt)
        {
            List<DataRow> employees = RowsByExt("tblEmployee", employeeIdExt);
            if (employees.Count == 0) return -2;
            if (employees.Count > 1) return -3;
            return RemoveParticipant(employees[0], true);
        }

        /// <summary>A participant still at 0 (not on a device yet) is deleted; others get Autostatus 8 "Skal fjernes".</summary>
        private int RemoveParticipant(DataRow employee, bool now)
        {
            if (Current == null) return -4;
            if ((int)employee["PocketPCID"] == 0) return -1;
            DataRow p = Participant(AssignmentID, (int)employee["EmployeeID"], true);
            if (p == null) return 1;
            Action remove = () =>
            {
                if ((byte)p["Autostatus"] == 0) p.Delete();
                else p["Autostatus"] = (byte)8;
            };
            if (!now)
                pendingParticipants.Add(remove);
            else
            {
                remove();
                Store.Save();
            }
            return 0;
        }

        private DataRow Participant(int assignmentId, int employeeId, bool visibleOnly)
        {
            return Rows(Participants).FirstOrDefault(r => (int)r["AssignmentID"] == assignmentId && (int)r["EmployeeID"] == employeeId
                && (!visibleOnly || (bool)r["ShowRecord"]));
        }

        /// <summary>First visible participant of the current order: its employee's external id.</summary>
        public bool ParticipantGetFirst(ref string employeeIdExt)
        {
            int id = AssignmentID;
            participants = Rows(Participants).Where(r => (int)r["AssignmentID"] == id && (bool)r["ShowRecord"]).ToArray();
            participantPosition = -1;
            return ParticipantGetNext(ref employeeIdExt);
        }

        public bool ParticipantGetNext(ref string employeeIdExt)
        {
            if (++participantPosition >= participants.Length)
                return false;
            employeeIdExt = ExtById("tblEmployee", (int)participants[participantPosition]["EmployeeID"]);
            return true;
        }
    }
}
