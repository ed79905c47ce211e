// Working replacement of SpeedyCraft's ImpExp library (not the maker's code): the root object, its
// factories, the setup values, the web-store XML import and the answers of CSCGeneric.
using System;
using System.Data;
using System.Linq;
using System.Xml.Linq;

namespace SCImpExpNET
{
    /// <summary>Registry types of the sync's registry history (t..SpeedycraftRegistryHistory.TypeRef).</summary>
    public enum CSCRegistryHistItemType
    {
        regTypeActivity = 1,
        regTypeEmployee = 3,
        regTypeAssignmentService = 11,
        regTypeCustomer = 12,
    }

    public class CSCImpExpNET
    {
        private string importXml;

        public CSCImpExpNET(SCStore store) { Store = store; }
        public SCStore Store { get; }

        public CSCAssignment CreateAssignmentObject() { return new CSCAssignment(Store); }
        public CSCAssignmentNote CreateAssignmentNoteObject() { return new CSCAssignmentNote(Store); }
        public CSCAssignmentParticipant CreateAssignmentParticipantObject() { return new CSCAssignmentParticipant(Store); }
        public CSCAssignmentPriority CreateAssignmentPriorityObject() { return new CSCAssignmentPriority(Store); }
        public CSCAssignmentProduct CreateAssignmentProductObject() { return new CSCAssignmentProduct(Store); }
        public CSCAssignmentQualityControl CreateAssignmentQualityControlObject() { return new CSCAssignmentQualityControl(Store); }
        public CSCAssignmentService CreateAssignmentServiceObject() { return new CSCAssignmentService(Store); }
        public CSCAssignmentStatus CreateAssignmentStatusObject() { return new CSCAssignmentStatus(Store); }
        public CSCAssignmentType CreateAssignmentTypeObject() { return new CSCAssignmentType(Store); }
        public CSCAttachment CreateAttachmentObject() { return new CSCAttachment(Store); }
        public CSCCategory CreateCategoryObject() { return new CSCCategory(Store); }
        public CSCCustomer CreateCustomerObject() { return new CSCCustomer(Store); }
        public CSCDepartment CreateDepartmentObject() { return new CSCDepartment(Store); }
        public CSCDimensionLink CreateDimensionLinkObject() { return new CSCDimensionLink(Store); }
        public CSCDimension CreateDimensionObject() { return new CSCDimension(Store); }
        /// <summary>(sic: the vendor's name has a double o.)</summary>
        public CSCEAWebStoreOrder CreateEAWebStooreOrderObject() { return new CSCEAWebStoreOrder(Store); }
        public CSCEmployee CreateEmployeeObject() { return new CSCEmployee(Store); }
        public CSCGeneric CreateGenericObject() { return new CSCGeneric(Store); }
        public CSCOrderItem CreateOrderItemObject() { return new CSCOrderItem(Store); }
        public CSCProduct CreateProductObject() { return new CSCProduct(Store); }
        public CSCProductSupplier CreateProductSupplierObject() { return new CSCProductSupplier(Store); }
        public CSCQualityControl CreateQualityControlObject() { return new CSCQualityControl(Store); }
        public CSCSchedule CreateScheduleObject() { return new CSCSchedule(Store); }
        public CSCService CreateServiceObject() { return new CSCService(Store); }
        public CSCStock CreateStockObject() { return new CSCStock(Store); }
        public CSCStorage CreateStorageObject() { return new CSCStorage(Store); }
        public CSCSupplier CreateSupplierObject() { return new CSCSupplier(Store); }

        /// <summary>The value of a setup key (table Setup); "" when the key is missing.</summary>
        public string GetSetupValue(string key)
        {
            return Store.Table("Setup").Rows.Cast<DataRow>().FirstOrDefault(r => string.Equals(r["Key"] as string, key, StringComparison.OrdinalIgnoreCase))?["Value"] as string ?? "";
        }

        /// <summary>Sets a setup key and saves the store at once.</summary>
        public bool SetSetupValue(string key, string value)
        {
            DataTable setup = Store.Table("Setup");
            DataRow row = setup.Rows.Cast<DataRow>().FirstOrDefault(r => string.Equals(r["Key"] as string, key, StringComparison.OrdinalIgnoreCase));
            if (row == null)
                row = setup.Rows.Add(key ?? "", "");
            row["Value"] = value ?? "";
            Store.Save();
            return true;
        }

        /// <summary>
        /// Takes the order lines of the web store as XML (format of SpeedyCraftWebStoreLib, not known here);
        /// false when it is empty or not XML.
        /// </summary>
        public bool ImportXMLString(string xml)
        {
            importXml = null;
            try { XDocument.Parse(xml ?? ""); }
            catch (Exception) { return false; }
            importXml = xml;
            return true;
        }

        /// <summary>
        /// Plain stand-in for the web-store import: the XML given to ImportXMLString is kept as it is in
        /// table WebStoreImport (nothing is taken apart). False when no XML was given.
        /// </summary>
        public bool DoImport()
        {
            if (importXml == null) return false;
            DataTable imports = Store.Table("WebStoreImport");
            imports.Rows.Add(imports.Rows.Count == 0 ? 1 : imports.Rows.Cast<DataRow>().Max(r => (int)r[0]) + 1, importXml, DateTime.Now);
            importXml = null;
            Store.Save();
            return true;
        }

        /// <summary>
        /// Keeps an answer for CSCGeneric.Open: SQL that holds fragment gets a copy of rows. The rows are
        /// stored as table GenericResult{n} of the store file.
        /// </summary>
        public void AddAnswer(string fragment, DataTable rows)
        {
            DataTable answers = Store.Table("GenericAnswer");
            int id = answers.Rows.Count == 0 ? 1 : answers.Rows.Cast<DataRow>().Max(r => (int)r["GenericAnswerID"]) + 1;
            string name = "GenericResult" + id;
            while (Store.Data.Tables.Contains(name)) name += "_";
            DataTable copy = (rows ?? new DataTable()).Copy();
            copy.TableName = name;
            Store.Data.Tables.Add(copy);
            answers.Rows.Add(id, fragment ?? "", name);
            Store.Save();
        }
    }
}
