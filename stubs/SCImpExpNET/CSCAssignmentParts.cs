// Working replacement of SpeedyCraft's ImpExp library (not the maker's code): the records that hang on an
// order (hours, order lines, notes, participants, forms, attachments) and the order lookups.
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;

namespace SCImpExpNET
{
    /// <summary>An hour registration. AssignmentServiceIDExt = Uni TransMain id, "SC…" unconfirmed, "IGN…" ignored.</summary>
    public class CSCAssignmentService : CSCBase
    {
        public CSCAssignmentService(SCStore store) : base(store, "tblAssignmentService", "AssignmentServiceID", "AssignmentServiceIDExt") { }

        public int AssignmentServiceID => Get<int>("AssignmentServiceID");
        public string AssignmentServiceIDExt => Get<string>("AssignmentServiceIDExt");
        public string AssignmentServiceIDText { get => Get<string>("AssignmentServiceIDText"); set => Set("AssignmentServiceIDText", value); }
        public int AssignmentID => Get<int>("AssignmentID");
        public DateTime ServiceDate => Get<DateTime>("ServiceDate");
        /// <summary>"HH:mm".</summary>
        public string ServiceStartTime { get => Get<string>("ServiceStartTime"); set => Set("ServiceStartTime", value); }
        public string ServiceEndTime { get => Get<string>("ServiceEndTime"); set => Set("ServiceEndTime", value); }
        public float Quantity { get => Get<float>("Quantity"); set => Set("Quantity", value); }
        public string ServiceComment { get => Get<string>("ServiceComment"); set => Set("ServiceComment", value); }
        public bool ShowRecord { get => Get<bool>("ShowRecord"); set => Set("ShowRecord", value); }
        public int UpdateInfoExt { get => Get<int>("UpdateInfoExt"); set => Set("UpdateInfoExt", value); }

        public bool SetAssignmentServiceIDExt(string ownIdExt) => SetOwnExt(ownIdExt);
        public bool SetAssignmentIDExt(string assignmentIdExt) => SetRef("AssignmentID", "tblAssignment", assignmentIdExt);
        public bool SetEmployeeIDExt(string employeeIdExt) => SetRef("EmployeeID", "tblEmployee", employeeIdExt);
        public bool SetServiceIDExt(string serviceIdExt) => SetRef("ServiceID", "tblService", serviceIdExt);
        public bool GetAssignmentIDExt(ref string assignmentIdExt) => GetRef("AssignmentID", "tblAssignment", ref assignmentIdExt);
        public bool GetEmployeeIDExt(ref string employeeIdExt) => GetRef("EmployeeID", "tblEmployee", ref employeeIdExt);
        public bool GetServiceIDExt(ref string serviceIdExt) => GetRef("ServiceID", "tblService", ref serviceIdExt);
        public bool GetServiceDateString(ref string value, string format) => GetDateString("ServiceDate", ref value, format);
        public bool SetServiceDateString(string value, string format) => SetDateString("ServiceDate", value, format);

        /// <summary>Shows a row hidden by a pending delete again.</summary>
        public bool DeleteCancel()
        {
            if (Current == null) return false;
            Set("ShowRecord", true);
            return Save();
        }
    }

    /// <summary>An order line. AssignmentProductIDExt = Uni TrackingID.</summary>
    public class CSCAssignmentProduct : CSCBase
    {
        public CSCAssignmentProduct(SCStore store) : base(store, "tblAssignmentProduct", "AssignmentProductID", "AssignmentProductIDExt") { }

        public int AssignmentProductID => Get<int>("AssignmentProductID");
        public string AssignmentProductIDExt => Get<string>("AssignmentProductIDExt");
        public int AssignmentID => Get<int>("AssignmentID");
        public int ProductID => Get<int>("ProductID");
        /// <summary>0 = not from a purchase order.</summary>
        public int OrderItemID => Get<int>("OrderItemID");
        public string ModProductName { get => Get<string>("ModProductName"); set => Set("ModProductName", value); }
        public float Quantity { get => Get<float>("Quantity"); set => Set("Quantity", value); }
        public float ModPriceOut { get => Get<float>("ModPriceOut"); set => Set("ModPriceOut", value); }
        public float ModDiscount { get => Get<float>("ModDiscount"); set => Set("ModDiscount", value); }
        public float ModPriceInNet => Get<float>("ModPriceInNet");
        /// <summary>1 = the price was changed on the line.</summary>
        public int PriceModified { get => Get<int>("PriceModified"); set => Set("PriceModified", value); }
        public DateTime RegDate => Get<DateTime>("RegDate");
        public int UpdateInfoExt { get => Get<int>("UpdateInfoExt"); set => Set("UpdateInfoExt", value); }

        public bool SetAssignmentProductIDExt(string ownIdExt) => SetOwnExt(ownIdExt);
        public bool SetAssignmentIDExt(string assignmentIdExt) => SetRef("AssignmentID", "tblAssignment", assignmentIdExt);
        public bool SetProductIDExt(string productIdExt) => SetRef("ProductID", "tblProduct", productIdExt);
        public bool SetProductID(int productId) => SetId("ProductID", "tblProduct", productId);
        public bool SetStorageIDExt(string storageIdExt) => SetRef("StorageID", "tblStorage", storageIdExt);
        public bool GetAssignmentIDExt(ref string assignmentIdExt) => GetRef("AssignmentID", "tblAssignment", ref assignmentIdExt);
        public bool GetProductIDExt(ref string productIdExt) => GetRef("ProductID", "tblProduct", ref productIdExt);
        public bool GetStorageIDExt(ref string storageIdExt) => GetRef("StorageID", "tblStorage", ref storageIdExt);
    }

    /// <summary>An order note. AssignmentNoteIDExt = Uni Notes.ID.</summary>
    public class CSCAssignmentNote : CSCBase
    {
        public CSCAssignmentNote(SCStore store) : base(store, "tblAssignmentNote", "AssignmentNoteID", "AssignmentNoteIDExt") { }

        public int AssignmentNoteID => Get<int>("AssignmentNoteID");
        public string AssignmentNoteIDExt => Get<string>("AssignmentNoteIDExt");
        public string AssignmentNoteIDText { get => Get<string>("AssignmentNoteIDText"); set => Set("AssignmentNoteIDText", value); }
        public int AssignmentID => Get<int>("AssignmentID");
        public string Note { get => Get<string>("Note"); set => Set("Note", value); }
        public DateTime RegTime => Get<DateTime>("RegTime");
        public long RowVersion => Get<long>("RowVersion");
        public int UpdateInfoExt { get => Get<int>("UpdateInfoExt"); set => Set("UpdateInfoExt", value); }

        public bool SetAssignmentNoteIDExt(string ownIdExt) => SetOwnExt(ownIdExt);
        public bool SetAssignmentIDExt(string assignmentIdExt) => SetRef("AssignmentID", "tblAssignment", assignmentIdExt);
        public bool GetAssignmentIDExt(ref string assignmentIdExt) => GetRef("AssignmentID", "tblAssignment", ref assignmentIdExt);
    }

    /// <summary>An order participant. Autostatus: 0 Tildelt, 1 Synkronisert, ..., 8 Skal fjernes, 9 Ferdig.</summary>
    public class CSCAssignmentParticipant : CSCBase
    {
        public CSCAssignmentParticipant(SCStore store) : base(store, "tblAssignmentParticipant", "AssignmentParticipantID", "AssignmentParticipantIDExt") { }

        public int AssignmentParticipantID => Get<int>("AssignmentParticipantID");
        public string AssignmentParticipantIDText { get => Get<string>("AssignmentParticipantIDText"); set => Set("AssignmentParticipantIDText", value); }
        public int AssignmentID => Get<int>("AssignmentID");
        public int AutoStatus => Get<int>("Autostatus");
        public bool ShowRecord { get => Get<bool>("ShowRecord"); set => Set("ShowRecord", value); }
        public int UpdateInfoExt { get => Get<int>("UpdateInfoExt"); set => Set("UpdateInfoExt", value); }

        public bool GetAssignmentIDExt(ref string assignmentIdExt) => GetRef("AssignmentID", "tblAssignment", ref assignmentIdExt);
        public bool GetEmployeeIDExt(ref string employeeIdExt) => GetRef("EmployeeID", "tblEmployee", ref employeeIdExt);

        /// <summary>
        /// A new participant row (Save adds it): 0 OK, -1 employee has no mobile device, -2 order or
        /// employee not found, -3 more than one employee (or order) with that external id.
        /// </summary>
        public int Add(string ownIdExt, string assignmentIdExt, string employeeIdExt)
        {
            List<DataRow> orders = RowsByExt("tblAssignment", assignmentIdExt), employees = RowsByExt("tblEmployee", employeeIdExt);
            if (orders.Count == 0 || employees.Count == 0) return -2;
            if (orders.Count > 1 || employees.Count > 1) return -3;
            if ((int)employees[0]["PocketPCID"] == 0) return -1;
            Add(ownIdExt);
            Set("AssignmentID", orders[0]["AssignmentID"]);
            Set("EmployeeID", employees[0]["EmployeeID"]);
            Set("Autostatus", (byte)0);
            return 0;
        }

        /// <summary>Marks the participant "Skal fjernes" (Autostatus 8) and saves.</summary>
        public bool ParticipantRemove() => SetStatus(8);

        /// <summary>Puts the participant back to "Tildelt" (Autostatus 0) and saves.</summary>
        public bool ParticipantReactivate() => SetStatus(0);

        private bool SetStatus(byte autostatus)
        {
            if (Current == null || Current.RowState == DataRowState.Detached) return false;
            Set("Autostatus", autostatus);
            Set("ShowRecord", true);
            return Save();
        }
    }

    /// <summary>A filled-in form on an order (OwnerID = AssignmentID; SchemaType 0 = listed forms).</summary>
    public class CSCAssignmentQualityControl : CSCBase
    {
        public CSCAssignmentQualityControl(SCStore store) : base(store, "tblAssignmentQualityControl", "AssignmentQualityControlID", null) { }

        public int AssignmentQualityControlID => Get<int>("AssignmentQualityControlID");
        public string AssignmentQualityControlDescription => Get<string>("AssignmentQualityControlDescription");
        public int OwnerID => Get<int>("OwnerID");
        public int QualityControlID => Get<int>("QualityControlID");
        public DateTime RegTime => Get<DateTime>("RegTime");
        public int UpdateInfoExt { get => Get<int>("UpdateInfoExt"); set => Set("UpdateInfoExt", value); }

        /// <summary>
        /// Rendering a form needs SpeedyCraft's SCAssignmentDocument, which is not here: -1 without a
        /// current form, else -2 (not installed).
        /// </summary>
        public int ExportToFile(string format, string path) => Current == null ? -1 : -2;

        /// <summary>SpeedyCraft's form viewer is not here: -2 (not installed).</summary>
        public int ShowSchema() => -2;
    }

    /// <summary>A form definition.</summary>
    public class CSCQualityControl : CSCBase
    {
        public CSCQualityControl(SCStore store) : base(store, "tblQualityControl", "QualityControlID", null) { }

        public string QualityControlDescription => Get<string>("QualityControlDescription");
    }

    /// <summary>A file on an order (OwnerType 1) or on a form (OwnerType 3); the bytes are kept as base64 in FileData.</summary>
    public class CSCAttachment : CSCBase
    {
        public CSCAttachment(SCStore store) : base(store, "tblAttachment", "AttachmentID", null) { }

        public int AttachmentID => Get<int>("AttachmentID");
        public int AssignmentID => Get<int>("AssignmentID");
        public int OwnerID => Get<int>("OwnerID");
        public int OwnerType => Get<int>("OwnerType");
        public string FileName => Get<string>("FileName");
        public string Description { get => Get<string>("Description"); set => Set("Description", value); }
        public int UpdateInfoExt { get => Get<int>("UpdateInfoExt"); set => Set("UpdateInfoExt", value); }

        public int AddEx(int ownerId, int ownerType, string filePath) => AddEx(ownerId, ownerType, filePath, false);

        /// <summary>
        /// Reads a local file into a new current attachment (Save adds it): 0 OK, -1 error reading,
        /// -2 owner not found, -3 file not found, -4 OwnerType not 1 (order) or 3 (form).
        /// </summary>
        public int AddEx(int ownerId, int ownerType, string filePath, bool unused)
        {
            if (!File.Exists(filePath ?? "")) return -3;
            if (ownerType != 1 && ownerType != 3) return -4;
            DataRow owner = ownerType == 1
                ? Rows("tblAssignment").FirstOrDefault(r => (int)r["AssignmentID"] == ownerId)
                : Rows("tblAssignmentQualityControl").FirstOrDefault(r => (int)r["AssignmentQualityControlID"] == ownerId);
            if (owner == null) return -2;
            string data;
            try { data = Convert.ToBase64String(File.ReadAllBytes(filePath)); }
            catch (Exception) { return -1; }
            Add("");
            Set("OwnerType", ownerType);
            Set("OwnerID", ownerId);
            Set("AssignmentID", ownerType == 1 ? ownerId : owner["OwnerID"]);
            Set("FileName", Path.GetFileName(filePath));
            Set("FileData", data);
            Set("IsOnServer", true);
            return 0;
        }

        /// <summary>Writes the stored file to a local path.</summary>
        public bool ExportFile(string path)
        {
            try
            {
                File.WriteAllBytes(path, Convert.FromBase64String(Get<string>("FileData")));
                return true;
            }
            catch (Exception) { return false; }
        }

        /// <summary>SpeedyCraft's attachment viewer is not here: -2 (not installed).</summary>
        public int ShowAttachment() => -2;
    }

    /// <summary>Order status lookup.</summary>
    public class CSCAssignmentStatus : CSCBase
    {
        public CSCAssignmentStatus(SCStore store) : base(store, "tblAssignmentStatus", "AssignmentStatusID", null) { }

        public int AssignmentStatusID => Get<int>("AssignmentStatusID");
        public string Description => Get<string>("Description");
        public bool AssignmentComplete => Get<bool>("AssignmentComplete");
    }

    /// <summary>Order priority lookup.</summary>
    public class CSCAssignmentPriority : CSCBase
    {
        public CSCAssignmentPriority(SCStore store) : base(store, "tblAssignmentPriority", "AssignmentPriorityID", null) { }

        public int AssignmentPriorityID => Get<int>("AssignmentPriorityID");
        public string Description => Get<string>("Description");
    }

    /// <summary>Order type lookup (AssignmentTypeIDExt = Uni dimension value).</summary>
    public class CSCAssignmentType : CSCBase
    {
        public CSCAssignmentType(SCStore store) : base(store, "tblAssignmentType", "AssignmentTypeID", "AssignmentTypeIDExt") { }

        public int AssignmentTypeID => Get<int>("AssignmentTypeID");
        public string Description => Get<string>("Description");
    }
}
