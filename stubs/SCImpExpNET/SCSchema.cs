// Working replacement of SpeedyCraft's ImpExp library (not the maker's code): the columns of each
// table of the store. The first column of a table is its internal id (Setup: its key).
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCImpExpNET
{
    public static class SCSchema
    {
        private static readonly Dictionary<string, string> tables = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            // name: column:type, ... (s = String, i = Int32, b = Boolean, d = DateTime, f = Single, l = Int64, y = Byte, x = Double)
            ["tblAssignment"] = "AssignmentID:i AssignmentIDExt:s AssignmentIDText:s ParentAssignmentID:i CustomerID:i OfficeClerkID:i EmployeeInChargeID:i DepartmentID:i AssignmentStatusID:i AssignmentPriorityID:i AssignmentTypeID:i Description:s InvoiceComment:s JobDescription:s Location:s OurReferenceCode:s Reference:s Email:s Phone:s Mobile:s Contact:s SiteName:s SiteAddress:s SitePostalNumber:s SitePostalPlace:s AssignmentDate:d FromDate:d ToDate:d AssignmentCompleteTime:d AssignmentComplete:b TimeEstimate:f GPSPositionLat:x GPSPositionLon:x UpdateInfoExt:i ShowRecord:b RowVersion:l",
            ["tblAssignmentParticipant"] = "AssignmentParticipantID:i AssignmentParticipantIDExt:s AssignmentParticipantIDText:s AssignmentID:i EmployeeID:i Autostatus:y UpdateInfoExt:i ShowRecord:b",
            ["tblAssignmentService"] = "AssignmentServiceID:i AssignmentServiceIDExt:s AssignmentServiceIDText:s AssignmentID:i EmployeeID:i ServiceID:i RegEmployeeID:i ServiceDate:d ServiceStartTime:s ServiceEndTime:s Quantity:f ServiceComment:s UpdateInfoExt:i ShowRecord:b",
            ["tblAssignmentProduct"] = "AssignmentProductID:i AssignmentProductIDExt:s AssignmentID:i ProductID:i StorageID:i SupplierID:i OrderItemID:i RegEmployeeID:i ModProductName:s Quantity:f ModPriceOut:f ModDiscount:f ModPriceInNet:f PriceModified:i RegDate:d UpdateInfoExt:i ShowRecord:b",
            ["tblAssignmentNote"] = "AssignmentNoteID:i AssignmentNoteIDExt:s AssignmentNoteIDText:s AssignmentID:i Note:s RegTime:d UpdateInfoExt:i ShowRecord:b RowVersion:l",
            ["tblAssignmentQualityControl"] = "AssignmentQualityControlID:i OwnerID:i QualityControlID:i SchemaType:i AssignmentQualityControlDescription:s RegTime:d UpdateInfoExt:i ShowRecord:b",
            ["tblQualityControl"] = "QualityControlID:i QualityControlDescription:s",
            // FileData: the file's bytes as base64.
            ["tblAttachment"] = "AttachmentID:i OwnerType:i OwnerID:i AssignmentID:i FileName:s Description:s IsOnServer:b FileData:s RegTime:d UpdateInfoExt:i ShowRecord:b",
            ["tblAssignmentStatus"] = "AssignmentStatusID:i Description:s AssignmentComplete:b ShowRecord:b",
            ["tblAssignmentPriority"] = "AssignmentPriorityID:i Description:s ShowRecord:b",
            ["tblAssignmentType"] = "AssignmentTypeID:i AssignmentTypeIDExt:s Description:s ShowRecord:b",
            ["tblCustomer"] = "CustomerID:i CustomerIDExt:s CustomerIDText:s CompanyLastname:s OrganizationNumber:s Notes:s Email:s Address:s Address2:s PostalNumber:s PostalPlace:s Phone:s Mobile:s Fax:s ContactFirstname:s UpdateInfoExt:i ShowRecord:b",
            ["tblEmployee"] = "EmployeeID:i EmployeeIDExt:s Lastname:s Firstname:s Email:s Fax:s Mobile:s Phone:s IsOfficeClerk:b DepartmentID:i PocketPCID:i PocketPCIDName:s ShowRecord:b",
            ["tblService"] = "ServiceID:i ServiceIDExt:s ServiceType:i ServiceDescription:s ShowRecord:b",
            ["tblProduct"] = "ProductID:i ProductIDExt:s EANCode:s ProductName:s Unit:s PriceOut:f ModifyPriceInNet:b CategoryID:i DefaultSupplierID:i ShowRecord:b",
            ["tblCategory"] = "CategoryID:i CategoryIDExt:s CategoryName:s ParentCategoryID:i ShowRecord:b",
            ["tblProductSupplier"] = "ProductSupplierID:i ProductSupplierIDExt:s ProductID:i SupplierID:i PriceInNet:f PriceIn:f",
            ["tblSupplier"] = "SupplierID:i SupplierIDExt:s SupplierDescription:s ShowRecord:b",
            ["tblStorage"] = "StorageID:i StorageIDExt:s StorageDescription:s ShowRecord:b",
            ["tblStock"] = "StockID:i StockIDExt:s StorageID:i ProductID:i Quantity:f",
            ["tblOrderItem"] = "OrderItemID:i ProductID:i Price:f Discount:f DeliveredQuantity:f",
            ["tblDimension"] = "DimensionID:i DimensionIDExt:s DimensionIDText:s Description:s PassiveDimension:i SubSelectMax:i UseOnAssignment:b ParentDimensionID:i ShowRecord:b",
            ["tblDimensionLink"] = "DimensionLinkID:i DimensionLinkIDExt:s LinkTableType:i LinkTableId:i DimensionID:i",
            ["tblDepartment"] = "DepartmentID:i DepartmentIDExt:s Description:s",
            ["tblSchedule"] = "ScheduleID:i ScheduleIDExt:s AssignmentID:i EmployeeID:i StartTime:d EndTime:d",
            ["tblEAWebStoreOrder"] = "OrderID:i Spostr:s",
            // Not SpeedyCraft tables: setup values, web-store XML taken by DoImport, and the answers of CSCGeneric
            // (ResultTable names another table of the store that holds the answer's rows).
            ["Setup"] = "Key:s Value:s",
            ["WebStoreImport"] = "WebStoreImportID:i Xml:s ImportTime:d",
            ["GenericAnswer"] = "GenericAnswerID:i Fragment:s ResultTable:s",
        };

        private static readonly Dictionary<char, Type> types = new Dictionary<char, Type>
        {
            ['s'] = typeof(string), ['i'] = typeof(int), ['b'] = typeof(bool), ['d'] = typeof(DateTime),
            ['f'] = typeof(float), ['l'] = typeof(long), ['y'] = typeof(byte), ['x'] = typeof(double),
        };

        public static IEnumerable<KeyValuePair<string, Type>> Columns(string table)
        {
            string spec;
            if (!tables.TryGetValue(table, out spec))
                throw new ArgumentException("Unknown SpeedyCraft table " + table);
            return spec.Split(' ').Select(c => new KeyValuePair<string, Type>(c.Split(':')[0], types[c.Split(':')[1][0]]));
        }
    }
}
