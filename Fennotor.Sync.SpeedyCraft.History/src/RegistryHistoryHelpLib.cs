using System;
using System.Collections.Generic;
using Fennotor.Interop.UniV3.UserConnections;

namespace Fennotor.Sync.SpeedyCraft.History
{
    /// <summary>
    /// The values are bit flags, so SetDownloadedAt | SetUploadedAt (6) stamps both columns. None
    /// (0) only stamps LastEdit.
    /// </summary>
    [Flags]
    public enum UpdateRegistryHistoryOptions
    {
        None = 0,
        SetDownloadedAt = 2,
        SetUploadedAt = 4,

        // The names the sync handlers use. What each stamps follows its readers: the upload handlers
        // skip a row whose DownloadedAt is at or after its Uni edit time (it came from SpeedyCraft),
        // and the order upload treats a project whose Dimension row has no UploadedAt as not sent.
        /// <summary>Order sent to SpeedyCraft.</summary>
        FORCE_UPDATE_UPLOADED_AT = SetUploadedAt,
        /// <summary>Dimension sent; the order upload reads its UploadedAt as "project exported".</summary>
        SP_DimensionEditDateTime = SetUploadedAt,
        SP_DepartmentEditDateTime = SetUploadedAt,
        /// <summary>Customer sent: stamps DownloadedAt, as the customer upload says ("Update downloadedAt").</summary>
        SP_CustomerEditDateTime = SetDownloadedAt,
        All = SetDownloadedAt | SetUploadedAt,
        SendTo_SCIsTrue = SetUploadedAt,
        AddUpdateSpeedyOrderNr = SetUploadedAt,
        SC2UNO_Download = SetDownloadedAt,
        SC2UNO_Update = SetUploadedAt,
        /// <summary>
        /// The import handlers' names: a record that came from SpeedyCraft stamps DownloadedAt, so the
        /// upload handlers don't send it back; the confirmed hour download does the same for the hour
        /// upload.
        /// </summary>
        UpdateIfNotBlank = SetDownloadedAt,
        DoNotShowRegisterWindow = SetDownloadedAt,
        ProcessedOKReferenceReplaced = SetDownloadedAt,
        OverwriteOutboundSyncStatus = SetDownloadedAt,
        Default = SetDownloadedAt
    }
    
    /// <summary>
    /// Each method clears ErrorMessage first. After a call it holds only that call's error, or ""
    /// if there was none.
    /// </summary>
    public class RegistryHistoryHelpLib
    {
        public IUniClientConnection Connection { get; set; }
        public string ErrorMessage = "";
        private const string HistoryTableName = "t..SpeedyCraftRegistryHistory";

        public RegistryHistoryHelpLib(IUniClientConnection connection)
        {
            ErrorMessage = "";
            Connection = connection;
        }

        /// <summary>
        /// Update an existing registry history item or insert it, if it doesn't exist.
        /// The insert/update is set to the current date & time.
        /// </summary>
        public string UpdateOrInsertRegistryHistoryItem(string inIdRef, int inRegistryHistoryTypeRef, string inStatus, string inStatusDescription = "", UpdateRegistryHistoryOptions options = UpdateRegistryHistoryOptions.None)
        {
            ErrorMessage = "";
            var idref = inIdRef.Trim();
            var status = inStatus.Trim();
            var statusDescr = inStatusDescription.Trim();

            try
            {
                // Dictionary to hold column names and their corresponding values
                Dictionary<string, object> columns = new Dictionary<string, object>
                {
                    { "LastEdit", "GETUTCDATE()" }
                };

                // Conditionally add DownloadedAt and UploadedAt based on the options provided
                if ((options & UpdateRegistryHistoryOptions.SetDownloadedAt) == UpdateRegistryHistoryOptions.SetDownloadedAt)
                {
                    columns.Add("DownloadedAt", "GETUTCDATE()");
                }
                if ((options & UpdateRegistryHistoryOptions.SetUploadedAt) == UpdateRegistryHistoryOptions.SetUploadedAt)
                {
                    columns.Add("UploadedAt", "GETUTCDATE()");
                }

                // Construct the SQL statement
                List<string> columnAssignments = new List<string>();
                foreach (var kvp in columns)
                {
                    columnAssignments.Add($"{kvp.Key} = {kvp.Value}");
                }

                // The values in columns are SQL text, not parameters, so GETUTCDATE() is run by
                // the server and every stamped column in one call gets the server's UTC time. Keys
                // and values come from the same dictionary, so the column list and the VALUES list
                // stay in the same order.
                string sql = $@"
DECLARE @ID INT;
SET @ID = (SELECT TOP 1 ID FROM {HistoryTableName} WHERE IDRef = @1 AND TypeRef = @2);

IF @ID IS NULL
BEGIN
    SET @ID = (SELECT ISNULL(MAX(ID), 0) + 1 FROM {HistoryTableName});

    INSERT INTO {HistoryTableName} (ID, IDRef, TypeRef, Status, StatusDescription, {string.Join(",", columns.Keys)})
    VALUES (@ID, @1, @2, @3, @4, {string.Join(",", columns.Values)});
END
ELSE
BEGIN
    UPDATE {HistoryTableName}
    SET IDref = @1, TypeRef = @2, Status = @3, StatusDescription = @4, {string.Join(",", columnAssignments)}
    WHERE ID = @ID;
END
";

                // The arguments fill @1 to @4 in order: idref, inRegistryHistoryTypeRef, status,
                // statusDescr. A result of -1 counts as failure and gives an empty string; an
                // exception sets ErrorMessage and also gives an empty string.
                if (Connection.Execute(sql, idref, inRegistryHistoryTypeRef, status, statusDescr) == -1)
                {
                    return string.Empty;
                }
                return idref;

            }
            catch (Exception e)
            {
                ErrorMessage = e.Message;
            }
            return string.Empty;
        }
        

        /// <summary>
        /// Returns the number of rows deleted as a string. Zero means no row matched. "-1" means an
        /// exception, with ErrorMessage set.
        /// </summary>
        public string DeleteRegistryHistoryItem(string inIdRef, int inRegistryHistoryTypeRef)
        {
            ErrorMessage = "";
            var idref = inIdRef.Trim();
        
            try
            {
                var sql = $"DELETE FROM {HistoryTableName} WHERE IDRef = @1 AND TypeRef = @2;";
                var sc = Connection.Execute(sql,idref,inRegistryHistoryTypeRef);
                // A negative count from Execute is reported through ErrorMessage, and the count is
                // still returned.
                if (sc < 0)
                {
                    ErrorMessage = "Delete operation failed.";
                }
                return sc.ToString();
            }
            catch (Exception ex)
            {
                ErrorMessage = ex.Message;
            }
            return "-1";
        }
        
        public string UpdateOrInsertRegistryHistoryItem2(string inIdRef, string inIdRef2, int inRegistryHistoryTypeRef, string inStatus, string inStatusDescription = "", UpdateRegistryHistoryOptions options = UpdateRegistryHistoryOptions.None)
        {
            ErrorMessage = "";
            var idref = inIdRef.Trim();
            var idref2 = inIdRef2.Trim();
            var status = inStatus.Trim();
            var statusDescr = inStatusDescription.Trim();
        
            try
            {
                // Dictionary to hold column names and their corresponding values
                Dictionary<string, object> columns = new Dictionary<string, object>
                {
                    { "LastEdit", "GETUTCDATE()" }
                };

                // Conditionally add DownloadedAt and UploadedAt based on the options provided
                if ((options & UpdateRegistryHistoryOptions.SetDownloadedAt) == UpdateRegistryHistoryOptions.SetDownloadedAt)
                {
                    columns.Add("DownloadedAt", "GETUTCDATE()");
                }
                if ((options & UpdateRegistryHistoryOptions.SetUploadedAt) == UpdateRegistryHistoryOptions.SetUploadedAt)
                {
                    columns.Add("UploadedAt", "GETUTCDATE()");
                }

                // Construct the SQL statement
                List<string> columnAssignments = new List<string>();
                foreach (var kvp in columns)
                {
                    columnAssignments.Add($"{kvp.Key} = {kvp.Value}");
                }

                // The lookup matches all three keys, IDRef (@1), IDRef2 (@2) and TypeRef (@3), as
                // DeleteRegistryHistoryItem2 does: one row per pair.
                string sql = $@"
DECLARE @ID INT;
SET @ID = (SELECT TOP 1 ID FROM {HistoryTableName} WHERE IDRef = @1 AND IDRef2 = @2 AND TypeRef = @3);

IF @ID IS NULL
BEGIN
    SET @ID = (SELECT ISNULL(MAX(ID), 0) + 1 FROM {HistoryTableName})
    INSERT INTO {HistoryTableName} (ID, IDRef, IDRef2, TypeRef, Status, StatusDescription, {string.Join(",", columns.Keys)})
    VALUES (@ID, @1, @2, @3, @4, @5, {string.Join(",", columns.Values)});
END
ELSE
BEGIN
    UPDATE {HistoryTableName}
    SET IDref = @1, IDRef2 = @2, TypeRef = @3, Status = @4, StatusDescription = @5, {string.Join(",", columnAssignments)}
    WHERE ID = @ID;
END
";

                // The arguments fill @1 to @5 in order: idref, idref2, inRegistryHistoryTypeRef,
                // status, statusDescr.
                if (Connection.Execute(sql, idref, idref2, inRegistryHistoryTypeRef, status, statusDescr) == -1)
                {
                    return string.Empty;
                }
                return idref;
        
            }
            catch (Exception e)
            {
                ErrorMessage = e.Message;
            }
            return string.Empty;
        }

        /// <summary>
        /// Deletes only rows where all three keys match, so rows for the same IdRef with a
        /// different IdRef2 are kept. The return values are the same as for
        /// DeleteRegistryHistoryItem.
        /// </summary>
        public string DeleteRegistryHistoryItem2(string inIdRef, string inIdRef2, int inRegistryHistoryTypeRef)
        {
            
                ErrorMessage = string.Empty;
                var idref = inIdRef.Trim();
                var idref2 = inIdRef2.Trim();

                try
                {
                    var sql = $@"DELETE FROM {HistoryTableName} WHERE IDRef = @1 AND IDRef2 = @2 AND TypeRef = @3 ";

                    var sc = Connection.Execute(sql, idref, idref2, inRegistryHistoryTypeRef);

                    if (sc < 0)
                    {
                        ErrorMessage = "Delete operation failed.";
                        return sc.ToString();
                    }
                    return sc.ToString();
                }
                catch (Exception ex)
                {
                    ErrorMessage = ex.Message;
                }
                return "-1";
            
        }
    }
}
