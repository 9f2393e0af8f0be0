/*
 * Records a sample action in the audit table. Insert_AuditData opens a fresh DBManager, fills
 * eleven stored-procedure parameters and runs sp_tbAuditData once. It then closes and disposes the
 * manager. The enums supply the integer codes passed as ActionCategory and ActionComment.
 */
using System;
using System.Data;

// ------------------PURPOSE------------------------------
//AUDIT TRAIL OF THE SAMPLE ACTIONS
// -------------------------------------------------------
public class clsFunction
{
    public enum eActionCategory
    {
        EditSample = 1
    }

    /// <summary>
    /// The tests look up audit rows with ActionComment 1 after a successful save and ActionComment
    /// 2 after a save that updates no item.
    /// </summary>
    public enum eActionComment
    {
        SampleUpdated = 1,
        NotAdded = 2
    }

    /// <summary>
    /// Writes one audit row through sp_tbAuditData (flag 1).
    /// </summary>
    public void Insert_AuditData(int UserId, string ActionDate, int ActionCategory, int SampleId, string Reason, int ActionComment, string Status)
    {
        AccessDB dbobj = new AccessDB();
        dbobj.dbManager.Open();
        // The count must cover indexes 0 to 10, which are all filled below. A smaller count throws
        // at the first index past it.
        dbobj.dbManager.CreateParameters(11);
        dbobj.dbManager.AddParameters(0, "@flag", 1, ParameterDirection.Input);
        dbobj.dbManager.AddParameters(1, "@UserID", UserId, ParameterDirection.Input);
        dbobj.dbManager.AddParameters(2, "@ActionDate", ActionDate, ParameterDirection.Input);
        dbobj.dbManager.AddParameters(3, "@ActionCategory", ActionCategory, ParameterDirection.Input);
        dbobj.dbManager.AddParameters(4, "@SampleID", SampleId, ParameterDirection.Input);
        dbobj.dbManager.AddParameters(5, "@Reason", Reason, ParameterDirection.Input);
        dbobj.dbManager.AddParameters(6, "@ActionComment", ActionComment, ParameterDirection.Input);
        dbobj.dbManager.AddParameters(7, "@Status", Status, ParameterDirection.Input);
        // These three are outputs: the 0 and the placeholder text are only the values sent in, and
        // the size of 150 leaves room for returned text.
        dbobj.dbManager.AddParameters(8, "@ResultId", 0, ParameterDirection.Output);
        dbobj.dbManager.AddParameters(9, "@OutParaID", "inoutparam", ParameterDirection.Output, 150);
        dbobj.dbManager.AddParameters(10, "@OutParaTable", "inoutparam", ParameterDirection.Output, 150);
        dbobj.dbManager.ExecuteNonQuery(CommandType.StoredProcedure, "sp_tbAuditData");
        // Dispose after Close also releases the command and connection objects.
        dbobj.dbManager.Close();
        dbobj.dbManager.Dispose();
    }
}
