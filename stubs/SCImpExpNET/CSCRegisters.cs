// Working replacement of SpeedyCraft's ImpExp library (not the maker's code): the registers (customers,
// employees, activities, products, suppliers, storages, stock, dimensions, departments, web-store orders).
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace SCImpExpNET
{
    /// <summary>A customer. CustomerIDExt = Uni account number.</summary>
    public class CSCCustomer : CSCBase
    {
        public CSCCustomer(SCStore store) : base(store, "tblCustomer", "CustomerID", "CustomerIDExt") { }

        public int CustomerID => Get<int>("CustomerID");
        public string CustomerIDExt => Get<string>("CustomerIDExt");
        public string CustomerIDText { get => Get<string>("CustomerIDText"); set => Set("CustomerIDText", value); }
        public string CompanyLastname { get => Get<string>("CompanyLastname"); set => Set("CompanyLastname", value); }
        public string ContactFirstname { get => Get<string>("ContactFirstname"); set => Set("ContactFirstname", value); }
        public string OrganizationNumber { get => Get<string>("OrganizationNumber"); set => Set("OrganizationNumber", value); }
        public string Address { get => Get<string>("Address"); set => Set("Address", value); }
        public string Address2 { get => Get<string>("Address2"); set => Set("Address2", value); }
        public string PostalNumber { get => Get<string>("PostalNumber"); set => Set("PostalNumber", value); }
        public string PostalPlace { get => Get<string>("PostalPlace"); set => Set("PostalPlace", value); }
        public string Email { get => Get<string>("Email"); set => Set("Email", value); }
        public string Phone { get => Get<string>("Phone"); set => Set("Phone", value); }
        public string Mobile { get => Get<string>("Mobile"); set => Set("Mobile", value); }
        public string Fax { get => Get<string>("Fax"); set => Set("Fax", value); }
        public string Notes { get => Get<string>("Notes"); set => Set("Notes", value); }
        public bool ShowRecord { get => Get<bool>("ShowRecord"); set => Set("ShowRecord", value); }
        public int UpdateInfoExt { get => Get<int>("UpdateInfoExt"); set => Set("UpdateInfoExt", value); }

        public bool SetCustomerIDExt(string ownIdExt) => SetOwnExt(ownIdExt);

        /// <summary>-10 when an order uses the customer, else removes it (0).</summary>
        public override int Delete() => Referenced("tblAssignment.CustomerID") ?? base.Delete();
    }

    /// <summary>An employee. EmployeeIDExt = Uni employee number; PocketPCID 0 = no mobile device.</summary>
    public class CSCEmployee : CSCBase
    {
        public CSCEmployee(SCStore store) : base(store, "tblEmployee", "EmployeeID", "EmployeeIDExt") { }

        public int EmployeeID => Get<int>("EmployeeID");
        public string Lastname { get => Get<string>("Lastname"); set => Set("Lastname", value); }
        public string Email { get => Get<string>("Email"); set => Set("Email", value); }
        public string Fax { get => Get<string>("Fax"); set => Set("Fax", value); }
        public string Mobile { get => Get<string>("Mobile"); set => Set("Mobile", value); }
        public string Phone { get => Get<string>("Phone"); set => Set("Phone", value); }
        public bool IsOfficeClerk { get => Get<bool>("IsOfficeClerk"); set => Set("IsOfficeClerk", value); }
        public bool ShowRecord { get => Get<bool>("ShowRecord"); set => Set("ShowRecord", value); }

        public bool SetDepartmentIDExt(string departmentIdExt) => SetRef("DepartmentID", "tblDepartment", departmentIdExt);

        /// <summary>
        /// -10 employee in charge of an order, -11 office clerk of an order, -12 registered an order line,
        /// -13 has hours; (-14 order, -15 order item, -16 have no table here) else removes it (0).
        /// </summary>
        public override int Delete() => Referenced("tblAssignment.EmployeeInChargeID", "tblAssignment.OfficeClerkID",
            "tblAssignmentProduct.RegEmployeeID", "tblAssignmentService.EmployeeID") ?? base.Delete();
    }

    /// <summary>An activity (hour type). ServiceIDExt = Uni ActivityID.</summary>
    public class CSCService : CSCBase
    {
        public CSCService(SCStore store) : base(store, "tblService", "ServiceID", "ServiceIDExt") { }

        public int ServiceType { get => Get<int>("ServiceType"); set => Set("ServiceType", value); }
        public string ServiceDescription { get => Get<string>("ServiceDescription"); set => Set("ServiceDescription", value); }
        public bool ShowRecord { get => Get<bool>("ShowRecord"); set => Set("ShowRecord", value); }

        /// <summary>-10 when hours use the activity, else removes it (0).</summary>
        public override int Delete() => Referenced("tblAssignmentService.ServiceID") ?? base.Delete();
    }

    /// <summary>A product. ProductIDExt = Uni item number.</summary>
    public class CSCProduct : CSCBase
    {
        public CSCProduct(SCStore store) : base(store, "tblProduct", "ProductID", "ProductIDExt") { }

        public int ProductID => Get<int>("ProductID");
        public string ProductName { get => Get<string>("ProductName"); set => Set("ProductName", value); }
        public string EANCode { get => Get<string>("EANCode"); set => Set("EANCode", value); }
        public string Unit { get => Get<string>("Unit"); set => Set("Unit", value); }
        public float PriceOut { get => Get<float>("PriceOut"); set => Set("PriceOut", value); }
        /// <summary>The product permits price edits on order lines.</summary>
        public bool ModifyPriceInNet { get => Get<bool>("ModifyPriceInNet"); set => Set("ModifyPriceInNet", value); }
        public bool ShowRecord { get => Get<bool>("ShowRecord"); set => Set("ShowRecord", value); }

        public bool SetCategoryIDExt(string categoryIdExt) => SetRef("CategoryID", "tblCategory", categoryIdExt);
        public bool SetDefaultSupplierIDExt(string supplierIdExt) => SetRef("DefaultSupplierID", "tblSupplier", supplierIdExt);

        /// <summary>-10 order line, -11 purchase-order line, (-12 storage transfer: no table here), -13 stock; else removes it (0).</summary>
        public override int Delete() => Referenced("tblAssignmentProduct.ProductID", "tblOrderItem.ProductID", null, "tblStock.ProductID") ?? base.Delete();
    }

    /// <summary>A product group. CategoryIDExt = Uni group id.</summary>
    public class CSCCategory : CSCBase
    {
        public CSCCategory(SCStore store) : base(store, "tblCategory", "CategoryID", "CategoryIDExt") { }

        public string CategoryName { get => Get<string>("CategoryName"); set => Set("CategoryName", value); }
        public bool ShowRecord { get => Get<bool>("ShowRecord"); set => Set("ShowRecord", value); }

        /// <summary>"0" makes the group top level; otherwise false when no group has that id.</summary>
        public bool SetParentCategoryIDExt(string categoryIdExt) => categoryIdExt == "0" ? SetId("ParentCategoryID", "tblCategory", 0) : SetRef("ParentCategoryID", "tblCategory", categoryIdExt);

        /// <summary>-10 when a product uses the group, else removes it (0).</summary>
        public override int Delete() => Referenced("tblProduct.CategoryID") ?? base.Delete();
    }

    /// <summary>A product–supplier link. ProductSupplierIDExt = Uni VareKreditor.ID.</summary>
    public class CSCProductSupplier : CSCBase
    {
        public CSCProductSupplier(SCStore store) : base(store, "tblProductSupplier", "ProductSupplierID", "ProductSupplierIDExt") { }

        public float PriceIn { get => Get<float>("PriceIn"); set => Set("PriceIn", value); }
        public float PriceInNet { get => Get<float>("PriceInNet"); set => Set("PriceInNet", value); }

        public bool GetProductIDExt(ref string productIdExt) => GetRef("ProductID", "tblProduct", ref productIdExt);
        public bool GetSupplierIDExt(ref string supplierIdExt) => GetRef("SupplierID", "tblSupplier", ref supplierIdExt);

        /// <summary>0 OK, -1 product not found, -2 supplier not found, -3 another link for the pair exists, -9 no current row.</summary>
        public int SetProductAndSupplierIDExt(string productIdExt, string supplierIdExt)
        {
            int product = IdByExt("tblProduct", productIdExt), supplier = IdByExt("tblSupplier", supplierIdExt);
            if (product == 0) return -1;
            if (supplier == 0) return -2;
            if (Current == null) return -9;
            if (Rows(TableName).Any(r => r != Current && (int)r["ProductID"] == product && (int)r["SupplierID"] == supplier)) return -3;
            Set("ProductID", product);
            Set("SupplierID", supplier);
            return 0;
        }
    }

    /// <summary>A supplier. SupplierIDExt = Uni supplier account number.</summary>
    public class CSCSupplier : CSCBase
    {
        public CSCSupplier(SCStore store) : base(store, "tblSupplier", "SupplierID", "SupplierIDExt") { }

        public string SupplierDescription { get => Get<string>("SupplierDescription"); set => Set("SupplierDescription", value); }
        public bool ShowRecord { get => Get<bool>("ShowRecord"); set => Set("ShowRecord", value); }

        /// <summary>-10 when an order line uses the supplier ((-11 purchase order: no table here)), else removes it (0).</summary>
        public override int Delete() => Referenced("tblAssignmentProduct.SupplierID") ?? base.Delete();
    }

    /// <summary>A storage. StorageIDExt = Uni Lager.ID. (Its -10 code, storage transfers, has no table here.)</summary>
    public class CSCStorage : CSCBase
    {
        public CSCStorage(SCStore store) : base(store, "tblStorage", "StorageID", "StorageIDExt") { }

        public int StorageID => Get<int>("StorageID");
        public string StorageDescription { get => Get<string>("StorageDescription"); set => Set("StorageDescription", value); }
        public bool ShowRecord { get => Get<bool>("ShowRecord"); set => Set("ShowRecord", value); }
    }

    /// <summary>The stock of one product in one storage. StockIDExt = Uni VareLager.ID.</summary>
    public class CSCStock : CSCBase
    {
        public CSCStock(SCStore store) : base(store, "tblStock", "StockID", "StockIDExt") { }

        public int ProductID => Get<int>("ProductID");
        public int StorageID => Get<int>("StorageID");
        public float Quantity { get => Get<float>("Quantity"); set => Set("Quantity", value); }

        public bool SetStockIDExt(string ownIdExt) => SetOwnExt(ownIdExt);
        public bool GetProductIDExt(ref string productIdExt) => GetRef("ProductID", "tblProduct", ref productIdExt);
        public bool GetStorageIDExt(ref string storageIdExt) => GetRef("StorageID", "tblStorage", ref storageIdExt);

        /// <summary>A new current stock row (Save adds it): 0 OK, -1 product not found, -2 storage not found, -3 the product already has stock there.</summary>
        public int Add(string stockIdExt, string storageIdExt, string productIdExt)
        {
            int product = IdByExt("tblProduct", productIdExt), storage = IdByExt("tblStorage", storageIdExt);
            if (product == 0) return -1;
            if (storage == 0) return -2;
            if (Rows(TableName).Any(r => (int)r["ProductID"] == product && (int)r["StorageID"] == storage)) return -3;
            Add(stockIdExt);
            Set("ProductID", product);
            Set("StorageID", storage);
            return 0;
        }
    }

    /// <summary>A purchase-order line (read only).</summary>
    public class CSCOrderItem : CSCBase
    {
        public CSCOrderItem(SCStore store) : base(store, "tblOrderItem", "OrderItemID", null) { }

        public float Price => Get<float>("Price");
        public float Discount => Get<float>("Discount");
        public float DeliveredQuantity => Get<float>("DeliveredQuantity");
    }

    /// <summary>A dimension: "DimType{n}" is a type header (PassiveDimension 1), "{type};{number}" a value.</summary>
    public class CSCDimension : CSCBase
    {
        public CSCDimension(SCStore store) : base(store, "tblDimension", "DimensionID", "DimensionIDExt") { }

        public string Description { get => Get<string>("Description"); set => Set("Description", value); }
        public string DimensionIDText { get => Get<string>("DimensionIDText"); set => Set("DimensionIDText", value); }
        public int PassiveDimension { get => Get<int>("PassiveDimension"); set => Set("PassiveDimension", value); }
        public int SubSelectMax { get => Get<int>("SubSelectMax"); set => Set("SubSelectMax", value); }
        public bool UseOnAssignment { get => Get<bool>("UseOnAssignment"); set => Set("UseOnAssignment", value); }
        public bool ShowRecord { get => Get<bool>("ShowRecord"); set => Set("ShowRecord", value); }

        public bool SetParentDimensionIDExt(string dimensionIdExt) => SetRef("ParentDimensionID", "tblDimension", dimensionIdExt);
    }

    /// <summary>A link from a dimension value to a record (LinkTableType 2 = order).</summary>
    public class CSCDimensionLink : CSCBase
    {
        public CSCDimensionLink(SCStore store) : base(store, "tblDimensionLink", "DimensionLinkID", "DimensionLinkIDExt") { }

        public bool SetDimensionIDExt(string dimensionIdExt) => SetRef("DimensionID", "tblDimension", dimensionIdExt);
        public bool GetDimensionIDExt(ref string dimensionIdExt) => GetRef("DimensionID", "tblDimension", ref dimensionIdExt);

        /// <summary>A new current link to the order (Save adds it): 0 OK, -1 LinkTableType not 2, -2 order not found, -3 link id exists.</summary>
        public int Add(string linkIdExt, int linkTableType, string ownerIdExt)
        {
            if (linkTableType != 2) return -1;
            int order = IdByExt("tblAssignment", ownerIdExt);
            if (order == 0) return -2;
            if (RowsByExt(TableName, linkIdExt).Count > 0) return -3;
            Add(linkIdExt);
            Set("LinkTableType", linkTableType);
            Set("LinkTableId", order);
            return 0;
        }
    }

    /// <summary>A department. DepartmentIDExt = Uni dimension number (type 2).</summary>
    public class CSCDepartment : CSCBase
    {
        public CSCDepartment(SCStore store) : base(store, "tblDepartment", "DepartmentID", "DepartmentIDExt") { }

        public string Description { get => Get<string>("Description"); set => Set("Description", value); }
    }

    /// <summary>An order of the web store (OrderID), linked to a Uni sales order number (Spostr).</summary>
    public class CSCEAWebStoreOrder : CSCBase
    {
        public CSCEAWebStoreOrder(SCStore store) : base(store, "tblEAWebStoreOrder", "OrderID", null) { }

        public bool SetSpostr(string transactionNo)
        {
            if (Current == null) return false;
            Set("Spostr", transactionNo ?? "");
            return true;
        }
    }
}
