using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Data.SqlClient;
using System.Configuration;
using System.Web.Configuration;
using System.Web.UI.HtmlControls;
using System.Collections;
using System.Data;
using System.Drawing;

// ------------------PURPOSE------------------------------
//EDIT,SAVE,UPDATE THE ITEM
// -------------------------------------------------------
public partial class MasterForms_frmSampleDetails : System.Web.UI.Page
{
    /// <summary>
    /// One data access object is shared by every method. Each stored procedure call resets its
    /// parameter list with CreateParameters, fills indexes from zero upward with AddParameters, and
    /// reads outputs back by the same indexes, so no call may start while another one, including a
    /// DataReader loop, is still using dbManager.
    /// </summary>
    AccessDB dbobj = new AccessDB();
    ArrayList arrTestCategory = new ArrayList();
    ArrayList arrTestType = new ArrayList();
    /// <summary>
    /// Holds the category root node of every tree built by addTestCatCheckBox, in the order the
    /// categories were queried; btneditItem_Click walks it to find which categories, types and
    /// parameters were left checked. FillParaList can add test type nodes here as well.
    /// </summary>
    ArrayList arrParaList = new ArrayList();
    /// <summary>
    /// One TreeView per test category, in build order. GetItemDetails, BindDefaultPara and
    /// ddleditGrade_SelectedIndexChanged take Nodes[0] of each as the category node, which holds
    /// because addTestCatCheckBox gives every tree its category as the first root.
    /// </summary>
    ArrayList arrTreeView = new ArrayList();
    /// <summary>
    /// Reassigned for each category in addTestCatCheckBox and FillTestCategory, so after those
    /// loops it refers to the most recently built tree. Methods that walk arrTreeView declare a
    /// local with the same name that hides this field.
    /// </summary>
    TreeView trv = new TreeView();
    Hashtable htb = new Hashtable();
    Hashtable htbtypenode = new Hashtable();
    /// <summary>
    /// Maps a parameter ID, as a string, to the test type node that first listed it; because of the
    /// Contains checks, a parameter ID met again under another type keeps its first mapping.
    /// </summary>
    Hashtable htbpara = new Hashtable();
    /// <summary>
    /// Receives the old parameter list from Session when ddleditGrade_SelectedIndexChanged refuses
    /// a grade change.
    /// </summary>
    DataTable dtoldPara = new DataTable();
    DataTable dtItem;
    /// <summary>
    /// Set in Page_PreInit and left at 0 when the query value is missing or empty. Page fields are
    /// recreated for each request, so it is read again on every postback; fnUpdateSamplePara writes
    /// nothing when it is 0.
    /// </summary>
    int ItemID;
    CheckBox chk = new CheckBox();
    CheckBox ChkTestType = new CheckBox();
    CheckBoxList chklist = new CheckBoxList();
    CheckBoxList chkTestTypelist = new CheckBoxList();
    /// <summary>
    /// Rows of parameters to keep, built by btneditItem_Click. fnupdateItem and fnUpdateSamplePara
    /// read it, so both may run only after that handler has created it in the same request.
    /// </summary>
    DataTable dt;
    /// <summary>
    /// Rows of parameters to drop, with the same four columns as dt; fnUpdateSamplePara handles all
    /// of them before any row of dt.
    /// </summary>
    DataTable dtRemovePara;

    /// <summary>
    /// Runs before controls are loaded, so ItemID is already known when Page_Load builds the trees.
    /// </summary>
    protected void Page_PreInit(object sender, EventArgs e)
    {
        // Convert.ToString turns a missing key into an empty string, which skips the block; a
        // value that is present but not numeric makes Convert.ToInt32 throw FormatException.
        if (Convert.ToString(Request.QueryString["ItemID"]) != "")
        {

            ItemID = Convert.ToInt32(Request.QueryString["ItemID"]);
            // BindDefaultPara reads the item ID from this hidden field rather than from ItemID, so
            // it must be filled here.
            hdnitemid.Value = ItemID.ToString();
        }
    }

    protected void Page_Init(object sender, EventArgs e)
    {

    }
    /// <summary>
    /// The trees and quantity text boxes are created in code, so addTestCatCheckBox runs on first
    /// loads and on postbacks alike; the controls must exist again with the same IDs for ASP.NET to
    /// restore their view state, posted checks and posted text before event handlers read them.
    /// </summary>
    protected void Page_Load(object sender, EventArgs e)
    {

        if (!Page.IsPostBack)
        {
            // On the first request this runs before BindSpecimen and GetItemDetails, so
            // ddlSpcimenn and ddleditGrade are still empty: the specimen branch inside is skipped
            // and BindDefaultPara finds no selected grade, leaving the fresh trees whole.
            addTestCatCheckBox();
            // Values left in Session by a previously opened item are cleared; GetItemDetails sets
            // OldParaList and SpecimenPara again only when the stored item calls for them.
            Session["OldParaList"] = null;
            Session["OldParaList2"] = null;
            Session["SpecimenPara"] = null;
            // SpecID is later filled by txteditSpecification_TextChanged and SampleStatus by
            // fnupdateItem.
            ViewState["SpecID"] = "";
            ViewState["SampleStatus"] = "";
            ViewState["EditItemButtonClick"] = "false";
            // The specimen list must be filled before GetItemDetails selects the stored SpecimenID
            // in it.
            BindSpecimen(2);
            // Relies on the trees, quantity boxes and arrTreeView entries that addTestCatCheckBox
            // has just created.
            GetItemDetails(ItemID);
        }
        else
        {
            // On a postback the grade and specimen lists already hold their restored selections
            // here, so the rebuild can apply the specimen lookup and BindDefaultPara pruning to
            // them.
            addTestCatCheckBox();
        }

    }

    /// <summary>
    /// Returns the stored quantity for one test type of the item in two calls: sp_tbSampleTest with
    /// flag 3 yields a TestID through the output at index 10 when the output at index 9 reads "1",
    /// and only a nonzero TestID leads to sp_tbSampleTestType with flag 4, whose scalar is the
    /// quantity. When no TestID comes back the result is 0.
    /// </summary>
    protected int getQuantity(int ItemID, int testtypeid)
    {
        int TestID, Quantity = 0;
        TestID = 0;
        dbobj.dbManager.Open();
        dbobj.dbManager.CreateParameters(12);
        dbobj.dbManager.AddParameters(0, "@flag", 3, ParameterDirection.Input);
        dbobj.dbManager.AddParameters(1, "@TestID", 0, ParameterDirection.Input);
        dbobj.dbManager.AddParameters(2, "@TestedDate", DateTime.Now, ParameterDirection.Input);
        dbobj.dbManager.AddParameters(3, "@ItemID", ItemID, ParameterDirection.Input);
        dbobj.dbManager.AddParameters(4, "@Result", "", ParameterDirection.Input);
        dbobj.dbManager.AddParameters(5, "@Remark", "", ParameterDirection.Input);
        dbobj.dbManager.AddParameters(6, "@Assignedto", 0, ParameterDirection.Input);
        dbobj.dbManager.AddParameters(7, "@AssignedDate", DateTime.Now, ParameterDirection.Input);
        dbobj.dbManager.AddParameters(8, "@Department", "0", ParameterDirection.Input);
        dbobj.dbManager.AddParameters(9, "@ResultId", 0, ParameterDirection.Output);
        dbobj.dbManager.AddParameters(10, "@OutParaID", "inoutparam", ParameterDirection.Output, 150);
        dbobj.dbManager.AddParameters(11, "@OutParaTable", "inoutparam", ParameterDirection.Output, 150);
        dbobj.dbManager.ExecuteNonQuery(CommandType.StoredProcedure, "sp_tbSampleTest");
        // Both outputs are read after ExecuteNonQuery and before Close. An empty index 10 leaves
        // TestID at 0 and skips the second call.
        if (dbobj.dbManager.Parameters[9].Value.ToString().Trim() == "1" && dbobj.dbManager.Parameters[10].Value.ToString().Trim() != "")
        {
            TestID = Convert.ToInt32(dbobj.dbManager.Parameters[10].Value.ToString().Trim());
        }
        dbobj.dbManager.Close();
        if (TestID != 0)
        {
            dbobj.dbManager.Open();
            dbobj.dbManager.CreateParameters(7);
            dbobj.dbManager.AddParameters(0, "@flag", 4, ParameterDirection.Input);
            dbobj.dbManager.AddParameters(1, "@TestID", TestID, ParameterDirection.Input);
            dbobj.dbManager.AddParameters(2, "@TestTypeID", testtypeid, ParameterDirection.Input);
            dbobj.dbManager.AddParameters(3, "@Quantity", 0, ParameterDirection.Input);
            dbobj.dbManager.AddParameters(4, "@ResultId", 0, ParameterDirection.Output);
            dbobj.dbManager.AddParameters(5, "@OutParaID", "inoutparam", ParameterDirection.Output, 150);
            dbobj.dbManager.AddParameters(6, "@OutParaTable", "inoutparam", ParameterDirection.Output, 150);
            // Convert.ToInt32 turns a null scalar into 0 but throws FormatException for text that
            // is not a number.
            Quantity = Convert.ToInt32(dbobj.dbManager.ExecuteScalar(CommandType.StoredProcedure, "sp_tbSampleTestType"));
            dbobj.dbManager.Close();
        }
        return Quantity;

    }

    /// <summary>
    /// Adds one checkable node per row, taking column 0 as Value and column 1 as Text. Each row
    /// also needs an Int32 childnodecount column: the direct cast throws for DBNull or another
    /// numeric type. Nodes that report children are marked PopulateOnDemand, so their children are
    /// requested when the node is expanded.
    /// </summary>
    private void PopulateNodes(DataTable dt, TreeNodeCollection nodes)
    {
        foreach (DataRow dr in dt.Rows)
        {
            TreeNode tn = new TreeNode();
            tn.Text = dr[1].ToString();
            tn.Value = dr[0].ToString();
            nodes.Add(tn);
            tn.ShowCheckBox = true; 
            tn.PopulateOnDemand = ((int)(dr["childnodecount"]) > 0);

        }
    }

    /// <summary>
    /// Fills trees built by FillTestCategory when a node is expanded. Only root nodes, at depth 0,
    /// are filled, and FillParaList uses the node's Value as its TestTypeID filter.
    /// </summary>
    private void trv_TreeNodePopulate(object sender, TreeNodeEventArgs e)
    {
        int depth = e.Node.Depth;
        if (depth == 0)
        {
            FillParaList(e.Node);
        }
    }

    /// <summary>
    /// Walks the string one character at a time, treating any character equal to its upper-case
    /// form, such as a capital, a digit or a symbol, as a capital. Every branch appends the
    /// character itself and the middle term of the concatenation adds nothing, so the result has
    /// the same characters as the input: "ChemicalTest" yields "ChemicalTest". IsCapital only
    /// decides which of the two lower-case branches appends the character.
    /// </summary>
    private string BreakCamelCase(String CamelString)
    {
        string FinalString = string.Empty;
        bool IsCapital = true;
        for (int index = 0; index < CamelString.Length; index++)
        {
            if (CamelString.Substring(index, 1) == CamelString.Substring(index, 1).ToUpper())
            {
                FinalString = FinalString + CamelString.Substring(index, 1);
                IsCapital = false;
            }
            else
            {
                if (!IsCapital)
                {
                    FinalString = FinalString + ((FinalString == null) ? "" : "") + CamelString.Substring(index, 1);
                    IsCapital = true;
                }
                else
                {
                    FinalString = FinalString + CamelString.Substring(index, 1);
                }
            }
        }
        return FinalString;
    }

    /// <summary>
    /// Builds the whole selection area in divtree: one TreeView per test category, with the
    /// category as root, its test types as children and each type's parameters as grandchildren,
    /// plus a Quantity text box per category. Every node is checkable and expanded. Each category
    /// costs one query for its types, and each type adds up to two getQuantity calls, one parameter
    /// query, up to two specimen calls and one category quantity call. When categories exist it
    /// ends with BindDefaultPara, which may prune the fresh trees.
    /// </summary>
    private void addTestCatCheckBox()
    {
        // Cleared together with divtree's controls so that a second call in the same request
        // rebuilds the trees instead of adding duplicates.
        arrTreeView.Clear();
        // Holds the category quantity returned for the latest test type; it decides whether the
        // category's box is locked.
        int Quantity = 0;
        divtree.Controls.Clear();
        HtmlTable tbl = new HtmlTable();
        HtmlTable tbltestcattype = new HtmlTable();
        HtmlTable tblTestCategory = new HtmlTable();
        HtmlTable tblTestType = new HtmlTable();
        tbl.Width = "100%";
        tbltestcattype.Width = "80%";
     
         // Category list with flag 6. With no table or no rows, divtree and arrTreeView stay empty
         // and BindDefaultPara is not called.
         System.Data.DataSet ds1 = new DataSet();
            dbobj.dbManager.Open();
            dbobj.dbManager.CreateParameters(8);
            dbobj.dbManager.AddParameters(0, "@flag", 6, ParameterDirection.Input);
            dbobj.dbManager.AddParameters(1, "@TestCatId", 0, ParameterDirection.Input);
            dbobj.dbManager.AddParameters(2, "@TestCatNm", "temp", ParameterDirection.Input);
            dbobj.dbManager.AddParameters(3, "@TestCatDescription", 0, ParameterDirection.Input);
            dbobj.dbManager.AddParameters(4, "@Quantity", 0, ParameterDirection.Input);
            dbobj.dbManager.AddParameters(5, "@ResultId", "inoutparam", ParameterDirection.Output, 150);
            dbobj.dbManager.AddParameters(6, "@OutParaID", "inoutparam", ParameterDirection.Output, 150);
            dbobj.dbManager.AddParameters(7, "@OutParaTable", "inoutparam", ParameterDirection.Output, 150);
            ds1 = dbobj.dbManager.ExecuteDataSet(CommandType.StoredProcedure, "sp_tbTestCategory");
            dbobj.dbManager.Close();
            dbobj.dbManager.Dispose();
            if (ds1.Tables.Count != 0)
            {
                if (ds1.Tables[0].Rows.Count > 0)
                {
                    
                    //row2 testcategory
                    HtmlTableRow tr2 = new HtmlTableRow();
                    //row3 holds the panel of each test category
                    HtmlTableRow tr3 = new HtmlTableRow();


                    // The two shared rows created before this loop receive every category: tr2 one
                    // empty cell per category and tr3 one cell per category panel, so all
                    // categories sit side by side in a single table row.
                    foreach (System.Data.DataRow rdstestcat in ds1.Tables[0].Rows)
                    {
                        TreeNodeEx trvnode = new TreeNodeEx();
                        TreeNode catnode = new TreeNode();

                        HtmlTable tbldtl = new HtmlTable();
                        HtmlTableRow tr4 = new HtmlTableRow();
                        HtmlTableCell tdl = new HtmlTableCell();
                        HtmlTableCell tdr = new HtmlTableCell();
                        tdl.Align = "Left";
                        tdr.Align = "Left";
                        tdl.Width = "35%";
                        tdr.Width = "65%";
                        tbldtl.Width = "80%";


                        HtmlTableCell tdInner2 = new HtmlTableCell();
                        HtmlTableCell tdInner3 = new HtmlTableCell();

                        string testcatnm = Convert.ToString(rdstestcat["TestCatNm"]);
                        // TestCatID is parsed as Int16, so an ID above 32767 makes Convert.ToInt16
                        // throw OverflowException.
                        int testcatid = Convert.ToInt16(Convert.ToString(rdstestcat["TestCatID"]));
                        //null row
                        tdInner2.Align = "left";
                        // The empty cell gives each category its own column in the first row.
                        tr2.Controls.Add(tdInner2);
                        

                        HtmlTable tblInner = new HtmlTable();
                        HtmlTableRow trInner = new HtmlTableRow();
                        HtmlTableCell tdTestCategoryInner = new HtmlTableCell();

                        Panel pnlcat = new Panel();
                        pnlcat.Width = 230;


                        TextBox txtcatqty = new TextBox();//textbox for quantity
                        txtcatqty.Width = 80;
                       

                        // A new tree per category. Its ID, "trv" plus TestCatID, must be the same
                        // on every request so that a postback's checks are restored into the tree
                        // of the same category.
                        trv = new TreeView();
                        trv.Nodes.Clear();
                        trv.ForeColor = System.Drawing.Color.White;
                        trv.ID = "trv" + rdstestcat["TestCatID"].ToString();
                        // Clicks inside the tree are also sent to a browser script function named
                        // OnCheckBoxCheckChanged.
                        trv.Attributes.Add("onclick", "OnCheckBoxCheckChanged(event);");

                        catnode.Text = rdstestcat["TestCatNm"].ToString();
                        catnode.Value = rdstestcat["TestCatID"].ToString();
                        // The box ID is "txt", the category name without spaces passed through
                        // BreakCamelCase, "_" and the category ID; a category "Chemical Test" with
                        // ID 2 gives "txtChemicalTest_2". GetItemDetails and fnUpdateSamplePara
                        // find boxes by IDs of this form and split them on '_', taking the second
                        // part as the category ID, so that part must be the ID.
                        txtcatqty.ID = "txt" + BreakCamelCase(catnode.Text.Replace(" ", "")) + "_" + catnode.Value;
                        // The tdl_ and tdr_ IDs let other methods find and hide a category's label
                        // cell and box cell from its ID alone.
                        tdl.ID = "tdl_" + catnode.Value;
                        tdr.ID = "tdr_" + catnode.Value;
                        catnode.ShowCheckBox = true;
                        // SelectExpand together with Expand shows every level open without an
                        // expand click.
                        catnode.SelectAction = TreeNodeSelectAction.SelectExpand;
                        catnode.Expand();
                        trv.Style.Add("text-align", "left");
                        // Test types of this category with flag 9. Tables[0] is read directly, so
                        // the procedure has to return a table even when the category has no types.
                        dbobj.dbManager.Open();
                        dbobj.dbManager.CreateParameters(10);
                        dbobj.dbManager.AddParameters(0, "@flag", 9, ParameterDirection.Input);
                        dbobj.dbManager.AddParameters(1, "@TestTypeId", 0, ParameterDirection.Input);
                        dbobj.dbManager.AddParameters(2, "@TestCatID", Convert.ToInt32(catnode.Value), ParameterDirection.Input);
                        dbobj.dbManager.AddParameters(3, "@TestTypeNm", "temp", ParameterDirection.Input);
                        dbobj.dbManager.AddParameters(4, "@TestTypeDescription", 0, ParameterDirection.Input);
                        dbobj.dbManager.AddParameters(5, "@Observation", 0, ParameterDirection.Input);
                        dbobj.dbManager.AddParameters(6, "@Remark", 0, ParameterDirection.Input);
                        dbobj.dbManager.AddParameters(7, "@ResultId", "inoutparam", ParameterDirection.Output, 150);
                        dbobj.dbManager.AddParameters(8, "@OutParaID", "inoutparam", ParameterDirection.Output, 150);
                        dbobj.dbManager.AddParameters(9, "@OutParaTable", "inoutparam", ParameterDirection.Output, 150);
                        DataSet ds = dbobj.dbManager.ExecuteDataSet(CommandType.StoredProcedure, "sp_tbTestTypeMaster");
                        dbobj.dbManager.Close();
                        dbobj.dbManager.Dispose();
                        // A category without test types never reaches the layout code inside the
                        // type loop, so its panel, box and tree are not placed in divtree,
                        // although the tree still goes into arrTreeView and the node into
                        // arrParaList. FindControl then returns null for its tdl_ and tdr_ cells,
                        // and the methods that hide cells test for that null.
                        if (ds.Tables[0].Rows.Count > 0)
                        {
                            foreach (System.Data.DataRow typedr in ds.Tables[0].Rows)
                            {
                                TreeNode typenode = new TreeNode();
                                typenode.Text = typedr["TestTypeNm"].ToString();
                                typenode.Value = typedr["TestTypeID"].ToString();
                                typenode.ShowCheckBox = true;
                                typenode.SelectAction = TreeNodeSelectAction.SelectExpand;
                                typenode.Expand();

                                // The quantity box is filled from the first test type of the
                                // category that has a stored quantity. Later types keep that value
                                // even if their stored quantity differs.
                                if (txtcatqty.Text == "" || txtcatqty.Text == "0")
                                {
                                    // getQuantity makes its own pair of calls on dbManager with
                                    // the page-level ItemID, and it finishes before the parameter
                                    // query below opens dbManager again.
                                    txtcatqty.Text = getQuantity(ItemID, Convert.ToInt32(typenode.Value)).ToString();
                                }

                                //for parameters
                                dbobj.dbManager.Open();
                                // Parameters of this test type, flag 8 with the type ID; they
                                // become the leaves of the type node.
                                dbobj.dbManager.CreateParameters(12);
                                dbobj.dbManager.AddParameters(0, "@flag", 8, ParameterDirection.Input);
                                dbobj.dbManager.AddParameters(1, "@ParaID", "0", ParameterDirection.Input);
                                dbobj.dbManager.AddParameters(2, "@ParaNm", "", ParameterDirection.Input);
                                  dbobj.dbManager.AddParameters(3, "@ParaNomenclature", "", ParameterDirection.Input);
                                  dbobj.dbManager.AddParameters(4, "@ParaDescription", "", ParameterDirection.Input);
                                dbobj.dbManager.AddParameters(5, "@TestTypeID", Convert.ToInt32(typenode.Value), ParameterDirection.Input);
                                dbobj.dbManager.AddParameters(6, "@Unit", "", ParameterDirection.Input);
                                dbobj.dbManager.AddParameters(7, "@ParaDataType", "", ParameterDirection.Input);

                                dbobj.dbManager.AddParameters(8, "@SetAsDefault", "0", ParameterDirection.Input);
                                dbobj.dbManager.AddParameters(9, "@ResultId", "inoutparam", ParameterDirection.Output, 150);
                                dbobj.dbManager.AddParameters(10, "@OutParaID", "inoutparam", ParameterDirection.Output, 150);
                                dbobj.dbManager.AddParameters(11, "@OutParaTable", "inoutparam", ParameterDirection.Output, 150);
                                DataSet ds2 = dbobj.dbManager.ExecuteDataSet(CommandType.StoredProcedure, "sp_tbTestParaMaster");
                                // ds3 starts empty and is filled either by the specimen procedure
                                // or by the fallback query below.
                                DataSet ds3 = new DataSet();
                                dbobj.dbManager.Close();
                                dbobj.dbManager.Dispose();

                                //to check specimen is selected or not
                                if (ddlSpcimenn.SelectedIndex > 0)
                                {
                                    // Together with the SelectedIndex test above, this skips the
                                    // "Select" entry that BindSpecimen puts at index 0; on the
                                    // first request the list is still empty, SelectedIndex is -1
                                    // and the fallback query runs instead.
                                    if (ddlSpcimenn.SelectedValue != "Select")
                                    {
                                        dbobj.dbManager.Open();
                                        dbobj.dbManager.CreateParameters(9);
                                        dbobj.dbManager.AddParameters(0, "@flag", 7, ParameterDirection.Input);
                                        dbobj.dbManager.AddParameters(1, "@SpecimenId", Convert.ToInt32(ddlSpcimenn.SelectedValue), ParameterDirection.Input);
                                        dbobj.dbManager.AddParameters(2, "@SpecimenNm", "temp", ParameterDirection.Input);
                                        dbobj.dbManager.AddParameters(3, "@SpecimenDesc", "", ParameterDirection.Input);
                                        dbobj.dbManager.AddParameters(4, "@TestType", 0, ParameterDirection.Input);
                                        dbobj.dbManager.AddParameters(5, "@InputType", "", ParameterDirection.Input);
                                        dbobj.dbManager.AddParameters(6, "@ResultId", "inoutparam", ParameterDirection.Output, 2);
                                        dbobj.dbManager.AddParameters(7, "@OutParaID", "inoutparam", ParameterDirection.Output, 2);
                                        dbobj.dbManager.AddParameters(8, "@OutParaTable", "inoutparam", ParameterDirection.Output, 150);
                                        // The specimen's input type comes back as a scalar;
                                        // Convert.ToString turns a null result into an empty
                                        // string, which skips the second call.
                                        string InputType = Convert.ToString(dbobj.dbManager.ExecuteScalar(CommandType.StoredProcedure, "sp_tbSpecimenMaster"));
                                        dbobj.dbManager.Close();
                                        dbobj.dbManager.Dispose();
                                        if (InputType != "")
                                        {

                                            // With an input type, flag 8 returns the specimen
                                            // parameters for this test type.
                                            dbobj.dbManager.Open();
                                            dbobj.dbManager.CreateParameters(9);
                                            dbobj.dbManager.AddParameters(0, "@flag", 8, ParameterDirection.Input);
                                            dbobj.dbManager.AddParameters(1, "@SpecimenId", Convert.ToInt32(ddlSpcimenn.SelectedValue), ParameterDirection.Input);
                                            dbobj.dbManager.AddParameters(2, "@SpecimenNm", "temp", ParameterDirection.Input);
                                            dbobj.dbManager.AddParameters(3, "@SpecimenDesc", "", ParameterDirection.Input);
                                            dbobj.dbManager.AddParameters(4, "@TestType", Convert.ToInt32(typenode.Value), ParameterDirection.Input);
                                            dbobj.dbManager.AddParameters(5, "@InputType", InputType, ParameterDirection.Input);
                                            dbobj.dbManager.AddParameters(6, "@ResultId", "inoutparam", ParameterDirection.Output, 2);
                                            dbobj.dbManager.AddParameters(7, "@OutParaID", "inoutparam", ParameterDirection.Output, 2);
                                            dbobj.dbManager.AddParameters(8, "@OutParaTable", "inoutparam", ParameterDirection.Output, 150);
                                            ds3 = dbobj.dbManager.ExecuteDataSet(CommandType.StoredProcedure, "sp_tbSpecimenMaster");
                                            // Each test type overwrites the Session entry, so
                                            // after the loops it holds the result of the last type
                                            // for which this call ran; btneditItem_Click reads it
                                            // later.
                                            Session["SpecimenPara"] = ds3;
                                            dbobj.dbManager.Close();
                                            dbobj.dbManager.Dispose();

                                        }
                                    }
                                }
                                else
                                {
                                    // Without a selected specimen, the parameters of this type
                                    // that appear in tbSpecimenPara are read through GetDataSet
                                    // with the type ID passed as a SQL parameter; this result is
                                    // not put into Session.
                                    ds3 = GetDataSet("select distinct(ParaID),ParaNm from tbTestParaMaster pm inner join tbSpecimenPara sm on pm.ParaID=sm.SpecimenPara where pm.Deleted=0 and TestTypeID=@TestTypeID", new SqlParameter("@TestTypeID", typenode.Value));
                                }

                                // Each parameter row becomes a checkable leaf under the test type.
                                // Leaves are not populated on demand because they never get
                                // children.
                                foreach (DataRow dr in ds2.Tables[0].Rows)
                                {
                                    TreeNode chnode = new TreeNode();
                                    chnode.Text = dr["ParaNm"].ToString();
                                    chnode.Value = dr["ParaID"].ToString();
                                    chnode.PopulateOnDemand = false;
                                    chnode.ShowCheckBox = true;
                                    chnode.Expand();
                                    if (!typenode.ChildNodes.Contains(chnode))
                                    {
                                        chnode.SelectAction = TreeNodeSelectAction.SelectExpand;
                                        typenode.ChildNodes.Add(chnode);
                                    }
                                    // Only the first type that lists a parameter is recorded in
                                    // htbpara.
                                    if (!htbpara.Contains(chnode.Value))
                                    {
                                        htbpara.Add(chnode.Value, typenode);
                                    }
                                }
                                // The type node joins the category only after its leaves are
                                // attached, so the category receives the finished subtree.
                                catnode.ChildNodes.Add(typenode);

                                //quantity setting of the test category
                                dbobj.dbManager.Open();
                                // Category quantity with flag 7. Its inputs depend only on
                                // testcatid, so every type of the same category asks the same
                                // question.
                                dbobj.dbManager.CreateParameters(8);
                                dbobj.dbManager.AddParameters(0, "@flag", 7, ParameterDirection.Input);
                                dbobj.dbManager.AddParameters(1, "@TestCatId", testcatid, ParameterDirection.Input);
                                dbobj.dbManager.AddParameters(2, "@TestCatNm", "temp", ParameterDirection.Input);
                                dbobj.dbManager.AddParameters(3, "@TestCatDescription", 0, ParameterDirection.Input);
                                dbobj.dbManager.AddParameters(4, "@Quantity", 0, ParameterDirection.Input);
                                dbobj.dbManager.AddParameters(5, "@ResultId", "inoutparam", ParameterDirection.Output, 150);
                                dbobj.dbManager.AddParameters(6, "@OutParaID", "inoutparam", ParameterDirection.Output, 150);
                                dbobj.dbManager.AddParameters(7, "@OutParaTable", "inoutparam", ParameterDirection.Output, 150);
                                Quantity = Convert.ToInt32(dbobj.dbManager.ExecuteScalar(CommandType.StoredProcedure, "sp_tbTestCategory"));
                                dbobj.dbManager.Close();
                                dbobj.dbManager.Dispose();
                                // A quantity of 1 locks the box at "1"; any other nonzero value
                                // unlocks it and keeps the text from getQuantity; 0 leaves both
                                // Enabled and Text as they are. For example, a category quantity
                                // of 3 with a stored type quantity of 2 gives an editable box
                                // showing 2.
                                if (Quantity != 0)
                                {
                                    if (Quantity.ToString() == "1")
                                    {
                                        txtcatqty.Enabled = false;
                                        txtcatqty.Text = "1";
                                    }
                                    else
                                    {
                                        txtcatqty.Enabled = true;
                                    }
                                }

                                //quantity row of the test category
                                tdl.InnerText = "Quantity";
                                // These layout steps run once per test type with the same
                                // controls. Adding a control that already has a parent moves it
                                // rather than copying it, so each category still ends with one
                                // label cell, one box cell and one panel holding its quantity
                                // table and tree.
                                tdr.Controls.Add(txtcatqty);
                                tr4.Controls.Add(tdl);
                                tr4.Controls.Add(tdr);
                                tbldtl.Controls.Add(tr4);
                                pnlcat.Controls.Add(tbldtl);
                                pnlcat.Controls.Add(trv);

                                tdInner3.VAlign = "top";
                                tdInner3.Controls.Add(pnlcat);
                                tr3.Controls.Add(tdInner3);
                            }

                            // The outer table is added to divtree for every category with types;
                            // since re-adding moves the same table, divtree holds it once.
                            tbl.Controls.Add(tr2);
                            tbl.Controls.Add(tr3);
                            divtree.Controls.Add(tbl);
                        }
                        // Every category node is listed here, even one without test types;
                        // btneditItem_Click then finds no children under it.
                        if (!arrParaList.Contains(catnode))
                        {
                            arrParaList.Add(catnode);
                        }

                        // The category becomes the tree's only root, which is what later readers
                        // of Nodes[0] rely on.
                        trv.Nodes.Add(catnode);


                        if (!arrTreeView.Contains(trv))
                        {
                            arrTreeView.Add(trv);
                        }
                    }

                    // Runs after all trees exist. It prunes them only when ddleditGrade has a real
                    // selection, which on postbacks is the restored choice.
                    BindDefaultPara();
                }
            }
    }

    /// <summary>
    /// Asks sp_tbGradeMaster, flag 21, about the item's original specification from hdnoldspecid,
    /// the given test type and the selected grade code, and returns true when the first result
    /// table has any row. hdnoldspecid must hold a number: for an item without a specification
    /// GetItemDetails sets it to an empty string, and Convert.ToInt32 then throws FormatException.
    /// </summary>
    private bool CheckIfParametersAdded(int testtypeid)
    {
        DataSet ds1 = new DataSet();
        dbobj.dbManager.Open();
        dbobj.dbManager.CreateParameters(9);
        dbobj.dbManager.AddParameters(0, "@flag", 21, ParameterDirection.Input);
        dbobj.dbManager.AddParameters(1, "@GradeID", "0", ParameterDirection.Input);
        dbobj.dbManager.AddParameters(2, "@SpecID", Convert.ToInt32(hdnoldspecid.Value), ParameterDirection.Input);
        dbobj.dbManager.AddParameters(3, "@TestTypeID", testtypeid, ParameterDirection.Input);
        dbobj.dbManager.AddParameters(4, "@GradeCode", ddleditGrade.SelectedValue, ParameterDirection.Input);

        dbobj.dbManager.AddParameters(5, "@GradeDescription", "", ParameterDirection.Input);
        dbobj.dbManager.AddParameters(6, "@ResultId", "inoutparam", ParameterDirection.Output, 150);
        dbobj.dbManager.AddParameters(7, "@OutParaID", "inoutparam", ParameterDirection.Output, 150);
        dbobj.dbManager.AddParameters(8, "@OutParaTable", "inoutparam", ParameterDirection.Output, 150);
        ds1 = dbobj.dbManager.ExecuteDataSet(CommandType.StoredProcedure, "sp_tbGradeMaster");
        dbobj.dbManager.Close();
        dbobj.dbManager.Dispose();
        if (ds1.Tables[0].Rows.Count > 0)
        {
            return true;
        }
        else
        {
           
                return false;
        
        }
    }

    /// <summary>
    /// Loads one item with sp_tbChallanItem, flag 20. Table 0 supplies the item fields and a
    /// TestCatID per row; table 1 supplies the stored parameter rows with TestTypeID and ParaID.
    /// After filling the form it prunes the trees built by addTestCatCheckBox to the stored
    /// selection, checking kept nodes and removing or hiding the rest, and finally enables or
    /// disables inputs by status. It needs arrTreeView, divtree and the specimen list filled before
    /// it runs.
    /// </summary>
    public void GetItemDetails(int itemid)
    {
        string itemstatus = "";

        ArrayList alparameter = new ArrayList();
        int TestID = 0;
        DataSet dschallnitemdetail = new DataSet();
        DataSet dsdetail = new DataSet();
        dbobj.dbManager.Open();
        dbobj.dbManager.CreateParameters(15);
        dbobj.dbManager.AddParameters(0, "@flag", 20, ParameterDirection.Input);
        dbobj.dbManager.AddParameters(1, "@ItemID", itemid, ParameterDirection.Input);
        dbobj.dbManager.AddParameters(2, "@ChallanID", 0, ParameterDirection.Input);
        dbobj.dbManager.AddParameters(3, "@ItemNm", "", ParameterDirection.Input);
        dbobj.dbManager.AddParameters(4, "@ItemDescription", "", ParameterDirection.Input);
        dbobj.dbManager.AddParameters(5, "@Qty", "0", ParameterDirection.Input);
        dbobj.dbManager.AddParameters(6, "@Returnable", "0", ParameterDirection.Input);
        dbobj.dbManager.AddParameters(7, "@Specification", "", ParameterDirection.Input);
        dbobj.dbManager.AddParameters(8, "@Grade", "", ParameterDirection.Input);
        dbobj.dbManager.AddParameters(9, "@Status", "", ParameterDirection.Input);
        dbobj.dbManager.AddParameters(10, "@SpecimenID", 0, ParameterDirection.Input);
        dbobj.dbManager.AddParameters(11, "@RegistrationDate", DateTime.Now, ParameterDirection.Input);
        dbobj.dbManager.AddParameters(12, "@ResultId", 0, ParameterDirection.Output);
        dbobj.dbManager.AddParameters(13, "@OutParaID", "inoutparam", ParameterDirection.Output, 150);
        dbobj.dbManager.AddParameters(14, "@OutParaTable", "inoutparam", ParameterDirection.Output, 150);
        dschallnitemdetail = dbobj.dbManager.ExecuteDataSet(CommandType.StoredProcedure, "sp_tbChallanItem");
        dbobj.dbManager.Close();
        dbobj.dbManager.Dispose();
        // The pruning below deletes rows of dsdetail as they are used, so it works on this copy
        // while dschallnitemdetail keeps the full data for the form fields and the old parameter
        // list.
        if (dschallnitemdetail.Tables.Count > 0)
        {
            dsdetail = dschallnitemdetail.Copy();
        }
        if (dschallnitemdetail.Tables[0].Rows.Count > 0)
        {
            // Every row writes the same form fields, so with several rows the values of the last
            // row remain.
            for (int i = 0; i < dschallnitemdetail.Tables[0].Rows.Count; i++)
            {

                txtEditItemNm.Text = Convert.ToString(dschallnitemdetail.Tables[0].Rows[i]["ItemNm"]);
                txtEditItemDesc.Text = Convert.ToString(dschallnitemdetail.Tables[0].Rows[i]["ItemDesc"]);
                DateTime Date_Reg = Convert.ToDateTime(dschallnitemdetail.Tables[0].Rows[i]["RegistrationDate"]);
                // In a .NET custom format, "/" prints the current culture's date separator, so a
                // culture using '-' or '.' would show that character; the two replaces below turn
                // it back into '/'.
                txtRegDate.Text = Date_Reg.ToString("MM/dd/yyyy");

                if (txtRegDate.Text.Contains("-"))
                {
                    txtRegDate.Text = txtRegDate.Text.Replace("-", "/");
                }
                if (txtRegDate.Text.Contains("."))
                {
                    txtRegDate.Text = txtRegDate.Text.Replace(".", "/");
                }
                // The status is kept in itemstatus for the enable rules at the end of the method.
                if (Convert.ToString(dschallnitemdetail.Tables[0].Rows[i]["Status"]) != "")
                {
                    itemstatus = Convert.ToString(dschallnitemdetail.Tables[0].Rows[i]["Status"]);
                    // The old parameter list is saved only for items already Assigned, Tested or
                    // ReAssigned with stored parameter rows; ddleditGrade_SelectedIndexChanged
                    // compares a new grade against it.
                    if ((Convert.ToString(dschallnitemdetail.Tables[0].Rows[i]["Status"]) == "Assigned") || (Convert.ToString(dschallnitemdetail.Tables[0].Rows[i]["Status"]) == "Tested") || (Convert.ToString(dschallnitemdetail.Tables[0].Rows[i]["Status"]) == "ReAssigned"))
                    {
                        if (dschallnitemdetail.Tables[1].Rows.Count > 0)
                        {
                            DataSet pardt = new DataSet();
                            pardt = dschallnitemdetail.Copy();
                            // Table 1 of a separate copy is stored, so row deletes on dsdetail do
                            // not change the table held in Session.
                            Session["OldParaList"] = pardt.Tables[1];
                        }
                    }
                }


                if (Convert.ToString(dschallnitemdetail.Tables[0].Rows[i]["SpecNm"]) != "")
                {
                    txteditSpecification.Text = Convert.ToString(dschallnitemdetail.Tables[0].Rows[i]["SpecNm"]);
                    // hdnoldSpecNm keeps the original specification name so that a refused grade
                    // change can put it back.
                    hdnoldSpecNm.Value = Convert.ToString(dschallnitemdetail.Tables[0].Rows[i]["SpecNm"]);

                }
                else
                {
                    txteditSpecification.Text = "";
                    hdnoldSpecNm.Value = "";
                }
                // bindGrade fills the grade list for the stored specification before SelectedValue
                // is set below, so the stored GradeCode can be found in the list.
                if (Convert.ToString(dschallnitemdetail.Tables[0].Rows[i]["Specification"]) != "")
                {
                    hdnoldspecid.Value = Convert.ToString(dschallnitemdetail.Tables[0].Rows[i]["Specification"]);
                    bindGrade(Convert.ToInt32(hdnoldspecid.Value));
                }
                else
                {
                    hdnoldspecid.Value ="";
                }
                if (Convert.ToString(dschallnitemdetail.Tables[0].Rows[i]["GradeCode"]) != "")
                {
                    ddleditGrade.SelectedValue = Convert.ToString(dschallnitemdetail.Tables[0].Rows[i]["GradeCode"]);
                }
                else
                {
                    ddleditGrade.SelectedValue = "";
                }

                // hdnoldgradecode keeps the original grade code for the same restore step.
                if (Convert.ToString(dschallnitemdetail.Tables[0].Rows[i]["GradeCode"]) != "")
                {
                    hdnoldgradecode.Value = Convert.ToString(dschallnitemdetail.Tables[0].Rows[i]["GradeCode"]);
                }else
                {
                    hdnoldgradecode.Value= "";                }
                // TestID is parsed as Int16 and mirrored in hdntestid; the pruning below passes it
                // to sp_tbSampleTestType.
                if (Convert.ToString(dschallnitemdetail.Tables[0].Rows[i]["TestID"]) != "")
                {

                    TestID = Convert.ToInt16(dschallnitemdetail.Tables[0].Rows[i]["TestID"]);
                    hdntestid.Value = Convert.ToString(dschallnitemdetail.Tables[0].Rows[i]["TestID"]);
                }

               
                // Selects the stored specimen in the list BindSpecimen filled during the first
                // request.
                ddlSpcimenn.SelectedValue = Convert.ToString(dschallnitemdetail.Tables[0].Rows[i]["SpecimenID"]);
                // With a specimen selected, its input type is looked up with flag 7, then flag 8
                // is called with @SpecimenId "0" and @TestType 2 to get specimen parameters for
                // btneditItem_Click.
                if (ddlSpcimenn.SelectedValue != "Select")
                {
                    DataSet dsSpecimens = new DataSet();
                    dbobj.dbManager.Open();
                    dbobj.dbManager.CreateParameters(9);
                    dbobj.dbManager.AddParameters(0, "@flag", 7, ParameterDirection.Input);
                    dbobj.dbManager.AddParameters(1, "@SpecimenId", Convert.ToInt32(ddlSpcimenn.SelectedValue), ParameterDirection.Input);
                    dbobj.dbManager.AddParameters(2, "@SpecimenNm", "temp", ParameterDirection.Input);
                    dbobj.dbManager.AddParameters(3, "@SpecimenDesc", "", ParameterDirection.Input);
                    dbobj.dbManager.AddParameters(4, "@TestType", 0, ParameterDirection.Input);
                    dbobj.dbManager.AddParameters(5, "@InputType", "", ParameterDirection.Input);
                    dbobj.dbManager.AddParameters(6, "@ResultId", "inoutparam", ParameterDirection.Output, 150);
                    dbobj.dbManager.AddParameters(7, "@OutParaID", "inoutparam", ParameterDirection.Output, 150);
                    dbobj.dbManager.AddParameters(8, "@OutParaTable", "inoutparam", ParameterDirection.Output, 150);
                    string InputType = Convert.ToString(dbobj.dbManager.ExecuteScalar(CommandType.StoredProcedure, "sp_tbSpecimenMaster"));
                    dbobj.dbManager.Close();
                    dbobj.dbManager.Dispose();
                    if (InputType != "")
                    {

                        dbobj.dbManager.Open();
                        dbobj.dbManager.CreateParameters(9);
                        dbobj.dbManager.AddParameters(0, "@flag", 8, ParameterDirection.Input);
                        dbobj.dbManager.AddParameters(1, "@SpecimenId", "0", ParameterDirection.Input);
                        dbobj.dbManager.AddParameters(2, "@SpecimenNm", "temp", ParameterDirection.Input);
                        dbobj.dbManager.AddParameters(3, "@SpecimenDesc", "", ParameterDirection.Input);
                        dbobj.dbManager.AddParameters(4, "@TestType", 2, ParameterDirection.Input);
                        dbobj.dbManager.AddParameters(5, "@InputType", InputType, ParameterDirection.Input);
                        dbobj.dbManager.AddParameters(6, "@ResultId", "inoutparam", ParameterDirection.Output, 150);
                        dbobj.dbManager.AddParameters(7, "@OutParaID", "inoutparam", ParameterDirection.Output, 150);
                        dbobj.dbManager.AddParameters(8, "@OutParaTable", "inoutparam", ParameterDirection.Output, 150);
                        dsSpecimens = dbobj.dbManager.ExecuteDataSet(CommandType.StoredProcedure, "sp_tbSpecimenMaster");
                        dbobj.dbManager.Close();
                        dbobj.dbManager.Dispose();
                        if (dsSpecimens.Tables.Count > 0)
                        {
                            if (dsSpecimens.Tables[0].Rows.Count > 0)
                            {
                                // Session["SpecimenPara"] is set only when the result has rows. An
                                // empty result leaves it as Page_Load cleared it.
                                Session["SpecimenPara"] = dsSpecimens;
                            }
                        }
                    }
                }
            }
        }
        // Pruning reads dsdetail.Tables[1], so it needs at least two result tables; with fewer,
        // the trees and the enabled states of the inputs are left as they are.
        if (dsdetail.Tables.Count >= 2)
        {
            if (dsdetail.Tables[0].Rows.Count > 0)
            {
                // For each stored row, every tree is compared with that row's TestCatID: a match
                // keeps and prunes the tree, a mismatch hides it with its cells.
                for (int i = 0; i < dsdetail.Tables[0].Rows.Count; i++)
                {
                    if (arrTreeView.Count > 0)
                    {
                        for (int ip = 0; ip < arrTreeView.Count; ip++)
                        {
                            TreeView trv = (TreeView)arrTreeView[ip];
                            TreeNode catnode = trv.Nodes[0];
                            int testcatid = Convert.ToInt32(catnode.Value);
                            if (dsdetail.Tables[0].Rows.Count > 0)
                            {
                                if (Convert.ToString(dsdetail.Tables[0].Rows[i]["TestCatID"]) != "")
                                {
                                    if (Convert.ToInt32(dsdetail.Tables[0].Rows[i]["TestCatID"]) == testcatid)
                                    {

                                        // alparameter gathers each matched category ID once; the
                                        // last loop of this method uses it to decide which trees
                                        // stay visible.
                                        if (!alparameter.Contains(dsdetail.Tables[0].Rows[i]["TestCatID"]))
                                        {
                                            alparameter.Add(dsdetail.Tables[0].Rows[i]["TestCatID"]);
                                        }
                                       
                                        // The category, and below it each of its type nodes, is
                                        // marked checked before the children are pruned.
                                        catnode.Checked = true;
                                        if (catnode.Checked)
                                        {
                                            if (catnode.ChildNodes.Count > 0)
                                            {
                                                int j = 0;
                                                // The child nodes are copied into a list first so
                                                // that nodes can be removed from catnode.ChildNodes
                                                // while the loop is still running over them.
                                                List<TreeNode> removenode = new List<TreeNode>();
                                                foreach (TreeNode node in catnode.ChildNodes)
                                                {
                                                    removenode.Add(node);
                                                }
                                                foreach (TreeNode removenodes in removenode)
                                                {
                                                    int typeid = Convert.ToInt32(removenodes.Value);
                                                    removenodes.Checked = true;
                                                   
                                                    if (removenodes.Checked)
                                                    {
                                                        // A type stays only if sp_tbGradeMaster reports
                                                        // parameters for it under the original specification
                                                        // and grade; otherwise the type node is removed from
                                                        // the category.
                                                        if (CheckIfParametersAdded(typeid))
                                                        {
                                                            if (dsdetail.Tables[1].Rows.Count > 0)
                                                            {
                                                                // Only the table 1 row with the same index as the
                                                                // current table 0 row is compared here; when its
                                                                // type matches, the stored quantities for the type
                                                                // are read.
                                                                if (Convert.ToInt32(dsdetail.Tables[1].Rows[i]["TestTypeID"]) == typeid)
                                                                {
                                                                    dbobj.dbManager.Open();
                                                                    dbobj.dbManager.CreateParameters(7);
                                                                    dbobj.dbManager.AddParameters(0, "@flag", 2, ParameterDirection.Input);
                                                                    dbobj.dbManager.AddParameters(1, "@TestID", TestID, ParameterDirection.Input);
                                                                    dbobj.dbManager.AddParameters(2, "@TestTypeID", typeid, ParameterDirection.Input);
                                                                    dbobj.dbManager.AddParameters(3, "@Quantity", "0", ParameterDirection.Input);
                                                                    dbobj.dbManager.AddParameters(4, "@ResultId", 0, ParameterDirection.Output);
                                                                    dbobj.dbManager.AddParameters(5, "@OutParaID", "inoutparam", ParameterDirection.Output, 150);
                                                                    dbobj.dbManager.AddParameters(6, "@OutParaTable", "inoutparam", ParameterDirection.Output, 150);
                                                                    // The reader rows fill the five category quantity
                                                                    // boxes found by fixed IDs of the form built in
                                                                    // addTestCatCheckBox. A box is written only while
                                                                    // its text is empty, so the first nonempty Quantity
                                                                    // read goes into every box still empty at that
                                                                    // point.
                                                                    dbobj.dbManager.ExecuteReader(CommandType.StoredProcedure, "sp_tbSampleTestType");
                                                                    while (dbobj.dbManager.DataReader.Read())
                                                                    {
                                                                        TextBox txtmechanical = (TextBox)divtree.FindControl("txtMechanicalTest_1");
                                                                        TextBox txtchemical = (TextBox)divtree.FindControl("txtChemicalTest_2");
                                                                        TextBox txtmicro = (TextBox)divtree.FindControl("txtMicrostructure_3");
                                                                        TextBox txtmetal = (TextBox)divtree.FindControl("txtMetallographic_4");
                                                                        TextBox txtcorr = (TextBox)divtree.FindControl("txtCorrosion_5");
                                                                        if (Convert.ToString(dbobj.dbManager.DataReader["Quantity"]) != "")
                                                                        {
                                                                            if (txtmechanical.Text == "")
                                                                            {
                                                                                txtmechanical.Text = Convert.ToString(dbobj.dbManager.DataReader["Quantity"]);
                                                                            }
                                                                            if (txtchemical.Text == "")
                                                                            {
                                                                                txtchemical.Text = Convert.ToString(dbobj.dbManager.DataReader["Quantity"]);
                                                                            }
                                                                            if (txtmicro.Text == "")
                                                                            {
                                                                                txtmicro.Text = Convert.ToString(dbobj.dbManager.DataReader["Quantity"]);
                                                                            }

                                                                            if (txtmetal.Text == "")
                                                                            {
                                                                                txtmetal.Text = Convert.ToString(dbobj.dbManager.DataReader["Quantity"]);
                                                                            }

                                                                            if (txtcorr.Text == "")
                                                                            {
                                                                                txtcorr.Text = Convert.ToString(dbobj.dbManager.DataReader["Quantity"]);
                                                                            }

                                                                        }
                                                                    }
                                                                    // The reader is closed before the next use of
                                                                    // dbManager in the parameter matching that follows.
                                                                    dbobj.dbManager.Close();
                                                                    dbobj.dbManager.Dispose();
                                                                }
                                                                // Parameter leaves of a kept type are matched
                                                                // against the table 1 rows of that type.
                                                                if (removenodes.ChildNodes.Count > 0)
                                                                {
                                                                    int x = 0;
                                                                    if (dsdetail.Tables[1].Rows.Count > 0)
                                                                    {
                                                                        // The first table 1 row k with this type starts the
                                                                        // match. Each leaf equal to row k is checked and row
                                                                        // k is deleted and accepted, which moves the next
                                                                        // row into index k; a leaf that differs is removed.
                                                                        // The type's rows must therefore follow the leaves'
                                                                        // order: leaves P1, P2, P3 against consecutive rows
                                                                        // P1, P3 keep P1 and P3 checked and remove P2.
                                                                        for (int k = 0; k < dsdetail.Tables[1].Rows.Count; k++)
                                                                        {
                                                                            if (Convert.ToInt32(dsdetail.Tables[1].Rows[k]["TestTypeID"]) == Convert.ToInt32(removenodes.Value))
                                                                            {
                                                                                List<TreeNode> removenodepara = new List<TreeNode>();
                                                                                foreach (TreeNode removenodeparas in removenodes.ChildNodes)
                                                                                {
                                                                                    removenodepara.Add(removenodeparas);
                                                                                }
                                                                                foreach (TreeNode paranodes in removenodepara)
                                                                                {
                                                                                    int paraid = Convert.ToInt16(paranodes.Value);
                                                                                    // Once the deletes have used up every row from k on,
                                                                                    // the remaining leaves are removed.
                                                                                    if (dsdetail.Tables[1].Rows.Count > k)
                                                                                    {
                                                                                        if (Convert.ToInt32(dsdetail.Tables[1].Rows[k]["ParaID"]) == paraid)
                                                                                        {
                                                                                            paranodes.Checked = true;
                                                                                            dsdetail.Tables[1].Rows[k].Delete();
                                                                                            dsdetail.Tables[1].AcceptChanges();
                                                                                            x++;
                                                                                        }
                                                                                        else
                                                                                        {
                                                                                            removenodes.ChildNodes.Remove(paranodes);
                                                                                            x++;
                                                                                        }

                                                                                    }
                                                                                    else
                                                                                    {
                                                                                        removenodes.ChildNodes.Remove(paranodes);
                                                                                        x++;
                                                                                    }


                                                                                }
                                                                                // After one run of rows for this type has been
                                                                                // handled, the search over table 1 stops.
                                                                                j++;
                                                                                break;
                                                                            }
                                                                            else if (k == dsdetail.Tables[1].Rows.Count - 1)
                                                                            {
                                                                                // Reaching the last row without finding any row of
                                                                                // this type removes the type node from the category.
                                                                                catnode.ChildNodes.Remove(removenodes);

                                                                            }
                                                                        }
                                                                    }
                                                                    else
                                                                    {
                                                                        j++;
                                                                        catnode.ChildNodes.Remove(removenodes);
                                                                        break;
                                                                    }
                                                                }
                                                                else
                                                                {
                                                                    // A type without any parameter leaves is removed
                                                                    // from the category.
                                                                    catnode.ChildNodes.Remove(removenodes);
                                                                }
                                                            }
                                                            else
                                                            {
                                                                catnode.ChildNodes.Remove(removenodes);
                                                            }
                                                        }
                                                        else
                                                        {
                                                            catnode.ChildNodes.Remove(removenodes);
                                                            j++;
                                                        }
                                                    }

                                                }
                                            }
                                        }
                                        else
                                        {
                                            HtmlTableCell tdcat = (HtmlTableCell)divtree.FindControl("tdl_" + testcatid); HtmlTableCell tdcattree = (HtmlTableCell)divtree.FindControl("tdr_" + testcatid);
                                            if (tdcat != null)
                                            {
                                                tdcat.Visible = false;
                                            }
                                            if (tdcattree != null)
                                            {
                                                tdcattree.Visible = false;
                                            }
                                            trv.Visible = false;
                                        }
                                        // The used table 0 row is deleted and accepted at once, so
                                        // the remaining trees of this pass are compared with the
                                        // row that moves into index i.
                                        dsdetail.Tables[0].Rows[i].Delete();
                                        dsdetail.Tables[0].AcceptChanges();
                                    }
                                    else
                                    {
                                        // A tree whose category differs from the current row is
                                        // hidden together with its label and box cells.
                                        HtmlTableCell tdcat = (HtmlTableCell)divtree.FindControl("tdl_" + testcatid); HtmlTableCell tdcattree = (HtmlTableCell)divtree.FindControl("tdr_" + testcatid);
                                        if (tdcat != null)
                                        {
                                            tdcat.Visible = false;
                                        }
                                        if (tdcattree != null)
                                        {
                                            tdcattree.Visible = false;
                                        }
                                        trv.Visible = false;
                                    }
                                }
                            }
                            else
                            {
                                // Once every table 0 row has been used, the remaining trees are
                                // hidden.
                                HtmlTableCell tdcat = (HtmlTableCell)divtree.FindControl("tdl_" + testcatid); HtmlTableCell tdcattree = (HtmlTableCell)divtree.FindControl("tdr_" + testcatid);
                                if (tdcat != null)
                                {
                                    tdcat.Visible = false;
                                }
                                if (tdcattree != null)
                                {
                                    tdcattree.Visible = false;
                                }
                                trv.Visible = false;
                            }
                        }
                    }
                }
            }
            // Assigned and ReAssigned items become read-only, including the save button.
            if (itemstatus == "Assigned" || itemstatus == "ReAssigned")
            {
                txtEditItemNm.Enabled = false;
                txtEditItemDesc.Enabled = false;
                txteditSpecification.Enabled = false;
                ddleditGrade.Enabled = false;
                ddlSpcimenn.Enabled = false;
                btneditItem.Enabled = false;
                txtRegDate.Enabled = false;
            }
            else
            {
                // For other statuses name and description stay editable. Tested items keep
                // specification, grade and registration date locked; any other status unlocks
                // specification and grade and leaves txtRegDate's enabled state as it was.
                txtEditItemNm.Enabled = true;
                txtEditItemDesc.Enabled = true;
                if (itemstatus == "Tested")
                {
                    txteditSpecification.Enabled = false;
                    ddleditGrade.Enabled = false;
                    txtRegDate.Enabled = false;
                }
                else
                {
                    txteditSpecification.Enabled = true;
                    ddleditGrade.Enabled = true;
                }

                ddlSpcimenn.Enabled = true;
                btneditItem.Enabled = true;
            }
        }


        // Works on a copy of arrTreeView while alparameter shrinks as categories are matched. With
        // alparameter holding 2 and trees for categories 1, 2 and 3: tree 1 is a mismatch on the
        // last entry and is hidden; tree 2 matches, is enabled and removes 2; tree 3 finds
        // alparameter empty and is hidden with its cells.
        ArrayList altv = new ArrayList();
        altv.AddRange(arrTreeView.ToArray());
        for (int ip = 0; ip < altv.Count; ip++)
        {
            TreeView trv = (TreeView)altv[ip];
            TreeNode catnode = trv.Nodes[0];
            int testcatid = Convert.ToInt32(catnode.Value);
            if (alparameter.Count > 0)
            {
                for (int ic = 0; ic < alparameter.Count; ic++)
                {
                    // Only categories found in the stored item stay visible. Each match removes
                    // its entry of alparameter and stops; a tree that matches no entry is hidden.
                    if (alparameter[ic].ToString() == testcatid.ToString())
                    {
                        trv.Enabled = true;
                        if (itemstatus == "Tested")
                        {

                            trv.Enabled = true;
                        }
                        else if (itemstatus == "Assigned" || itemstatus == "ReAssigned")
                        {
                            // Assigned and ReAssigned items get trees that cannot be changed;
                            // Tested and other statuses keep them enabled.
                            trv.Enabled = false;
                        }
                        alparameter.RemoveAt(ic);
                        break;
                    }
                    else if (ic == alparameter.Count - 1)
                    {

                        // A mismatch on the last entry hides only the tree, while the empty-list
                        // branch below also hides the tree's cells.
                        trv.Visible = false;
                    }
                }
            }
            else
            {
                trv.Visible = false;
                HtmlTableCell tdcat = (HtmlTableCell)divtree.FindControl("tdl_" + testcatid);
                HtmlTableCell tdcattree = (HtmlTableCell)divtree.FindControl("tdr_" + testcatid);
                if (tdcat != null)
                {
                    tdcat.Visible = false;
                }
                if (tdcattree != null)
                {
                    tdcattree.Visible = false;
                }
                trv.Visible = false;
            }
           
        }
    }

    /// <summary>
    /// Turns the tree state of the postback into two tables: dt for parameters to keep and
    /// dtRemovePara for parameters to drop, each row holding TestCatID, TestTypeID, ParaID and
    /// ParaNm. The checks come from the trees rebuilt in Page_Load with the same IDs, so the posted
    /// checks are already applied. It ends by calling fnupdateItem, which reads both tables.
    /// </summary>
    protected void btneditItem_Click(object sender, EventArgs e)
        {
         dt = new DataTable();
            DataColumn key = new DataColumn("TestCatID", typeof(string));
            dt.Columns.Add(key);
            // TestTypeID is an int column; the string values assigned later are converted by the
            // DataTable, and a value that is not a number is rejected with an exception.
            key = new DataColumn("TestTypeID", typeof(int));
            dt.Columns.Add(key);
            key = new DataColumn("ParaID", typeof(string));
            dt.Columns.Add(key);
            key = new DataColumn("ParaNm", typeof(string));
            dt.Columns.Add(key);
            dtRemovePara = new DataTable();
            key = new DataColumn("TestCatID", typeof(string));
            dtRemovePara.Columns.Add(key);
            key = new DataColumn("TestTypeID", typeof(int));
            dtRemovePara.Columns.Add(key);
            key = new DataColumn("ParaID", typeof(string));
            dtRemovePara.Columns.Add(key);
            key = new DataColumn("ParaNm", typeof(string));
            dtRemovePara.Columns.Add(key);
            dt.Rows.Clear();
            dtRemovePara.Rows.Clear();
            // InputType stays empty unless the selected specimen has an input type, and an empty
            // value switches off the specimen-dependent queries below.
            string InputType = "";
            DataSet dsSpecimen;
            if (ddlSpcimenn.SelectedIndex > 0)
            {
                if (ddlSpcimenn.SelectedValue != "Select")
                {

                    dsSpecimen = new DataSet();
                    dbobj.dbManager.Open();
                    dbobj.dbManager.CreateParameters(9);
                    // Reads the specimen's input type with flag 7, the same lookup
                    // addTestCatCheckBox makes.
                    dbobj.dbManager.AddParameters(0, "@flag", 7, ParameterDirection.Input);
                    dbobj.dbManager.AddParameters(1, "@SpecimenId", Convert.ToInt32(ddlSpcimenn.SelectedValue), ParameterDirection.Input);
                    dbobj.dbManager.AddParameters(2, "@SpecimenNm", "temp", ParameterDirection.Input);
                    dbobj.dbManager.AddParameters(3, "@SpecimenDesc", "", ParameterDirection.Input);
                    dbobj.dbManager.AddParameters(4, "@TestType", 0, ParameterDirection.Input);
                    dbobj.dbManager.AddParameters(5, "@InputType", "", ParameterDirection.Input);
                    dbobj.dbManager.AddParameters(6, "@ResultId", "inoutparam", ParameterDirection.Output, 150);
                    dbobj.dbManager.AddParameters(7, "@OutParaID", "inoutparam", ParameterDirection.Output, 150);
                    dbobj.dbManager.AddParameters(8, "@OutParaTable", "inoutparam", ParameterDirection.Output, 150);
                    InputType = Convert.ToString(dbobj.dbManager.ExecuteScalar(CommandType.StoredProcedure, "sp_tbSpecimenMaster"));
                    dbobj.dbManager.Close();
                    dbobj.dbManager.Dispose();
                    if (InputType != "")
                    {

                        dbobj.dbManager.Open();
                        dbobj.dbManager.CreateParameters(9);
                        // Flag 11 passes ItemID as @SpecimenId together with the input type. When
                        // it returns rows, the result replaces Session["SpecimenPara"]: its table
                        // 0 rows later feed dt and its table 1 rows feed dtRemovePara.
                        dbobj.dbManager.AddParameters(0, "@flag", 11, ParameterDirection.Input);
                        dbobj.dbManager.AddParameters(1, "@SpecimenId", ItemID, ParameterDirection.Input);
                        dbobj.dbManager.AddParameters(2, "@SpecimenNm", "temp", ParameterDirection.Input);
                        dbobj.dbManager.AddParameters(3, "@SpecimenDesc", "", ParameterDirection.Input);
                        dbobj.dbManager.AddParameters(4, "@TestType", 2, ParameterDirection.Input);
                        dbobj.dbManager.AddParameters(5, "@InputType", InputType, ParameterDirection.Input);
                        dbobj.dbManager.AddParameters(6, "@ResultId", "inoutparam", ParameterDirection.Output, 150);
                        dbobj.dbManager.AddParameters(7, "@OutParaID", "inoutparam", ParameterDirection.Output, 150);
                        dbobj.dbManager.AddParameters(8, "@OutParaTable", "inoutparam", ParameterDirection.Output, 150);
                        dsSpecimen = dbobj.dbManager.ExecuteDataSet(CommandType.StoredProcedure, "sp_tbSpecimenMaster");
                        dbobj.dbManager.Close();
                        dbobj.dbManager.Dispose();
                        if (dsSpecimen.Tables.Count > 0)
                        {
                            if (dsSpecimen.Tables[0].Rows.Count > 0)
                            {
                                Session["SpecimenPara"] = dsSpecimen;
                            }
                        }
                    }
                }
            }
            DataSet dsremovepara = new DataSet();
            DataSet dsspecpara=new DataSet();
            if (arrParaList.Count > 0)
            {
                for (int ic = 0; ic < arrParaList.Count; ic++)
                {
                    TreeNode paranode = (TreeNode)arrParaList[ic];
                    int testcatid = Convert.ToInt32(paranode.Value);
                    // A checked category adds rows to both tables; an unchecked one, handled in
                    // the else branch, adds only rows to drop.
                    if (paranode.Checked)
                    {
                        if (paranode.ChildNodes.Count > 0)
                        {
                            for (int s = 0; s < paranode.ChildNodes.Count; s++)
                            {
                                TreeNode typenode = paranode.ChildNodes[s];
                                int typeid = Convert.ToInt32(typenode.Value);
                                // Under a checked type, each checked leaf adds a keep row plus
                                // rows for the parameters that depend on it, and each unchecked
                                // leaf adds a drop row plus its specimen-linked dependants.
                                if (typenode.Checked)
                                {
                                    if (typenode.ChildNodes.Count > 0)
                                    {
                                        for (int j = 0; j < typenode.ChildNodes.Count; j++)
                                        {
                                            TreeNode paranodee = typenode.ChildNodes[j];
                                            if (paranodee.Checked == true)
                                            {
                                                DataRow rparams = dt.NewRow();
                                                rparams["TestCatID"] = testcatid.ToString();
                                                rparams["TestTypeID"] = typeid;
                                                rparams["ParaID"] = paranodee.Value;
                                                rparams["ParaNm"] = paranodee.Text;
                                                dt.Rows.Add(rparams);

                                                // Dependants of this parameter in tbDependantPara
                                                // that are not specimen parameters are kept under
                                                // the same category and type; the parameter ID is
                                                // passed as a SQL parameter.
                                                dsremovepara = GetDataSet("select dp.ParaID,ParaNm from tbTestParaMaster tbp inner join tbDependantPara dp on tbp.ParaID=dp.ParaID where DependentOnParaID=@ParaID  and dp.paraid not in(select Specimenpara from tbspecimenpara sp where sp.specimenpara=dp.paraid) ", new SqlParameter("@ParaID", paranodee.Value));
                                                if (dsremovepara.Tables.Count > 0)
                                                {
                                                    if (dsremovepara.Tables[0].Rows.Count > 0)
                                                    {
                                                        for (int ix = 0; ix < dsremovepara.Tables[0].Rows.Count; ix++)
                                                        {
                                                            rparams = dt.NewRow();
                                                            rparams["TestCatID"] = testcatid.ToString();
                                                            rparams["TestTypeID"] = typeid.ToString();
                                                            rparams["ParaID"] = Convert.ToString(dsremovepara.Tables[0].Rows[ix]["ParaID"]);
                                                            rparams["ParaNm"] = Convert.ToString(dsremovepara.Tables[0].Rows[ix]["ParaNm"]);
                                                            dt.Rows.Add(rparams);
                                                        }
                                                    }
                                                }
                                                // With a specimen input type, dependants that are
                                                // specimen parameters of this type and input type
                                                // are kept as well, ordered by ParaID.
                                                if (InputType != "")
                                                {
                                                    dsremovepara = GetDataSet("select dp.paraid,ParaNm,tbp.TestTypeID,TestCatID from tbDependantPara dp inner join tbTestParaMaster tbp on dp.paraid=tbp.paraid inner join tbTestTypeMaster ttm on ttm.TestTypeID=tbp.TestTypeID where DependentOnParaID=@ParaID  and dp.paraid in(select ParaID  from tbTestParaMaster pm inner join tbSpecimenPara sm on pm.ParaID=sm.SpecimenPara where  pm.TestTypeId=@TestTypeID  and inputtype=@InputType  )order by ParaID  ASC", new SqlParameter("@ParaID", paranodee.Value), new SqlParameter("@TestTypeID", typeid), new SqlParameter("@InputType", InputType));
                                                    if (dsremovepara.Tables.Count > 0)
                                                    {
                                                        if (dsremovepara.Tables[0].Rows.Count > 0)
                                                        {
                                                            for (int ix = 0; ix < dsremovepara.Tables[0].Rows.Count; ix++)
                                                            {
                                                                rparams = dt.NewRow();
                                                                rparams["TestCatID"] = testcatid.ToString();
                                                                rparams["TestTypeID"] = typeid.ToString();
                                                                rparams["ParaID"] = Convert.ToString(dsremovepara.Tables[0].Rows[ix]["ParaID"]);
                                                                rparams["ParaNm"] = Convert.ToString(dsremovepara.Tables[0].Rows[ix]["ParaNm"]);
                                                                dt.Rows.Add(rparams);
                                                            }
                                                        }
                                                    }
                                                }
                                            }
                                            else
                                            {
                                                // An unchecked leaf under a checked type is dropped
                                                // under its own ID and name.
                                                DataRow rremoveparams = dtRemovePara.NewRow();
                                                rremoveparams["TestCatID"] = testcatid.ToString();
                                                rremoveparams["TestTypeID"] = typeid;
                                                rremoveparams["ParaID"] = paranodee.Value;
                                                rremoveparams["ParaNm"] = paranodee.Text;
                                                dtRemovePara.Rows.Add(rremoveparams);

                                                // The same specimen-linked dependants query runs for
                                                // the dropped leaf, and all its rows are dropped
                                                // too.
                                                if (InputType != "")
                                                {
                                                    dsremovepara = GetDataSet("select dp.paraid,ParaNm,tbp.TestTypeID,TestCatID from tbDependantPara dp inner join tbTestParaMaster tbp on dp.paraid=tbp.paraid inner join tbTestTypeMaster ttm on ttm.TestTypeID=tbp.TestTypeID where DependentOnParaID=@ParaID  and dp.paraid in(select ParaID  from tbTestParaMaster pm inner join tbSpecimenPara sm on pm.ParaID=sm.SpecimenPara where  pm.TestTypeId=@TestTypeID  and inputtype=@InputType  )order by ParaID  ASC", new SqlParameter("@ParaID", paranodee.Value), new SqlParameter("@TestTypeID", typeid), new SqlParameter("@InputType", InputType));

                                                    if (dsremovepara.Tables.Count > 0)
                                                    {
                                                        if (dsremovepara.Tables[0].Rows.Count > 0)
                                                        {
                                                            for (int ix = 0; ix < dsremovepara.Tables[0].Rows.Count; ix++)
                                                            {
                                                                rremoveparams = dtRemovePara.NewRow();
                                                                rremoveparams["TestCatID"] = testcatid.ToString();
                                                                rremoveparams["TestTypeID"] = typeid.ToString();
                                                                rremoveparams["ParaID"] = Convert.ToString(dsremovepara.Tables[0].Rows[ix]["ParaID"]);
                                                                rremoveparams["ParaNm"] = Convert.ToString(dsremovepara.Tables[0].Rows[ix]["ParaNm"]);
                                                                dtRemovePara.Rows.Add(rremoveparams);
                                                            }
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                                else
                                {
                                    // Under an unchecked type only unchecked leaves are dropped; a
                                    // leaf still checked under an unchecked type goes into neither
                                    // table.
                                    if (typenode.ChildNodes.Count > 0)
                                    {
                                        for (int c = 0; c < typenode.ChildNodes.Count; c++)
                                        {
                                            TreeNode paranodee = typenode.ChildNodes[c];
                                            if (paranodee.Checked == false)
                                            {
                                                DataRow rremoveparams = dtRemovePara.NewRow();
                                                rremoveparams["TestCatID"] = testcatid.ToString();
                                                rremoveparams["TestTypeID"] = typeid;
                                                rremoveparams["ParaID"] = paranodee.Value;
                                                rremoveparams["ParaNm"] = paranodee.Text;
                                                dtRemovePara.Rows.Add(rremoveparams);
                                            }
                                        }
                                    }
                                }
                            }
                            // After the types of a checked category, the stored specimen rows for
                            // this category are added: table 0 rows to dt and table 1 rows to
                            // dtRemovePara. The DataSet is whichever one was last stored in
                            // Session, by addTestCatCheckBox, GetItemDetails, the specimen list
                            // handler or this click.
                            if (Session["SpecimenPara"] != null && Convert.ToString(Session["SpecimenPara"]) != "")
                            {
                                dsspecpara = (DataSet)Session["SpecimenPara"];
                                if(dsspecpara.Tables.Count>0)
                                {
                                    if(dsspecpara.Tables[0].Rows.Count>0)
                                    {
                                        for(int p=0;p<dsspecpara.Tables[0].Rows.Count;p++)
                                        {
                                            if(testcatid==Convert.ToInt32(dsspecpara.Tables[0].Rows[p]["TestCatID"]))
                                            {
                                                DataRow rparams = dt.NewRow();
                                                rparams["TestCatID"] = testcatid.ToString();
                                                rparams["TestTypeID"] = Convert.ToString(dsspecpara.Tables[0].Rows[p]["TestTypeID"]);
                                                rparams["ParaID"] = Convert.ToString(dsspecpara.Tables[0].Rows[p]["ParaID"]);
                                                rparams["ParaNm"] = Convert.ToString(dsspecpara.Tables[0].Rows[p]["ParaNm"]);
                                                dt.Rows.Add(rparams);
                                            }
                                        }
                                    }
                                    // Tables[1] is read whenever a table exists, so a stored
                                    // specimen result has to carry two tables.
                                    if(dsspecpara.Tables[1].Rows.Count>0)
                                    {
                                        for (int p = 0; p < dsspecpara.Tables[1].Rows.Count; p++)
                                        {
                                            if(testcatid==Convert.ToInt32(dsspecpara.Tables[1].Rows[p]["TestCatID"]))
                                            {
                                                DataRow rremoveparams = dtRemovePara.NewRow();
                                                rremoveparams["TestCatID"] = testcatid.ToString();
                                                rremoveparams["TestTypeID"] = Convert.ToString(dsspecpara.Tables[1].Rows[p]["TestTypeID"]);
                                                rremoveparams["ParaID"] = Convert.ToString(dsspecpara.Tables[1].Rows[p]["ParaID"]);
                                                rremoveparams["ParaNm"] = Convert.ToString(dsspecpara.Tables[1].Rows[p]["ParaNm"]
                                                    );
                                                dtRemovePara.Rows.Add(rremoveparams);
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        // For an unchecked category, only leaves that are unchecked under
                        // unchecked types are dropped.
                        if (paranode.ChildNodes.Count > 0)
                        {
                            for (int s = 0; s < paranode.ChildNodes.Count; s++)
                            {
                                TreeNode typenode = paranode.ChildNodes[s];
                                int typeid = Convert.ToInt32(typenode.Value);
                                if (typenode.Checked == false)
                                {
                                    if (typenode.ChildNodes.Count > 0)
                                    {
                                        for (int j = 0; j < typenode.ChildNodes.Count; j++)
                                        {
                                            if (typenode.ChildNodes[j].Checked == false)
                                            {
                                                DataRow rremoveparams = dtRemovePara.NewRow();
                                                rremoveparams["TestCatID"] = testcatid.ToString();
                                                rremoveparams["TestTypeID"] = typeid;
                                                rremoveparams["ParaID"] = typenode.ChildNodes[j].Value;
                                                rremoveparams["ParaNm"] = typenode.ChildNodes[j].Text;
                                                dtRemovePara.Rows.Add(rremoveparams);
                                            }
                                        }
                                    }
                                }
                            }
                            // Specimen table 1 rows of this category are dropped as well; their
                            // category ID is parsed as Int16 before the comparison.
                            if(Session["SpecimenPara"] != null && Convert.ToString(Session["SpecimenPara"]) != "")
                            {
                                dsspecpara = (DataSet)Session["SpecimenPara"];
                                if(dsspecpara.Tables.Count>0 && dsspecpara.Tables[1].Rows.Count>0)
                                {
                                    for(int vp=0;vp<dsspecpara.Tables[1].Rows.Count;vp++)
                                    {
                                        if(testcatid==Convert.ToInt16(Convert.ToString(dsspecpara.Tables[1].Rows[vp]["TestCatID"])))
                                        {
                                            DataRow  rremoveparams = dtRemovePara.NewRow();
                                                rremoveparams["TestCatID"] = Convert.ToString(dsspecpara.Tables[1].Rows[vp]["TestCatID"]);
                                                rremoveparams["TestTypeID"] = Convert.ToString(dsspecpara.Tables[1].Rows[vp]["TestTypeID"]);
                                                rremoveparams["ParaID"] = Convert.ToString(dsspecpara.Tables[1].Rows[vp]["ParaID"]);
                                                rremoveparams["ParaNm"] = Convert.ToString(dsspecpara.Tables[1].Rows[vp]["ParaNm"]);
                                                dtRemovePara.Rows.Add(rremoveparams);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }

            }
            // Must follow the table building, because fnupdateItem and fnUpdateSamplePara read dt
            // and dtRemovePara.
            fnupdateItem();
        }

    /// <summary>
    /// Copies the specification ID from hdnSpecid into ViewState when present and reloads the grade
    /// list for it from sp_tbSpecification with flag 3. Both branches end with "Select" at index 0,
    /// inserted after DataBind so the binding does not drop it.
    /// </summary>
    protected void txteditSpecification_TextChanged(object sender, EventArgs e)
    {
        if (hdnSpecid.Value != "")
        {
            ViewState["SpecID"] = hdnSpecid.Value;
        }
        ddleditGrade.Items.Clear();
        dbobj.dbManager.Open();
        dbobj.dbManager.CreateParameters(7);
        dbobj.dbManager.AddParameters(0, "@flag", 3, ParameterDirection.Input);
        dbobj.dbManager.AddParameters(1, "@SpecID", hdnSpecid.Value, ParameterDirection.Input);
        dbobj.dbManager.AddParameters(2, "@SpecNm", DateTime.Now, ParameterDirection.Input);
        dbobj.dbManager.AddParameters(3, "@SpecDescription", "", ParameterDirection.Input);
        dbobj.dbManager.AddParameters(4, "@ResultId", 0, ParameterDirection.Output);
        dbobj.dbManager.AddParameters(5, "@OutParaID", "inoutparam", ParameterDirection.Output, 150);
        dbobj.dbManager.AddParameters(6, "@OutParaTable", "inoutparam", ParameterDirection.Output, 150);
        DataSet ds = dbobj.dbManager.ExecuteDataSet(CommandType.StoredProcedure, "sp_tbSpecification");
        dbobj.dbManager.Close();
        dbobj.dbManager.Dispose();
        if (ds.Tables[0].Rows.Count > 0)
        {
            ddleditGrade.DataSource = ds.Tables[0];
            ddleditGrade.DataTextField = "GradeCode";
            ddleditGrade.DataValueField = "GradeCode";
            ddleditGrade.DataBind();
            ddleditGrade.Items.Insert(0, "Select");
        }
        else
        {
            ddleditGrade.Items.Insert(0, "Select");
        }
    }


    /// <summary>
    /// Saves the item in steps: it prepares the returnable flag and the registration date text,
    /// looks up the specification ID by name, fetches one grade ID per distinct test type in dt,
    /// reads the current status with flag 18 and updates the item with flag 4. Only when the
    /// update's ResultId output reads "0" does it write a success audit entry and call
    /// fnUpdateSamplePara; otherwise it writes a NotAdded audit entry. Both paths end with a
    /// startup script that shows a message and closes the window.
    /// </summary>
    public void fnupdateItem()
    {
        string msg = string.Empty;
        string target = string.Empty;
        string strreturnable = "";
        string editgradeid = "";
        string status = "";
        // strreturnable stays empty when neither radio button is checked.
        if (rdbtneditYes.Checked)
        {
            strreturnable = "1";
        }
        else if (rdbtneditNo.Checked)
        {
            strreturnable = "0";
        }
        int specid = 0;
        int gradeid = 0;
        ArrayList altesttype = new ArrayList();
        string dt1 = "";
        DateTime systemdate = DateTime.Now;
        DateTime regdate ;
        regdate = new DateTime ();
        // The box text is parsed with the current culture and formatted as month, day and year.
        // The replaces turn '-' into '/', then every '/' into '-', and a '.' separator into '/';
        // the '/' to '-' replace after this if-else then gives the result '-' separators for
        // cultures using '/', '-' or '.'.
        if (txtRegDate.Text!="")
        {
            regdate = Convert.ToDateTime(txtRegDate.Text);
            dt1 = regdate.Date.ToString("MM/dd/yyyy");
            if (dt1.Contains("-"))
            {
                dt1 = dt1.Replace("-", "/");
            }
            if (dt1.Contains("/"))
            {
                dt1 = dt1.Replace("/", "-");
            }
            if (dt1.Contains("."))
            {
                dt1 = dt1.Replace(".", "/");
            }
        }
        else
        {
            // Without a registration date the current time is used in "MM/dd/yy hh:mm" form, with
            // a 12-hour hour and no AM/PM marker. The same replaces, plus the one after this
            // if-else, give '-' separators in the date part and leave ':' in the time.
            dt1 = systemdate.ToString("MM/dd/yy hh:mm");
            if (dt1.Contains("-"))
            {
                dt1 = dt1.Replace("-", "/");
            }
            if (dt1.Contains("/"))
            {
                dt1 = dt1.Replace("/", "-");
            }
            
            if (dt1.Contains("."))
            {
                dt1 = dt1.Replace(".", "/");
            }
        }

        // dt2 gets '-' and '.' turned into '/'.
        string dt2 = systemdate.ToString("MM/dd/yy hh:mm");
        if (dt2.Contains("-"))
        {
            dt2 = dt2.Replace("-", "/");
        }
        // This replace gives dt1 its final '-' separators before it is sent as @RegistrationDate.
        if (dt1.Contains("/"))
        {
            dt1 = dt1.Replace("/", "-");
        }

        if (dt2.Contains("."))
        {
            dt2 = dt2.Replace(".", "/");
        }

        // The specification is resolved from its trimmed name with flag 8. An empty box leaves
        // specid at 0, which skips the grade step and stores "0" as the specification.
        if (txteditSpecification.Text != ""  )
        {

            dbobj.dbManager.Open();
            dbobj.dbManager.CreateParameters(7);
            dbobj.dbManager.AddParameters(0, "@flag", 8, ParameterDirection.Input);
            dbobj.dbManager.AddParameters(1, "@SpecID", 0, ParameterDirection.Input);
            dbobj.dbManager.AddParameters(2, "@SpecNm", txteditSpecification.Text.Trim(), ParameterDirection.Input);
            dbobj.dbManager.AddParameters(3, "@SpecDescription", "", ParameterDirection.Input);
            dbobj.dbManager.AddParameters(4, "@ResultId", 0, ParameterDirection.Output);
            dbobj.dbManager.AddParameters(5, "@OutParaID", "inoutparam", ParameterDirection.Output, 150);
            dbobj.dbManager.AddParameters(6, "@OutParaTable", "inoutparam", ParameterDirection.Output, 150);
            specid = Convert.ToInt32(dbobj.dbManager.ExecuteScalar(CommandType.StoredProcedure, "sp_tbSpecification"));
            dbobj.dbManager.Close();
            dbobj.dbManager.Dispose();
        }
       

        // Collects the distinct test type IDs of the keep rows. The column holds ints and
        // ArrayList.Contains compares boxed ints by value, so rows with types 4, 4 and 7 give 4
        // and 7.
        if (dt.Rows.Count > 0)
        {
            for (int ic = 0; ic < dt.Rows.Count; ic++)
            {
                if (!altesttype.Contains(dt.Rows[ic]["TestTypeID"]))
                {
                    altesttype.Add(dt.Rows[ic]["TestTypeID"]);
                }
            }
        }
        // One grade ID is fetched per test type with flag 11 and the selected grade code, and the
        // IDs are joined with commas: types 4 and 7 returning 12 and 15 give "12,15", sent as
        // @Grade.
        if (specid != 0)
        {
            if (altesttype.Count > 0)
            {
                for (int ij = 0; ij < altesttype.Count; ij++)
                {


                    dbobj.dbManager.Open();
                    dbobj.dbManager.CreateParameters(9);
                    dbobj.dbManager.AddParameters(0, "@flag", 11, ParameterDirection.Input);
                    dbobj.dbManager.AddParameters(1, "@GradeID", "0", ParameterDirection.Input);
                        dbobj.dbManager.AddParameters(2, "@SpecID", Convert.ToInt32(specid), ParameterDirection.Input);
                    dbobj.dbManager.AddParameters(3, "@TestTypeID", Convert.ToInt32(altesttype[ij].ToString()), ParameterDirection.Input);
                    dbobj.dbManager.AddParameters(4, "@GradeCode", ddleditGrade.SelectedValue, ParameterDirection.Input);
                    dbobj.dbManager.AddParameters(5, "@GradeDescription", "", ParameterDirection.Input);
                    dbobj.dbManager.AddParameters(6, "@ResultId", "inoutparam", ParameterDirection.Output, 150);
                    dbobj.dbManager.AddParameters(7, "@OutParaID", "inoutparam", ParameterDirection.Output, 150);
                    dbobj.dbManager.AddParameters(8, "@OutParaTable", "inoutparam", ParameterDirection.Output, 150);
                    gradeid = Convert.ToInt32(dbobj.dbManager.ExecuteScalar(CommandType.StoredProcedure, "sp_tbGradeMaster"));
                    if(editgradeid=="")
                    {
                        editgradeid = gradeid.ToString();
                    }
                    else
                    {
                        editgradeid = editgradeid + "," + gradeid.ToString();
                    }
                    dbobj.dbManager.Close();
                    dbobj.dbManager.Dispose();
                }
            }
        }

        // Reads the item's current status with flag 18 before the update. status stays empty when
        // no row or an empty value comes back, ViewState["SampleStatus"] is set only when a row is
        // read, and the status is sent back unchanged in the update.
        dbobj.dbManager.Open();
        dbobj.dbManager.CreateParameters(15);
        dbobj.dbManager.AddParameters(0, "@flag", 18, ParameterDirection.Input);
        dbobj.dbManager.AddParameters(1, "@ItemID", ItemID, ParameterDirection.Input);
        dbobj.dbManager.AddParameters(2, "@ChallanID", 0, ParameterDirection.Input);
        dbobj.dbManager.AddParameters(3, "@ItemNm", "", ParameterDirection.Input);
        dbobj.dbManager.AddParameters(4, "@ItemDescription", "", ParameterDirection.Input);
        dbobj.dbManager.AddParameters(5, "@Qty", "0", ParameterDirection.Input);
        dbobj.dbManager.AddParameters(6, "@Returnable", "0", ParameterDirection.Input);
        dbobj.dbManager.AddParameters(7, "@Specification", "", ParameterDirection.Input);
        dbobj.dbManager.AddParameters(8, "@Grade", "", ParameterDirection.Input);
        dbobj.dbManager.AddParameters(9, "@Status", "", ParameterDirection.Input);
        dbobj.dbManager.AddParameters(10, "@SpecimenID", 0, ParameterDirection.Input);
        dbobj.dbManager.AddParameters(11, "@RegistrationDate", DateTime.Now, ParameterDirection.Input);
        dbobj.dbManager.AddParameters(12, "@ResultId", 0, ParameterDirection.Output);
        dbobj.dbManager.AddParameters(13, "@OutParaID", "inoutparam", ParameterDirection.Output, 150);
        dbobj.dbManager.AddParameters(14, "@OutParaTable", "inoutparam", ParameterDirection.Output, 150);
        dbobj.dbManager.ExecuteReader(CommandType.StoredProcedure, "sp_tbChallanItem");
        if (dbobj.dbManager.DataReader.Read())
        {
            if (Convert.ToString(dbobj.dbManager.DataReader["Status"]) != "")
            {
                status = Convert.ToString(dbobj.dbManager.DataReader["Status"]);

            }
            ViewState["SampleStatus"] = status.ToString();
        }
        dbobj.dbManager.Close();
        dbobj.dbManager.Dispose();
        dbobj.dbManager.Open();
        dbobj.dbManager.CreateParameters(15);
        // Flag 4 writes name, description, returnable flag, specification, grades, status,
        // specimen and registration date; @Qty goes as 0 and @ChallanID as an empty string.
        dbobj.dbManager.AddParameters(0, "@flag", 4, ParameterDirection.Input);
        dbobj.dbManager.AddParameters(1, "@ItemID", ItemID, ParameterDirection.Input);
        dbobj.dbManager.AddParameters(2, "@ChallanID", "", ParameterDirection.Input);
        dbobj.dbManager.AddParameters(3, "@ItemNm", txtEditItemNm.Text, ParameterDirection.Input);
        dbobj.dbManager.AddParameters(4, "@ItemDescription", txtEditItemDesc.Text, ParameterDirection.Input);
        dbobj.dbManager.AddParameters(5, "@Qty", 0, ParameterDirection.Input);
        dbobj.dbManager.AddParameters(6, "@Returnable", Convert.ToString(strreturnable), ParameterDirection.Input);
        if (specid!= 0 )
        {
            dbobj.dbManager.AddParameters(7, "@Specification", specid, ParameterDirection.Input);
        }else
        {
            dbobj.dbManager.AddParameters(7, "@Specification", "0", ParameterDirection.Input);
        }
        if (editgradeid != "")
        {
            dbobj.dbManager.AddParameters(8, "@Grade", editgradeid, ParameterDirection.Input);
        }
        else
        {
            dbobj.dbManager.AddParameters(8, "@Grade", "", ParameterDirection.Input);
        }
        dbobj.dbManager.AddParameters(9, "@Status", status, ParameterDirection.Input);
        // The "Select" entry stands for specimen "0".
        if (ddlSpcimenn.SelectedValue != "Select")
        {
            dbobj.dbManager.AddParameters(10, "@SpecimenID", Convert.ToInt32(ddlSpcimenn.SelectedValue), ParameterDirection.Input);
        }
        else
        {
            dbobj.dbManager.AddParameters(10, "@SpecimenID", "0", ParameterDirection.Input);
        }
        dbobj.dbManager.AddParameters(11, "@RegistrationDate", dt1, ParameterDirection.Input);
        dbobj.dbManager.AddParameters(12, "@ResultId", 0, ParameterDirection.Output);
        dbobj.dbManager.AddParameters(13, "@OutParaID", "inoutparam", ParameterDirection.Output, 150);
        dbobj.dbManager.AddParameters(14, "@OutParaTable", "inoutparam", ParameterDirection.Output, 150);
        dbobj.dbManager.ExecuteNonQuery(CommandType.StoredProcedure, "sp_tbChallanItem");
        dbobj.dbManager.Close();
        dbobj.dbManager.Dispose();

        int sampleid = 0;
        string Reason = "";
        // The outputs are read from dbManager.Parameters after Close and Dispose, so that
        // collection must still hold the update's values: index 12 is @ResultId, and indexes 13
        // and 14 are read as the sample ID and the reason.
        if (dbobj.dbManager.Parameters[12].Value.ToString().Trim() == "0")
            {

                 if (dbobj.dbManager.Parameters[13].Value.ToString().Trim() != "")
                {
                    sampleid = Convert.ToInt32(dbobj.dbManager.Parameters[13].Value.ToString().Trim());
                }
                if (dbobj.dbManager.Parameters[14].Value.ToString().Trim() != "")
                {
                    Reason = dbobj.dbManager.Parameters[14].Value.ToString().Trim();
                }
                // The audit entry records the user from Session["UserId"], which Convert.ToInt32
                // turns into 0 when missing, the EditSample category, the SampleUpdated comment
                // and the status read before the update.
                clsFunction objfunction = new clsFunction();
                systemdate = DateTime.Now;
                // A fresh timestamp for the audit, with '-' and '.' turned into '/'.
                dt2 = systemdate.ToString("MM/dd/yy hh:mm");
                if (dt2.Contains("-"))
                {
                    dt2 = dt2.Replace("-", "/");
                }
                if (dt1.Contains("/"))
                {
                    dt1 = dt1.Replace("/", "-");
                }
                if (dt2.Contains("."))
                {
                    dt2 = dt2.Replace(".", "/");
                }
                objfunction.Insert_AuditData(Convert.ToInt32(Session["UserId"]), dt2, Convert.ToInt32(clsFunction.eActionCategory.EditSample), sampleid, Reason, Convert.ToInt32(clsFunction.eActionComment.SampleUpdated), status);

            // Test detail rows are written only after the item update has reported success.
            fnUpdateSamplePara();

            msg = " Sample Updated Successfully. ";
            // The script alerts, closes this window and reloads the page that opened it.
            target = "<script language=\"javascript\"> alert('" + msg + "');window.close(); window.opener.location.reload();</script>";
            System.Web.UI.ScriptManager.RegisterStartupScript(this.Page, typeof(Page), "UserMessage", target, false);

        }
            else
            {
                clsFunction objfunction = new clsFunction();
                systemdate = DateTime.Now;
                // On failure the audit gets a "dd-MM-yyyy hh:mm:ss" timestamp, the NotAdded
                // comment and the fixed status "Received"; sampleid and Reason are still 0 and
                // empty on this path.
                dt2 = systemdate.ToString("dd-MM-yyyy hh:mm:ss");

                objfunction.Insert_AuditData(Convert.ToInt32(Session["UserId"]), dt2, Convert.ToInt32(clsFunction.eActionCategory.EditSample), sampleid, Reason, Convert.ToInt32(clsFunction.eActionComment.NotAdded), "Received");

                   
                    msg = " Sample Not Updated Successfully. ";
                    target = "<script language=\"javascript\">alert('" + msg + "');window.close(); </script>";
                    System.Web.UI.ScriptManager.RegisterStartupScript(this.Page, typeof(Page), "UserMessage", target, false);            
            }
    }



    /// <summary>
    /// Writes per-parameter test detail rows for the item in two passes, first for dtRemovePara and
    /// then for dt. It looks up the item's TestID as getQuantity does, and for each row finds the
    /// category quantity by checking five fixed quantity boxes whose ID suffix equals the row's
    /// TestCatID. Nothing runs when ItemID is 0. Box text must be a whole number within Int16
    /// range, or Convert.ToInt16 throws.
    /// </summary>
    public void fnUpdateSamplePara()
    {
        int TestID = 0;
        int Quantity = 0;

        if (ItemID != 0)
        {
            dbobj.dbManager.Open();
            dbobj.dbManager.CreateParameters(12);
            dbobj.dbManager.AddParameters(0, "@flag", 3, ParameterDirection.Input);
            dbobj.dbManager.AddParameters(1, "@TestID", 0, ParameterDirection.Input);
            dbobj.dbManager.AddParameters(2, "@TestedDate", DateTime.Now, ParameterDirection.Input);
            dbobj.dbManager.AddParameters(3, "@ItemID", ItemID, ParameterDirection.Input);
            dbobj.dbManager.AddParameters(4, "@Result", "", ParameterDirection.Input);
            dbobj.dbManager.AddParameters(5, "@Remark", "", ParameterDirection.Input);
            dbobj.dbManager.AddParameters(6, "@Assignedto", 0, ParameterDirection.Input);
            dbobj.dbManager.AddParameters(7, "@AssignedDate", DateTime.Now, ParameterDirection.Input);
            dbobj.dbManager.AddParameters(8, "@Department", "0", ParameterDirection.Input);
            dbobj.dbManager.AddParameters(9, "@ResultId", 0, ParameterDirection.Output);
            dbobj.dbManager.AddParameters(10, "@OutParaID", "inoutparam", ParameterDirection.Output, 150);
            dbobj.dbManager.AddParameters(11, "@OutParaTable", "inoutparam", ParameterDirection.Output, 150);
            dbobj.dbManager.ExecuteNonQuery(CommandType.StoredProcedure, "sp_tbSampleTest");
            // A TestID is taken only when the output at index 9 reads "1" and index 10 is not
            // empty; otherwise the calls below run with TestID 0.
            if (dbobj.dbManager.Parameters[9].Value.ToString().Trim() == "1" && dbobj.dbManager.Parameters[10].Value.ToString().Trim() != "")
            {
                TestID = Convert.ToInt32(dbobj.dbManager.Parameters[10].Value.ToString().Trim());
            }
            dbobj.dbManager.Close();
            dbobj.dbManager.Dispose();
            if (dtRemovePara.Rows.Count > 0)
            {
                // Quantity1 is declared before the row loop, so a row that skips the stored-count
                // lookup reuses the value from an earlier row.
                int Quantity1 = 0;
                for (int a = 0; a < dtRemovePara.Rows.Count; a++)
                {
                    // Qty acts as a found marker: it takes the category ID from the first box
                    // whose suffix matches and blocks the later boxes, while Quantity takes that
                    // box's text. For a row with TestCatID 2, the box ending "_1" is skipped, the
                    // box ending "_2" sets Qty to 2 and Quantity to its text, say 3, and the rest
                    // are skipped.
                    int Qty = 0;
                    Quantity = 0;

                  TextBox txtmechanical = (TextBox)divtree.FindControl("txtMechanicalTest_1");
                    TextBox txtchemical = (TextBox)divtree.FindControl("txtChemicalTest_2");
                    TextBox txtmicro = (TextBox)divtree.FindControl("txtMicrostructure_3");
                    TextBox txtmetal = (TextBox)divtree.FindControl("txtMetallographic_4");
                    TextBox txtcorr = (TextBox)divtree.FindControl("txtCorrosion_5");
                    if (txtmechanical != null && Qty == 0)
                    {
                        string mechvalue = txtmechanical.ID;
                        // ser[1] is the part after the first '_', which addTestCatCheckBox filled
                        // with the category ID.
                        string[] ser = mechvalue.Split('_');
                        if (Convert.ToInt16(ser[1]) == Convert.ToInt32(dtRemovePara.Rows[a]["TestCatID"]))
                        {
                            Qty = Convert.ToInt16(ser[1]);
                            if (txtmechanical.Text != "" && Qty == Convert.ToInt32(dtRemovePara.Rows[a]["TestCatID"]))
                            {
                                Quantity = Convert.ToInt16(txtmechanical.Text);
                            }
                        }
                    }
                    if (txtchemical != null && Qty == 0)
                    {
                        string chemicalvalue = txtchemical.ID;
                        string[] ser = chemicalvalue.Split('_');
                        if (Convert.ToInt16(ser[1]) == Convert.ToInt32(dtRemovePara.Rows[a]["TestCatID"]))
                        {
                            Qty = Convert.ToInt16(ser[1]);
                            if (txtchemical.Text != "" && Qty == Convert.ToInt32(dtRemovePara.Rows[a]["TestCatID"]))
                            {
                                Quantity = Convert.ToInt16(txtchemical.Text);
                            }
                        }
                    }

                    if (txtmicro != null && Qty == 0)
                    {
                        string microvalue = txtmicro.ID;
                        string[] ser = microvalue.Split('_');
                        if (Convert.ToInt16(ser[1]) == Convert.ToInt32(dtRemovePara.Rows[a]["TestCatID"]))
                        {
                            Qty = Convert.ToInt16(ser[1]);
                            if (txtmicro.Text != "" && Qty == Convert.ToInt32(dtRemovePara.Rows[a]["TestCatID"]))
                            {
                                Quantity = Convert.ToInt16(txtmicro.Text);
                            }
                        }
                    }

                    if (txtmetal != null && Qty == 0)
                    {
                        string metalvalue = txtmetal.ID;
                        string[] ser = metalvalue.Split('_');
                        if (Convert.ToInt16(ser[1]) == Convert.ToInt32(dtRemovePara.Rows[a]["TestCatID"]))
                        {
                            Qty = Convert.ToInt16(ser[1]);
                            if (txtmetal.Text != "" && Qty == Convert.ToInt32(dtRemovePara.Rows[a]["TestCatID"]))
                            {
                                Quantity = Convert.ToInt16(txtmetal.Text);
                            }
                        }
                    }

                    if (txtcorr != null && Qty == 0)
                    {
                        string corrvalue = txtcorr.ID;
                        string[] ser = corrvalue.Split('_');
                        if (Convert.ToInt16(ser[1]) == Convert.ToInt32(dtRemovePara.Rows[a]["TestCatID"]))
                        {
                            Qty = Convert.ToInt16(ser[1]);
                            if (txtcorr.Text != "" && Qty == Convert.ToInt32(dtRemovePara.Rows[a]["TestCatID"]))
                            {
                                Quantity = Convert.ToInt16(txtcorr.Text);
                            }
                        }
                    }

                    // The stored count for the type is read with sp_tbSampleTestType flag 3 only
                    // when a box matched and the row names a type.
                    if (Qty == Convert.ToInt32(dtRemovePara.Rows[a]["TestCatID"]) && Convert.ToString(dtRemovePara.Rows[a]["TestTypeID"]) != "")
                    {
                        dbobj.dbManager.Open();
                        dbobj.dbManager.CreateParameters(7);
                        dbobj.dbManager.AddParameters(0, "@flag", 3, ParameterDirection.Input);
                        dbobj.dbManager.AddParameters(1, "@TestID", TestID, ParameterDirection.Input);
                        dbobj.dbManager.AddParameters(2, "@TestTypeID", Convert.ToInt32(dtRemovePara.Rows[a]["TestTypeID"]), ParameterDirection.Input);
                        dbobj.dbManager.AddParameters(3, "@Quantity", "0", ParameterDirection.Input);
                        dbobj.dbManager.AddParameters(4, "@ResultId", 0, ParameterDirection.Output);
                        dbobj.dbManager.AddParameters(5, "@OutParaID", "inoutparam", ParameterDirection.Output, 150);
                        dbobj.dbManager.AddParameters(6, "@OutParaTable", "inoutparam", ParameterDirection.Output, 150);
                        Quantity1 = Convert.ToInt32(dbobj.dbManager.ExecuteScalar(CommandType.StoredProcedure, "sp_tbSampleTestType"));
                        dbobj.dbManager.Close();
                        dbobj.dbManager.Dispose();
                    }
                    // A box quantity of 0, including no matching box, calls sp_tbSampleTestDetails
                    // with flag 21 once; a stored count above the box quantity calls flag 18 once
                    // with that count as the iteration; otherwise flag 9 runs once per iteration
                    // from 1 to the box quantity. With Quantity 3, Quantity1 5 gives one flag 18
                    // call with iteration 5, and Quantity1 2 gives flag 9 calls for iterations 1,
                    // 2 and 3.
                    if (Quantity == 0)
                    {
                        dbobj.dbManager.Open();
                        dbobj.dbManager.CreateParameters(11);
                        dbobj.dbManager.AddParameters(0, "@flag", 21, ParameterDirection.Input);
                        dbobj.dbManager.AddParameters(1, "@TestID", TestID, ParameterDirection.Input);
                        dbobj.dbManager.AddParameters(2, "@ItemID", ItemID, ParameterDirection.Input);
                        dbobj.dbManager.AddParameters(3, "@ParaID", Convert.ToInt32(dtRemovePara.Rows[a]["ParaID"]), ParameterDirection.Input);
                        dbobj.dbManager.AddParameters(4, "@TestTypeID", Convert.ToInt32(dtRemovePara.Rows[a]["TestTypeID"]), ParameterDirection.Input);
                        dbobj.dbManager.AddParameters(5, "@SampleIterationNo", 0, ParameterDirection.Input);
                        dbobj.dbManager.AddParameters(6, "@Result", "", ParameterDirection.Input);
                        dbobj.dbManager.AddParameters(7, "@Remark", "", ParameterDirection.Input);
                        dbobj.dbManager.AddParameters(8, "@ResultId", 0, ParameterDirection.Output);
                        dbobj.dbManager.AddParameters(9, "@OutParaID", "inoutparam", ParameterDirection.Output, 150);
                        dbobj.dbManager.AddParameters(10, "@OutParaTable", "inoutparam", ParameterDirection.Output, 150);
                        dbobj.dbManager.ExecuteNonQuery(CommandType.StoredProcedure, "sp_tbSampleTestDetails");
                        dbobj.dbManager.Close();
                        dbobj.dbManager.Dispose();
                    }
                    else if (Quantity1 > Quantity && Quantity != 0)
                        {
                            dbobj.dbManager.Open();
                            dbobj.dbManager.CreateParameters(11);
                            dbobj.dbManager.AddParameters(0, "@flag", 18, ParameterDirection.Input);
                            dbobj.dbManager.AddParameters(1, "@TestID", TestID, ParameterDirection.Input);
                            dbobj.dbManager.AddParameters(2, "@ItemID", ItemID, ParameterDirection.Input);
                            dbobj.dbManager.AddParameters(3, "@ParaID", Convert.ToInt32(dtRemovePara.Rows[a]["ParaID"]), ParameterDirection.Input);
                            dbobj.dbManager.AddParameters(4, "@TestTypeID", Convert.ToInt32(dtRemovePara.Rows[a]["TestTypeID"]), ParameterDirection.Input);
                            dbobj.dbManager.AddParameters(5, "@SampleIterationNo", Convert.ToInt32(Quantity1), ParameterDirection.Input);
                            dbobj.dbManager.AddParameters(6, "@Result", "", ParameterDirection.Input);
                            dbobj.dbManager.AddParameters(7, "@Remark", "", ParameterDirection.Input);
                            dbobj.dbManager.AddParameters(8, "@ResultId", 0, ParameterDirection.Output);
                            dbobj.dbManager.AddParameters(9, "@OutParaID", "inoutparam", ParameterDirection.Output, 150);
                            dbobj.dbManager.AddParameters(10, "@OutParaTable", "inoutparam", ParameterDirection.Output, 150);
                            dbobj.dbManager.ExecuteNonQuery(CommandType.StoredProcedure, "sp_tbSampleTestDetails");
                            dbobj.dbManager.Close();
                            dbobj.dbManager.Dispose();
                        }
                        else if (Quantity != 0)
                        {
                            for (int v = 1; v <= Quantity; v++)
                            {
                                
                                dbobj.dbManager.Open();
                                dbobj.dbManager.CreateParameters(11);
                                dbobj.dbManager.AddParameters(0, "@flag", 9, ParameterDirection.Input);
                                dbobj.dbManager.AddParameters(1, "@TestID", TestID, ParameterDirection.Input);
                                dbobj.dbManager.AddParameters(2, "@ItemID", ItemID, ParameterDirection.Input);
                                dbobj.dbManager.AddParameters(3, "@ParaID", Convert.ToInt32(dtRemovePara.Rows[a]["ParaID"]), ParameterDirection.Input);
                                dbobj.dbManager.AddParameters(4, "@TestTypeID", Convert.ToInt32(dtRemovePara.Rows[a]["TestTypeID"]), ParameterDirection.Input);
                                dbobj.dbManager.AddParameters(5, "@SampleIterationNo", v, ParameterDirection.Input);
                                dbobj.dbManager.AddParameters(6, "@Result", "", ParameterDirection.Input);
                                dbobj.dbManager.AddParameters(7, "@Remark", "", ParameterDirection.Input);
                                dbobj.dbManager.AddParameters(8, "@ResultId", 0, ParameterDirection.Output);
                                dbobj.dbManager.AddParameters(9, "@OutParaID", 0, ParameterDirection.Output, 2);
                                dbobj.dbManager.AddParameters(10, "@OutParaTable", "inoutparam", ParameterDirection.Output, 150);
                                dbobj.dbManager.ExecuteNonQuery(CommandType.StoredProcedure, "sp_tbSampleTestDetails");
                                dbobj.dbManager.Close();
                                dbobj.dbManager.Dispose();
                            }
                        }
                    }
                }
            // The keep pass uses the same box lookup, but every database step below runs only when
            // a box matched the row's category.
            if (dt.Rows.Count > 0)
            {
                int  Quantity1 = 0;
                for (int v = 0; v < dt.Rows.Count; v++)
                {
                    int Qty = 0;
                    Quantity = 0;

                    TextBox txtmechanical = (TextBox)divtree.FindControl("txtMechanicalTest_1");
                    TextBox txtchemical = (TextBox)divtree.FindControl("txtChemicalTest_2");
                    TextBox txtmicro = (TextBox)divtree.FindControl("txtMicrostructure_3");
                    TextBox txtmetal = (TextBox)divtree.FindControl("txtMetallographic_4");
                    TextBox txtcorr = (TextBox)divtree.FindControl("txtCorrosion_5");


                    if (txtmechanical != null && Qty == 0)
                    {
                        string mechvalue = txtmechanical.ID;
                        string[] ser = mechvalue.Split('_');
                        if (Convert.ToInt16(ser[1]) == Convert.ToInt32(dt.Rows[v]["TestCatID"]))
                        {
                            Qty = Convert.ToInt16(ser[1]);
                            if (txtmechanical.Text != "" && Qty == Convert.ToInt32(dt.Rows[v]["TestCatID"]))
                            {
                                Quantity = Convert.ToInt16(txtmechanical.Text);
                            }
                        }
                    }
                    if (txtchemical != null && Qty == 0)
                    {
                        string chemicalvalue = txtchemical.ID;
                        string[] ser = chemicalvalue.Split('_');
                        if (Convert.ToInt16(ser[1]) == Convert.ToInt32(dt.Rows[v]["TestCatID"]))
                        {
                            Qty = Convert.ToInt16(ser[1]);
                            if (txtchemical.Text != "" && Qty == Convert.ToInt32(dt.Rows[v]["TestCatID"]))
                            {
                                Quantity = Convert.ToInt16(txtchemical.Text);
                            }
                        }
                    }

                    if (txtmicro != null && Qty == 0)
                    {
                        string microvalue = txtmicro.ID;
                        string[] ser = microvalue.Split('_');
                        if (Convert.ToInt16(ser[1]) == Convert.ToInt32(dt.Rows[v]["TestCatID"]))
                        {
                            Qty = Convert.ToInt16(ser[1]);
                            if (txtmicro.Text != "" && Qty == Convert.ToInt32(dt.Rows[v]["TestCatID"]))
                            {
                                Quantity = Convert.ToInt16(txtmicro.Text);
                            }
                        }
                    }

                    if (txtmetal != null && Qty == 0)
                    {
                        string metalvalue = txtmetal.ID;
                        string[] ser = metalvalue.Split('_');
                        if (Convert.ToInt16(ser[1]) == Convert.ToInt32(dt.Rows[v]["TestCatID"]))
                        {
                            Qty = Convert.ToInt16(ser[1]);
                            if (txtmetal.Text != "" && Qty == Convert.ToInt32(dt.Rows[v]["TestCatID"]))
                            {
                                Quantity = Convert.ToInt16(txtmetal.Text);
                            }
                        }
                    }

                    if (txtcorr != null && Qty == 0)
                    {
                        string corrvalue = txtcorr.ID;
                        string[] ser = corrvalue.Split('_');
                        if (Convert.ToInt16(ser[1]) == Convert.ToInt32(dt.Rows[v]["TestCatID"]))
                        {
                            Qty = Convert.ToInt16(ser[1]);
                            if (txtcorr.Text != "" && Qty == Convert.ToInt32(dt.Rows[v]["TestCatID"]))
                            {
                                Quantity = Convert.ToInt16(txtcorr.Text);
                            }
                        }
                    }

                    if (Qty == Convert.ToInt32(dt.Rows[v]["TestCatID"]))
                    {
                        // The stored count is read with flag 3 before flag 1 writes the box
                        // quantity for the type, so Quantity1 holds the value from before this
                        // save. This type-level write repeats for every keep row of the same type.
                        if (Convert.ToString(dt.Rows[v]["TestTypeID"]) != "")
                        {
                            dbobj.dbManager.Open();
                            dbobj.dbManager.CreateParameters(7);
                            dbobj.dbManager.AddParameters(0, "@flag", 3, ParameterDirection.Input);
                            dbobj.dbManager.AddParameters(1, "@TestID", TestID, ParameterDirection.Input);
                            dbobj.dbManager.AddParameters(2, "@TestTypeID", Convert.ToInt32(dt.Rows[v]["TestTypeID"]), ParameterDirection.Input);
                            dbobj.dbManager.AddParameters(3, "@Quantity", "0", ParameterDirection.Input);
                            dbobj.dbManager.AddParameters(4, "@ResultId", 0, ParameterDirection.Output);
                            dbobj.dbManager.AddParameters(5, "@OutParaID", "inoutparam", ParameterDirection.Output, 150);
                            dbobj.dbManager.AddParameters(6, "@OutParaTable", "inoutparam", ParameterDirection.Output, 150);
                            Quantity1 = Convert.ToInt32(dbobj.dbManager.ExecuteScalar(CommandType.StoredProcedure, "sp_tbSampleTestType"));
                            dbobj.dbManager.Close();
                            dbobj.dbManager.Dispose();

                            dbobj.dbManager.Open();
                            dbobj.dbManager.CreateParameters(7);
                            dbobj.dbManager.AddParameters(0, "@flag", 1, ParameterDirection.Input);
                            dbobj.dbManager.AddParameters(1, "@TestID", TestID, ParameterDirection.Input);
                            dbobj.dbManager.AddParameters(2, "@TestTypeID", Convert.ToInt32(dt.Rows[v]["TestTypeID"]), ParameterDirection.Input);
                            dbobj.dbManager.AddParameters(3, "@Quantity", Quantity, ParameterDirection.Input);
                            dbobj.dbManager.AddParameters(4, "@ResultId", 0, ParameterDirection.Output);
                            dbobj.dbManager.AddParameters(5, "@OutParaID", "inoutparam", ParameterDirection.Output, 150);
                            dbobj.dbManager.AddParameters(6, "@OutParaTable", "inoutparam", ParameterDirection.Output, 150);
                            dbobj.dbManager.ExecuteNonQuery(CommandType.StoredProcedure, "sp_tbSampleTestType");
                            dbobj.dbManager.Close();
                            dbobj.dbManager.Dispose();
                        }
                        // Reads the test method rows for this test and type with sp_tbTestMethod
                        // flag 3; the reader is drained and closed before dbManager is used again.
                        dbobj.dbManager.Open();
                        dbobj.dbManager.CreateParameters(12);
                        dbobj.dbManager.AddParameters(0, "@flag", 3, ParameterDirection.Input);
                        dbobj.dbManager.AddParameters(1, "@TestMethodID", "0", ParameterDirection.Input);
                        dbobj.dbManager.AddParameters(2, "@TestID", TestID, ParameterDirection.Input);
                        dbobj.dbManager.AddParameters(3, "@TestTypeId", Convert.ToInt32(dt.Rows[v]["TestTypeID"]), ParameterDirection.Input);
                        dbobj.dbManager.AddParameters(4, "@Remark", "", ParameterDirection.Input);
                        dbobj.dbManager.AddParameters(5, "@UserID", "0", ParameterDirection.Input);
                        dbobj.dbManager.AddParameters(6, "@Observation", "--", ParameterDirection.Input);
                        dbobj.dbManager.AddParameters(7, "@AssignedToRole", "0", ParameterDirection.Input);
                        dbobj.dbManager.AddParameters(8, "@TestTypeStatus", "", ParameterDirection.Input);
                        dbobj.dbManager.AddParameters(9, "@ResultId", "inoutparam", ParameterDirection.Output, 150);
                        dbobj.dbManager.AddParameters(10, "@OutParaID", "inoutparam", ParameterDirection.Output, 150);
                        dbobj.dbManager.AddParameters(11, "@OutParaTable", "inoutparam", ParameterDirection.Output, 150);
                        dbobj.dbManager.ExecuteReader(CommandType.StoredProcedure, "sp_tbTestMethod");
                        while (dbobj.dbManager.DataReader.Read())
                        {
                            int TestMethodID = 0;
                            string Remark = "";
                            string Observation = "";
                            if (Convert.ToString(dbobj.dbManager.DataReader["TestMethodID"]) != "")
                            {
                                TestMethodID = Convert.ToInt32(dbobj.dbManager.DataReader["TestMethodID"]);
                            }
                            if (Convert.ToString(dbobj.dbManager.DataReader["Remark"]) != "")
                            {
                                Remark = Convert.ToString(dbobj.dbManager.DataReader["Remark"]);
                            }
                            if (Convert.ToString(dbobj.dbManager.DataReader["Observation"]) != "")
                            {
                                Observation = Convert.ToString(dbobj.dbManager.DataReader["Observation"]);
                            }
                        }
                        dbobj.dbManager.Close();
                        dbobj.dbManager.Dispose();

                        // A stored count above the box quantity calls sp_tbSampleTestDetails flag
                        // 18 once with the stored count as the iteration; otherwise a nonzero box
                        // quantity calls flag 1 once per iteration from 1 upward, and with both at
                        // 0 nothing is written for the row. For Quantity 2 and Quantity1 1, flag 1
                        // runs for iterations 1 and 2.
                        if (Quantity1 > Quantity)
                        {
                            dbobj.dbManager.Open();
                            dbobj.dbManager.CreateParameters(11);
                            dbobj.dbManager.AddParameters(0, "@flag", 18, ParameterDirection.Input);
                            dbobj.dbManager.AddParameters(1, "@TestID", TestID, ParameterDirection.Input);
                            dbobj.dbManager.AddParameters(2, "@ItemID", ItemID, ParameterDirection.Input);
                            dbobj.dbManager.AddParameters(3, "@ParaID", Convert.ToInt32(dt.Rows[v]["ParaID"]), ParameterDirection.Input);
                            dbobj.dbManager.AddParameters(4, "@TestTypeID", Convert.ToInt32(dt.Rows[v]["TestTypeID"]), ParameterDirection.Input);
                            dbobj.dbManager.AddParameters(5, "@SampleIterationNo", Convert.ToInt32(Quantity1), ParameterDirection.Input);
                            dbobj.dbManager.AddParameters(6, "@Result", "", ParameterDirection.Input);
                            dbobj.dbManager.AddParameters(7, "@Remark", "", ParameterDirection.Input);
                            dbobj.dbManager.AddParameters(8, "@ResultId", 0, ParameterDirection.Output);
                            dbobj.dbManager.AddParameters(9, "@OutParaID", "inoutparam", ParameterDirection.Output, 150);
                            dbobj.dbManager.AddParameters(10, "@OutParaTable", "inoutparam", ParameterDirection.Output, 150);
                            dbobj.dbManager.ExecuteNonQuery(CommandType.StoredProcedure, "sp_tbSampleTestDetails");
                            dbobj.dbManager.Close();
                            dbobj.dbManager.Dispose();
                        }
                        else if (Quantity != 0)
                        {
                            for (int w = 1; w <= Quantity; w++)
                            {
                                dbobj.dbManager.Open();
                                dbobj.dbManager.CreateParameters(11);
                                dbobj.dbManager.AddParameters(0, "@flag", 1, ParameterDirection.Input);
                                dbobj.dbManager.AddParameters(1, "@TestID", TestID, ParameterDirection.Input);
                                dbobj.dbManager.AddParameters(2, "@ItemID", ItemID, ParameterDirection.Input);
                                dbobj.dbManager.AddParameters(3, "@ParaID", Convert.ToInt32(dt.Rows[v]["ParaID"]), ParameterDirection.Input);
                                dbobj.dbManager.AddParameters(4, "@TestTypeID", Convert.ToInt32(dt.Rows[v]["TestTypeID"]), ParameterDirection.Input);
                                dbobj.dbManager.AddParameters(5, "@SampleIterationNo", w, ParameterDirection.Input);
                                dbobj.dbManager.AddParameters(6, "@Result", "", ParameterDirection.Input);
                                dbobj.dbManager.AddParameters(7, "@Remark", "", ParameterDirection.Input);
                                dbobj.dbManager.AddParameters(8, "@ResultId", 0, ParameterDirection.Output);
                                dbobj.dbManager.AddParameters(9, "@OutParaID", "inoutparam", ParameterDirection.Output, 150);
                                dbobj.dbManager.AddParameters(10, "@OutParaTable", "inoutparam", ParameterDirection.Output, 150);
                                dbobj.dbManager.ExecuteNonQuery(CommandType.StoredProcedure, "sp_tbSampleTestDetails");
                                dbobj.dbManager.Close();
                                dbobj.dbManager.Dispose();
                            }
                        }
                 }
                }
            }
    }
    }




    /// <summary>
    /// Builds a one-row layout in tdtree with one tree per category, each created with only its
    /// root node and marked PopulateOnDemand so trv_TreeNodePopulate fills it when expanded. The
    /// query also counts each category's test types as childnodecount. Tree IDs here are "trv" plus
    /// the category name without spaces, not "trv" plus the ID as in addTestCatCheckBox.
    /// </summary>
    private void FillTestCategory()
    {
        HtmlTable tbl = new HtmlTable();
        HtmlTableRow tr1 = new HtmlTableRow();
        HtmlTableCell td1;

        DataSet dsTestCat = GetDataSet("select distinct(tbc.TestCatId),TestCatNm,(select count(*) FROM tbTestTypeMaster tbt  WHERE tbc.TestCatID=tbt.TestCatID) childnodecount  from tbTestCategory tbc");
        tr1 = new HtmlTableRow();
        for (int i = 0; i < dsTestCat.Tables[0].Rows.Count; i++)
        {
            td1 = new HtmlTableCell();

            trv = new TreeView();
            string testcat = Convert.ToString(dsTestCat.Tables[0].Rows[i]["TestCatNm"].ToString());
            trv.ID = "trv" + testcat.Replace(" ", "");
            arrTestCategory.Add(trv);

            TreeNode node = new TreeNode();

            node.Text = dsTestCat.Tables[0].Rows[i]["TestCatNm"].ToString();
            node.Value = dsTestCat.Tables[0].Rows[i]["TestCatId"].ToString();

            node.PopulateOnDemand = true;
            node.ShowCheckBox = true;
            trv.Style.Add("text-align", "left");
            node.SelectAction = TreeNodeSelectAction.SelectExpand;
            trv.Nodes.Add(node);
            // The populate handler is attached to each new tree; page objects are recreated per
            // request, so a tree built again must get its handler again for expand postbacks to
            // reach it.
            trv.TreeNodePopulate += new TreeNodeEventHandler(trv_TreeNodePopulate);

            td1.Controls.Add(trv);
            tr1.Controls.Add(td1);

        }
        tbl.Controls.Add(tr1);
        tdtree.Controls.Add(tbl);
    }
    /// <summary>
    /// Adds one on-demand child per test type of the parent category, passing the category ID as a
    /// SQL parameter and recording each child in arrTestType.
    /// </summary>
    private void FillTestType(TreeNode parent)
    {
        DataSet dsTestType = GetDataSet("select distinct(tbt.TestTypeID),TestTypeNm,(select count(*) FROM tbTestParaMaster tbp  WHERE tbp.TestTypeID=tbt.TestTypeID) childnodecount  from tbTestTypeMaster tbt where tbt.TestCatID=@TestCatID", new SqlParameter("@TestCatID", parent.Value));

        foreach (DataRow dr in dsTestType.Tables[0].Rows)
        {
            TreeNode chnode = new TreeNode();
            chnode.Text = dr["TestTypeNm"].ToString();
            chnode.Value = dr["TestTypeID"].ToString();
            chnode.PopulateOnDemand = true;
            arrTestType.Add(chnode);
            chnode.ShowCheckBox = true;
            chnode.SelectAction = TreeNodeSelectAction.SelectExpand;
            parent.ChildNodes.Add(chnode);
        }
    }

    /// <summary>
    /// Adds one leaf per parameter of the test type given by parent.Value, records the first type
    /// node for each parameter in htbpara, and lists parent in arrParaList once; the Contains check
    /// works here because the same parent object is tested on every row.
    /// </summary>
    private void FillParaList(TreeNode parent)
    {
        DataSet dsParaList = GetDataSet("select ParaID,ParaNm from tbTestParaMaster tbp where TestTypeID=@TestTypeID", new SqlParameter("@TestTypeID", parent.Value));
        
        foreach (DataRow dr in dsParaList.Tables[0].Rows)
        {
            TreeNode chnode = new TreeNode();
            chnode.Text = dr["ParaNm"].ToString();
            chnode.Value = dr["ParaID"].ToString();
            chnode.PopulateOnDemand = false;
            chnode.ShowCheckBox = true;
            chnode.SelectAction = TreeNodeSelectAction.SelectExpand;
            parent.ChildNodes.Add(chnode);
            if (!htbpara.Contains(chnode.Value))
            {
                htbpara.Add(chnode.Value, parent);
            }
            if (!arrParaList.Contains(parent))
            {
                arrParaList.Add(parent);
            }

        }
    }
    /// <summary>
    /// Runs an ad hoc SQL text with the given SqlParameter values and returns every result set as a
    /// table of a new DataSet; Fill opens and closes the adapter's own connection. The connection
    /// string entry dbLIMSConnString must exist, because the indexer returns null for a missing
    /// name and ToString then throws. A SqlParameter can belong to only one command, so callers
    /// create fresh ones per call.
    /// </summary>
    private DataSet GetDataSet(string sql, params SqlParameter[] parameters)
    {
        string str = ConfigurationManager.ConnectionStrings["dbLIMSConnString"].ToString();
        SqlDataAdapter obj = new SqlDataAdapter(sql, str);
        obj.SelectCommand.Parameters.AddRange(parameters);
        DataSet ds = new DataSet();
        obj.Fill(ds);
        return ds;
    }


    protected void ddlSpcimenn_SelectedIndexChanged(object sender, EventArgs e)
    {
        if (ddlSpcimenn.SelectedIndex > 0)
        {
            if (ddlSpcimenn.SelectedValue != "Select")
            {
                DataSet dsSpecimens = new DataSet();
                dbobj.dbManager.Open();
                dbobj.dbManager.CreateParameters(9);
                dbobj.dbManager.AddParameters(0, "@flag", 7, ParameterDirection.Input);
                dbobj.dbManager.AddParameters(1, "@SpecimenId", Convert.ToInt32(ddlSpcimenn.SelectedValue), ParameterDirection.Input);
                dbobj.dbManager.AddParameters(2, "@SpecimenNm", "temp", ParameterDirection.Input);
                dbobj.dbManager.AddParameters(3, "@SpecimenDesc", "", ParameterDirection.Input);
                dbobj.dbManager.AddParameters(4, "@TestType", 0, ParameterDirection.Input);
                dbobj.dbManager.AddParameters(5, "@InputType", "", ParameterDirection.Input);
                dbobj.dbManager.AddParameters(6, "@ResultId", "inoutparam", ParameterDirection.Output, 150);
                dbobj.dbManager.AddParameters(7, "@OutParaID", "inoutparam", ParameterDirection.Output, 150);
                dbobj.dbManager.AddParameters(8, "@OutParaTable", "inoutparam", ParameterDirection.Output, 150);
                string InputType = Convert.ToString(dbobj.dbManager.ExecuteScalar(CommandType.StoredProcedure, "sp_tbSpecimenMaster"));
                dbobj.dbManager.Close();
                dbobj.dbManager.Dispose();
                if (InputType != "")
                {

                    dbobj.dbManager.Open();
                    dbobj.dbManager.CreateParameters(9);
                    dbobj.dbManager.AddParameters(0, "@flag", 9, ParameterDirection.Input);
                    dbobj.dbManager.AddParameters(1, "@SpecimenId", ItemID, ParameterDirection.Input);
                    dbobj.dbManager.AddParameters(2, "@SpecimenNm", "temp", ParameterDirection.Input);
                    dbobj.dbManager.AddParameters(3, "@SpecimenDesc", "", ParameterDirection.Input);
                    dbobj.dbManager.AddParameters(4, "@TestType", 2, ParameterDirection.Input);
                    dbobj.dbManager.AddParameters(5, "@InputType", InputType, ParameterDirection.Input);
                    dbobj.dbManager.AddParameters(6, "@ResultId", "inoutparam", ParameterDirection.Output, 150);
                    dbobj.dbManager.AddParameters(7, "@OutParaID", "inoutparam", ParameterDirection.Output, 150);
                    dbobj.dbManager.AddParameters(8, "@OutParaTable", "inoutparam", ParameterDirection.Output, 150);
                    dsSpecimens = dbobj.dbManager.ExecuteDataSet(CommandType.StoredProcedure, "sp_tbSpecimenMaster");
                    dbobj.dbManager.Close();
                    dbobj.dbManager.Dispose();
                    if (dsSpecimens.Tables.Count > 0)
                    {
                        if (dsSpecimens.Tables[0].Rows.Count > 0)
                        {
                            Session["SpecimenPara"] = dsSpecimens;
                        }
                    }
                }
                
            }
        }
    }

    /// <summary>
    /// Handles a grade change. It looks up the specification ID by name and, for a real grade, the
    /// grade's categories (table 0) and parameters (table 1) from sp_tbGradeMaster flag 8. If the
    /// item has an old parameter list that the new grade does not match, the change is refused: a
    /// message is shown, the old grade list, grade and specification name come back and the trees
    /// are pruned to the old parameters. Otherwise the grade data is read again and the trees are
    /// pruned to it.
    /// </summary>
    protected void ddleditGrade_SelectedIndexChanged(object sender, EventArgs e)
    {
        DataSet ds = new DataSet();
            int speceditid = 0;
            bool check = false;
            if(txteditSpecification.Text!="")
            {
               
                dbobj.dbManager.Open();
                dbobj.dbManager.CreateParameters(7);
                dbobj.dbManager.AddParameters(0, "@flag", 8, ParameterDirection.Input);
                dbobj.dbManager.AddParameters(1, "@SpecID", 0, ParameterDirection.Input);
                dbobj.dbManager.AddParameters(2, "@SpecNm", txteditSpecification.Text.Trim(), ParameterDirection.Input);
                dbobj.dbManager.AddParameters(3, "@SpecDescription", "", ParameterDirection.Input);
                dbobj.dbManager.AddParameters(4, "@ResultId", 0, ParameterDirection.Output);
                dbobj.dbManager.AddParameters(5, "@OutParaID", "inoutparam", ParameterDirection.Output, 150);
                dbobj.dbManager.AddParameters(6, "@OutParaTable", "inoutparam", ParameterDirection.Output, 150);
                speceditid = Convert.ToInt32(dbobj.dbManager.ExecuteScalar(CommandType.StoredProcedure, "sp_tbSpecification"));
                dbobj.dbManager.Close();
                dbobj.dbManager.Dispose();
            }
            // Without a real grade, or with specification ID 0, ds stays an empty DataSet; the
            // comparison below then finds no tables, check stays false and the change is accepted.
            if (ddleditGrade.SelectedIndex > 0)
            {
                if ((ddleditGrade.SelectedValue != "Select") && (speceditid != 0))
                {

                    dbobj.dbManager.Open();
                    dbobj.dbManager.CreateParameters(9);
                    dbobj.dbManager.AddParameters(0, "@flag", 8, ParameterDirection.Input);
                    dbobj.dbManager.AddParameters(1, "@GradeID", 0, ParameterDirection.Input);
                    dbobj.dbManager.AddParameters(2, "@SpecID", speceditid, ParameterDirection.Input);
                    dbobj.dbManager.AddParameters(3, "@TestTypeID", 0, ParameterDirection.Input);
                    dbobj.dbManager.AddParameters(4, "@GradeCode", Convert.ToString(ddleditGrade.SelectedItem), ParameterDirection.Input);
                    dbobj.dbManager.AddParameters(5, "@GradeDescription", "", ParameterDirection.Input);
                    dbobj.dbManager.AddParameters(6, "@ResultId", 0, ParameterDirection.Output);
                    dbobj.dbManager.AddParameters(7, "@OutParaID", "inoutparam", ParameterDirection.Output, 150);
                    dbobj.dbManager.AddParameters(8, "@OutParaTable", "inoutparam", ParameterDirection.Output, 150);
                    ds = dbobj.dbManager.ExecuteDataSet(CommandType.StoredProcedure, "sp_tbGradeMaster");
                    dbobj.dbManager.Close();
                    dbobj.dbManager.Dispose();
                }
            }
            int count = 0;
            int oldparacount = 0;
            DataTable dt = new DataTable();
            System.Data.DataTable dtold = new System.Data.DataTable();
            // The comparison runs only when Session holds an old parameter list, which
            // GetItemDetails stores for Assigned, Tested and ReAssigned items.
            if (Convert.ToString(Session["OldParaList"]) != "")
            {
                
                    dtold = (DataTable)Session["OldParaList"];
                    dt = dtold.Copy();
                    if (dt.Rows.Count > 0)
                    {

                         oldparacount = dt.Rows.Count;
                        // For each old row only the first new table 1 row of the same category is
                        // compared: an equal ParaID counts as kept and that new row is deleted, a
                        // different one sets check, which stops all further counting, and an empty
                        // table 1 sets check at once. Old rows (1,P1),(1,P2) against new rows
                        // (1,P1),(1,P2) count 2 and pass; against (1,P2),(1,P1) the first compare
                        // sets check with count 0, so the change is refused.
                        for (int i = 0; i < dt.Rows.Count; i++)
                        {
                            if (ds.Tables.Count>0)
                            {
                                if (ds.Tables[1].Rows.Count > 0)
                                {
                                    for (int j = 0; j < ds.Tables[1].Rows.Count; j++)
                                    {
                                        if (Convert.ToString(dt.Rows[i]["TestCatID"]) == Convert.ToString(ds.Tables[1].Rows[j]["TestCatID"]) && check == false)
                                        {
                                            check = false;
                                            if (Convert.ToString(dt.Rows[i]["ParaID"]) == Convert.ToString(ds.Tables[1].Rows[j]["ParaID"]))
                                            {
                                                count++;
                                                check = false;
                                                ds.Tables[1].Rows[j].Delete();
                                                ds.Tables[1].AcceptChanges();
                                                break;
                                            }
                                            else if (Convert.ToString(dt.Rows[i]["ParaID"]) != Convert.ToString(ds.Tables[1].Rows[j]["ParaID"])&& check==false)
                                            {
                                                check = true;
                                                break;
                                            }
                                        }
                                        
                                    }

                                }
                                else
                                {
                                    check = true;
                                    break;
                                }
                            }
                        }
                    }
                
            }
            System.Data.DataTable dteditpara = new System.Data.DataTable();
            string msg = string.Empty;
            string target = string.Empty;
          // The change is refused only when a mismatch was seen and fewer old rows matched than
          // the old list holds.
          if(check==true && count<oldparacount)
            {
                msg = "You Can Not Change Grade";
                target = "<script language=\"javascript\">alert('" + msg + "'); </script>";
                System.Web.UI.ScriptManager.RegisterStartupScript(this.Page, typeof(Page), "Uswew", target, false);
                if (hdnoldspecid.Value != "")
                {
                    // Reloads the grades of the original specification, whose ID is parsed as
                    // Int16.
                    getEditGrade(Convert.ToInt16(hdnoldspecid.Value));
                }
                // The original grade code and specification name come back from the hidden fields
                // set by GetItemDetails.
                ddleditGrade.SelectedValue = hdnoldgradecode.Value;
                txteditSpecification.Text = hdnoldSpecNm.Value;
                // The old list is copied so that the deletes made while matching leave the Session
                // table intact.
                dtoldPara = (DataTable)Session["OldParaList"];
                dteditpara = dtoldPara.Copy();
                //type or paras
                ArrayList alparatv = new ArrayList();
                alparatv.AddRange(arrTreeView.ToArray());
                if (alparatv.Count > 0)
                {
                    // Each tree is compared with the old rows in order. Rows of other categories
                    // met before the first matching row hide the tree and its cells; the matching
                    // row makes the tree visible again, prunes it and ends the search for that
                    // tree.
                    for (int ip = 0; ip < alparatv.Count; ip++)
                    {

                        TreeView trv = (TreeView)alparatv[ip];
                        TreeNode catnode = trv.Nodes[0];
                        int testcatid = Convert.ToInt32(catnode.Value);
                        if (dteditpara.Rows.Count > 0)
                        {
                            for (int i = 0; i < dteditpara.Rows.Count; i++)
                            {
                                if (Convert.ToString(dteditpara.Rows[i]["TestCatID"]) != "")
                                {
                                    if (testcatid == Convert.ToInt32(dteditpara.Rows[i]["TestCatID"]))
                                    {

                                        trv.Visible = true;
                                        if (catnode.ChildNodes.Count > 0)
                                        {
                                            int t = 0;

                                            // t advances only when a type is kept, so a removed
                                            // type lets the next one move into index t.
                                            while (t < catnode.ChildNodes.Count)
                                            {
                                                TreeNode typenode = catnode.ChildNodes[t];
                                                int typeid = Convert.ToInt16(typenode.Value);

                                                if (typenode.ChildNodes.Count > 0 && dteditpara.Rows.Count > 0)
                                                {
                                                    int p = 0;
                                                    // The first old row of this type starts the match.
                                                    // Each leaf equal to that row is checked together
                                                    // with its type and category and the row is deleted,
                                                    // moving the next row into index s, while other
                                                    // leaves are removed; reaching the last row without
                                                    // a row of this type removes the type.
                                                    for (int s = 0; s < dteditpara.Rows.Count; s++)
                                                    {
                                                        if (Convert.ToInt32(dteditpara.Rows[s]["TestTypeID"]) == Convert.ToInt32(typenode.Value))
                                                        {

                                                            List<TreeNode> removepara = new List<TreeNode>();
                                                            foreach (TreeNode rmvpara in typenode.ChildNodes)
                                                            {
                                                                removepara.Add(rmvpara);
                                                            }

                                                            foreach (TreeNode paranode in removepara)
                                                            {
                                                                int paraid = Convert.ToInt32(paranode.Value);

                                                                if (s < dteditpara.Rows.Count && Convert.ToInt32(dteditpara.Rows[s]["ParaID"]) == paraid)
                                                                {

                                                                    paranode.Checked = true;

                                                                    typenode.Checked = true;

                                                                    catnode.Checked = true;
                                                                    dteditpara.Rows[s].Delete();
                                                                    dteditpara.AcceptChanges();
                                                                    p++;


                                                                }
                                                                else
                                                                {

                                                                    typenode.ChildNodes.Remove(paranode);
                                                                    p++;
                                                                }


                                                            }
                                                            t++;
                                                            break;

                                                        }
                                                        else if (s == dteditpara.Rows.Count - 1)
                                                        {
                                                            catnode.ChildNodes.Remove(typenode);
                                                        }
                                                    }
                                                }
                                                else
                                                {
                                                    catnode.ChildNodes.Remove(typenode);
                                                }
                                            }
                                        }
                                        // The category of this tree has been handled, so the
                                        // search over the old rows ends.
                                        break;

                                    }
                                    else
                                    {
                                        HtmlTableCell tdcat = (HtmlTableCell)divtree.FindControl("tdl_" + testcatid);
                                        HtmlTableCell tdcattree = (HtmlTableCell)divtree.FindControl("tdr_" + testcatid);
                                        if (tdcat != null)
                                        {
                                            tdcat.Visible = false;
                                        }
                                        if (tdcattree != null)
                                        {
                                            tdcattree.Visible = false;
                                        }
                                        trv.Visible = false;

                                    }
                                }
                            }
                        }
                        else
                        {
                            HtmlTableCell tdcat = (HtmlTableCell)divtree.FindControl("tdl_" + testcatid);
                            HtmlTableCell tdcattree = (HtmlTableCell)divtree.FindControl("tdr_" + testcatid);
                            if (tdcat != null)
                            {
                                tdcat.Visible = false;
                            }
                            if (tdcattree != null)
                            {
                                tdcattree.Visible = false;
                            }
                            trv.Visible = false;


                        }
                    }
                }
               
            }
            else
            {

                // For an accepted change the grade data is read again, with the specification ID
                // parsed as Int16, and each tree is pruned against the table 0 categories and
                // table 1 parameters.
                dbobj.dbManager.Open();
                dbobj.dbManager.CreateParameters(9);
                dbobj.dbManager.AddParameters(0, "@flag", 8, ParameterDirection.Input);
                dbobj.dbManager.AddParameters(1, "@GradeID", 0, ParameterDirection.Input);
                dbobj.dbManager.AddParameters(2, "@SpecID", Convert.ToInt16(speceditid), ParameterDirection.Input);
                dbobj.dbManager.AddParameters(3, "@TestTypeID", 0, ParameterDirection.Input);
                dbobj.dbManager.AddParameters(4, "@GradeCode", Convert.ToString(ddleditGrade.SelectedItem), ParameterDirection.Input);
                dbobj.dbManager.AddParameters(5, "@GradeDescription", "", ParameterDirection.Input);
                dbobj.dbManager.AddParameters(6, "@ResultId", 0, ParameterDirection.Output);
                dbobj.dbManager.AddParameters(7, "@OutParaID", "inoutparam", ParameterDirection.Output, 150);
                dbobj.dbManager.AddParameters(8, "@OutParaTable", "inoutparam", ParameterDirection.Output, 150);
                ds = dbobj.dbManager.ExecuteDataSet(CommandType.StoredProcedure, "sp_tbGradeMaster");
                dbobj.dbManager.Close();
                dbobj.dbManager.Dispose();
                //type or paras
                ArrayList altreev = new ArrayList();
                altreev.AddRange(arrTreeView.ToArray());
                if (altreev.Count > 0)
                {
                    for (int ip = 0; ip < altreev.Count; ip++)
                    {

                        TreeView trv = (TreeView)altreev[ip];
                        TreeNode catnode = trv.Nodes[0];
                        int testcatid = Convert.ToInt32(catnode.Value);


                        // Each table 0 row serves at most one tree: after a match it is deleted
                        // and the search stops. Rows of other categories met first hide the tree,
                        // a match shows it again, and with no table 0 rows every tree is hidden.
                        if (ds.Tables[0].Rows.Count > 0)
                        {
                            for (int sd = 0; sd < ds.Tables[0].Rows.Count; sd++)
                            {
                                if (Convert.ToString(ds.Tables[0].Rows[sd]["TestCatID"]) != "")
                                {
                                    if (testcatid == Convert.ToInt32(ds.Tables[0].Rows[sd]["TestCatID"]))
                                    {
                                        trv.Visible = true;
                                        if (catnode.ChildNodes.Count > 0)
                                        {
                                            int p = 0;
                                            List<TreeNode> removenode = new List<TreeNode>();
                                            foreach (TreeNode node in catnode.ChildNodes)
                                            {
                                                removenode.Add(node);
                                            }
                                            foreach (TreeNode removenodes in removenode)
                                            {
                                                int typeid = Convert.ToInt16(removenodes.Value);
                                                if (removenodes.ChildNodes.Count > 0)
                                                {
                                                    int c = 0;
                                                    if (ds.Tables[1].Rows.Count > 0)
                                                    {
                                                        for (int rs = 0; rs < ds.Tables[1].Rows.Count; rs++)
                                                        {
                                                            if (Convert.ToInt32(ds.Tables[1].Rows[rs]["TestTypeID"]) == Convert.ToInt32(removenodes.Value))
                                                            {
                                                                List<TreeNode> removenodepara = new List<TreeNode>();
                                                                foreach (TreeNode removenodeparas in removenodes.ChildNodes)
                                                                {
                                                                    removenodepara.Add(removenodeparas);
                                                                }
                                                                // Leaves are matched against table 1 row rs: an
                                                                // equal ParaID checks the leaf, its type and its
                                                                // category and deletes the row so the next row moves
                                                                // into rs, and a different leaf is removed.
                                                                foreach (TreeNode paranodes in removenodepara)
                                                                {
                                                                    if (ds.Tables[1].Rows.Count > 0)
                                                                    {
                                                                        int paraid = Convert.ToInt32(paranodes.Value);
                                                                        if (Convert.ToInt32(ds.Tables[1].Rows[rs]["ParaID"]) == paraid)
                                                                        {
                                                                            paranodes.Checked = true;
                                                                            removenodes.Checked = true;
                                                                            catnode.Checked = true;
                                                                            ds.Tables[1].Rows[rs].Delete();
                                                                            ds.Tables[1].AcceptChanges();
                                                                            c++;
                                                                        }
                                                                        else
                                                                        {
                                                                            removenodes.ChildNodes.Remove(paranodes);
                                                                            c++;
                                                                        }
                                                                    }


                                                                }
                                                                p++;
                                                                break;

                                                            }
                                                            else
                                                            {
                                                                catnode.ChildNodes.Remove(removenodes);

                                                            }
                                                        }
                                                    }
                                                    else
                                                    {
                                                        p++;
                                                        catnode.ChildNodes.Remove(removenodes);
                                                    }
                                                }
                                                else
                                                {
                                                    // A type without leaves is removed from the
                                                    // category.
                                                    catnode.ChildNodes.Remove(removenodes);
                                                    p++;
                                                }
                                            }
                                        }
                                        ds.Tables[0].Rows[sd].Delete();
                                        ds.Tables[0].AcceptChanges();
                                        break;

                                    }
                                    else
                                    {
                                        HtmlTableCell tdcat = (HtmlTableCell)divtree.FindControl("tdl_" + testcatid);
                                        HtmlTableCell tdcattree = (HtmlTableCell)divtree.FindControl("tdr_" + testcatid);
                                        if (tdcat != null)
                                        {
                                            tdcat.Visible = false;
                                        }
                                        if (tdcattree != null)
                                        {
                                            tdcattree.Visible = false;
                                        }
                                        trv.Visible = false;
                                    }

                                }
                            }
                        }
                        else
                        {

                            HtmlTableCell tdcat = (HtmlTableCell)divtree.FindControl("tdl_" + testcatid);
                            HtmlTableCell tdcattree = (HtmlTableCell)divtree.FindControl("tdr_" + testcatid);
                            if (tdcat != null)
                            {
                                tdcat.Visible = false;
                            }
                            if (tdcattree != null)
                            {
                                tdcattree.Visible = false;
                            }
                            trv.Visible = false;
                        }
                    }
                }
                }
    }
    public void BindSpecimen(int testtypeid)
    {
        DataSet dsSpecimen = new DataSet();
        
        dbobj.dbManager.Open();
        dbobj.dbManager.CreateParameters(9);
        dbobj.dbManager.AddParameters(0, "@flag", 2, ParameterDirection.Input);
        dbobj.dbManager.AddParameters(1, "@SpecimenId", 0, ParameterDirection.Input);
        dbobj.dbManager.AddParameters(2, "@SpecimenNm", "temp", ParameterDirection.Input);
        dbobj.dbManager.AddParameters(3, "@SpecimenDesc", "", ParameterDirection.Input);
        dbobj.dbManager.AddParameters(4, "@TestType", 2, ParameterDirection.Input);
        dbobj.dbManager.AddParameters(5, "@InputType", "", ParameterDirection.Input);
        dbobj.dbManager.AddParameters(6, "@ResultId", "inoutparam", ParameterDirection.Output, 150);
        dbobj.dbManager.AddParameters(7, "@OutParaID", "inoutparam", ParameterDirection.Output, 150);
        dbobj.dbManager.AddParameters(8, "@OutParaTable", "inoutparam", ParameterDirection.Output, 150);
        dsSpecimen = dbobj.dbManager.ExecuteDataSet(CommandType.StoredProcedure, "sp_tbSpecimenMaster");
        dbobj.dbManager.Close();
        dbobj.dbManager.Dispose();
        if (dsSpecimen.Tables.Count != 0)
        {
            if (dsSpecimen.Tables[0].Rows.Count > 0)
            {
                ddlSpcimenn.DataSource = dsSpecimen.Tables[0];
                ddlSpcimenn.DataTextField = "SpecimenNm";
                ddlSpcimenn.DataValueField = "SpecimenID";
                ddlSpcimenn.DataBind();
                ddlSpcimenn.Items.Insert(0, "Select");
            }
            else
            {
                ddlSpcimenn.Items.Insert(0, "Select");
            }
        }
        else
        {
            ddlSpcimenn.Items.Insert(0, "Select");
        }
    }
    /// <summary>
    /// Reloads the grade list for a specification with sp_tbSpecification flag 6 and puts "Select"
    /// at index 0. If the procedure returns no table, the list is left empty without a "Select"
    /// entry.
    /// </summary>
    public void bindGrade(int SpecificationId)
    {
        ddleditGrade.Items.Clear();
        dbobj.dbManager.Open();
        dbobj.dbManager.CreateParameters(7);
        dbobj.dbManager.AddParameters(0, "@flag", 6, ParameterDirection.Input);
        dbobj.dbManager.AddParameters(1, "@SpecID", SpecificationId, ParameterDirection.Input);
        dbobj.dbManager.AddParameters(2, "@SpecNm", DateTime.Now, ParameterDirection.Input);
        dbobj.dbManager.AddParameters(3, "@SpecDescription", "", ParameterDirection.Input);
        dbobj.dbManager.AddParameters(4, "@ResultId", 0, ParameterDirection.Output);
        dbobj.dbManager.AddParameters(5, "@OutParaID", "inoutparam", ParameterDirection.Output, 150);
        dbobj.dbManager.AddParameters(6, "@OutParaTable", "inoutparam", ParameterDirection.Output, 150);
        DataSet ds = dbobj.dbManager.ExecuteDataSet(CommandType.StoredProcedure, "sp_tbSpecification");
        dbobj.dbManager.Close();
        dbobj.dbManager.Dispose();
        if (ds.Tables.Count > 0)
        {
            if (ds.Tables[0].Rows.Count > 0)
            {
                ddleditGrade.DataSource = ds.Tables[0];

                ddleditGrade.DataTextField = "GradeCode";
                ddleditGrade.DataValueField = "GradeCode";
                ddleditGrade.DataBind();
                ddleditGrade.Items.Insert(0, "Select");
            }
            else
            {
                ddleditGrade.Items.Insert(0, "Select");
            }
        }
    }
    /// <summary>
    /// The same reload as txteditSpecification_TextChanged, with flag 3 and the given specification
    /// ID; it restores the original grades after a refused grade change. Tables[0] is read
    /// directly, so the procedure must return a table.
    /// </summary>
    public void getEditGrade(int specid)
    {
        ddleditGrade.Items.Clear();
        dbobj.dbManager.Open();
        dbobj.dbManager.CreateParameters(7);
        dbobj.dbManager.AddParameters(0, "@flag", 3, ParameterDirection.Input);
        dbobj.dbManager.AddParameters(1, "@SpecID", specid, ParameterDirection.Input);
        dbobj.dbManager.AddParameters(2, "@SpecNm", DateTime.Now, ParameterDirection.Input);
        dbobj.dbManager.AddParameters(3, "@SpecDescription", "", ParameterDirection.Input);
        dbobj.dbManager.AddParameters(4, "@ResultId", 0, ParameterDirection.Output);
        dbobj.dbManager.AddParameters(5, "@OutParaID", "inoutparam", ParameterDirection.Output, 150);
        dbobj.dbManager.AddParameters(6, "@OutParaTable", "inoutparam", ParameterDirection.Output, 150);
        DataSet ds = dbobj.dbManager.ExecuteDataSet(CommandType.StoredProcedure, "sp_tbSpecification");
        dbobj.dbManager.Close();
        dbobj.dbManager.Dispose();
        if (ds.Tables[0].Rows.Count > 0)
        {
            ddleditGrade.DataSource = ds.Tables[0];

            ddleditGrade.DataTextField = "GradeCode";
            ddleditGrade.DataValueField = "GradeCode";
            ddleditGrade.DataBind();
            ddleditGrade.Items.Insert(0, "Select");
        }
        else
        {
            ddleditGrade.Items.Insert(0, "Select");
        }
    }

    /// <summary>
    /// Prunes the trees to the test details already stored for the item while a real grade is
    /// selected: sp_tbSampleTestDetails flag 22 returns categories in table 0 and type and
    /// parameter rows in table 1. Kept leaves, types and categories are checked, the others
    /// removed, and trees of categories not listed are hidden. hdnitemid must hold a number for
    /// Convert.ToInt32.
    /// </summary>
    public void BindDefaultPara()
    {
        DataSet ds = new DataSet();
        
        if (ddleditGrade.SelectedIndex > 0 && ddleditGrade.SelectedValue != "Select")
        {
            if (Convert.ToInt32(hdnitemid.Value) != 0)
            {
                dbobj.dbManager.Open();
                dbobj.dbManager.CreateParameters(11);
                dbobj.dbManager.AddParameters(0, "@flag", 22, ParameterDirection.Input);
                dbobj.dbManager.AddParameters(1, "@TestID", 0, ParameterDirection.Input);
                dbobj.dbManager.AddParameters(2, "@ItemID", Convert.ToInt32(hdnitemid.Value), ParameterDirection.Input);
                dbobj.dbManager.AddParameters(3, "@ParaID", 0, ParameterDirection.Input);
                dbobj.dbManager.AddParameters(4, "@TestTypeID", 0, ParameterDirection.Input);
                dbobj.dbManager.AddParameters(5, "@SampleIterationNo", 0, ParameterDirection.Input);
                dbobj.dbManager.AddParameters(6, "@Result", "", ParameterDirection.Input);
                dbobj.dbManager.AddParameters(7, "@Remark", "", ParameterDirection.Input);
                dbobj.dbManager.AddParameters(8, "@ResultId", 0, ParameterDirection.Output);
                dbobj.dbManager.AddParameters(9, "@OutParaID", "inoutparam", ParameterDirection.Output, 150);
                dbobj.dbManager.AddParameters(10, "@OutParaTable", "inoutparam", ParameterDirection.Output, 150);
                ds = dbobj.dbManager.ExecuteDataSet(CommandType.StoredProcedure, "sp_tbSampleTestDetails");
                dbobj.dbManager.Close();
                dbobj.dbManager.Dispose();
            }

            System.Collections.ArrayList alcontrol = new System.Collections.ArrayList();
            alcontrol.AddRange(arrTreeView.ToArray());
            if (alcontrol.Count > 0)
            {
                for (int cs = 0; cs < alcontrol.Count; cs++)
                {

                    TreeView trv = (TreeView)alcontrol[cs];
                    TreeNode catnode = trv.Nodes[0];
                    int testcatid = Convert.ToInt32(catnode.Value);


                    // Each table 0 row serves one tree and is deleted after its match; rows of
                    // other categories met first hide the tree, and a match shows it again.
                    if (ds.Tables[0].Rows.Count > 0)
                    {
                        for (int sd = 0; sd < ds.Tables[0].Rows.Count; sd++)
                        {
                            if (Convert.ToString(ds.Tables[0].Rows[sd]["TestCatID"]) != "")
                            {
                                if (testcatid == Convert.ToInt32(ds.Tables[0].Rows[sd]["TestCatID"]))
                                {
                                    trv.Visible = true;
                                    if (catnode.ChildNodes.Count > 0)
                                    {
                                        int p = 0;
                                        // p advances only when a type is kept. A removed type
                                        // lets the next node slide into index p.
                                        while (catnode.ChildNodes.Count > 0 && catnode.ChildNodes.Count > p)
                                        {
                                            TreeNode removenodes = catnode.ChildNodes[p];
                                            int typeid = Convert.ToInt16(removenodes.Value);

                                            if (removenodes.ChildNodes.Count > 0)
                                            {
                                                int c = 0;
                                                if (ds.Tables[1].Rows.Count > 0)
                                                {
                                                    // The type's first table 1 row starts the match; the
                                                    // type is removed only when the last row is reached
                                                    // without one.
                                                    for (int rs = 0; rs < ds.Tables[1].Rows.Count; rs++)
                                                    {
                                                        if (Convert.ToInt32(ds.Tables[1].Rows[rs]["TestTypeID"]) == Convert.ToInt32(removenodes.Value))
                                                        {

                                                            // c advances only when a leaf is kept. Leaves P1,
                                                            // P2, P3 against consecutive rows P2, P3: P1 differs
                                                            // and is removed, P2 matches and its row is deleted
                                                            // so P3 moves into rs, then P3 matches; P2 and P3
                                                            // stay checked.
                                                            while (c < removenodes.ChildNodes.Count)
                                                            {
                                                                
                                                                TreeNode paranodes = removenodes.ChildNodes[c];
                                                                // Once the deletes have consumed every row from rs
                                                                // on, the remaining leaves are removed.
                                                                if (ds.Tables[1].Rows.Count > rs)
                                                                {
                                                                    if (Convert.ToInt32(ds.Tables[1].Rows[rs]["ParaID"]) == Convert.ToInt32(paranodes.Value))
                                                                    {
                                                                        paranodes.Checked = true;
                                                                        removenodes.Checked = true;
                                                                        catnode.Checked = true;
                                                                        ds.Tables[1].Rows[rs].Delete();
                                                                        ds.Tables[1].AcceptChanges();
                                                                        c++;
                                                                    }
                                                                    else
                                                                    {
                                                                        removenodes.ChildNodes.Remove(paranodes);
                                                                    }
                                                                }
                                                                else
                                                                {

                                                                    removenodes.ChildNodes.Remove(paranodes);
                                                                }


                                                            }
                                                            // p moves past the kept type and the row search
                                                            // ends.
                                                            p++;
                                                            break;

                                                        }
                                                        else if (rs == ds.Tables[1].Rows.Count - 1)
                                                        {
                                                            catnode.ChildNodes.Remove(removenodes);
                                                        }
                                                    }
                                                }
                                                else
                                                {
                                                    catnode.ChildNodes.Remove(removenodes);
                                                }
                                            }
                                            else
                                            {
                                                catnode.ChildNodes.Remove(removenodes);
                                            }
                                        }
                                    }
                                    // The used row is removed at once so that no other tree can
                                    // match it.
                                    ds.Tables[0].Rows[sd].Delete();
                                    ds.Tables[0].AcceptChanges();
                                    break;

                                }
                                else
                                {

                                    HtmlTableCell tdcat = (HtmlTableCell)divtree.FindControl("tdl_" + testcatid);
                                        HtmlTableCell tdcattree = (HtmlTableCell)divtree.FindControl("tdr_" + testcatid);
                                        if (tdcat != null)
                                        {
                                            tdcat.Visible = false;
                                        }
                                        if (tdcattree != null)
                                        {
                                            tdcattree.Visible = false;
                                        }
                                        trv.Visible = false;
                                    
                                }
                            }
                        }
                    }
                    else
                    {
                        HtmlTableCell tdcat = (HtmlTableCell)divtree.FindControl("tdl_" + testcatid);
                        HtmlTableCell tdcattree = (HtmlTableCell)divtree.FindControl("tdr_" + testcatid);
                        if (tdcat != null)
                        {
                            tdcat.Visible = false;
                        }
                        if (tdcattree != null)
                        {
                            tdcattree.Visible = false;
                        }
                        trv.Visible = false;
                    }
                }
            }
        }
    }
    /// <summary>
    /// Clears the form fields and redirects to ReceivedChallan.aspx; Response.Redirect with only a
    /// URL ends the current response, so no code after it runs.
    /// </summary>
    protected void btneditItemCancel_Click(object sender, EventArgs e)
    {
        txtEditItemNm.Text = "";
        txtEditItemDesc.Text = "";
        if (txteditSpecification.Text != "")
        {
            txteditSpecification.Text = "";
        }
        ddleditGrade.Items.Clear();
        ddlSpcimenn.SelectedIndex = 0;
        txtRegDate.Text = "";

        Response.Redirect("ReceivedChallan.aspx");

    }
    /// <summary>
    /// A TreeNode whose RenderPreText writes a TextBox 50 pixels wide before the node's text and
    /// then calls RenderPostText. The TextBox is created while rendering and is not added to any
    /// Controls collection.
    /// </summary>
    public class TreeNodeEx : TreeNode
    {

        protected override void RenderPreText(HtmlTextWriter writer)
        {
            TextBox tb1 = new TextBox();
            tb1.Width = 50;

            tb1.RenderControl(writer);
            RenderPostText(writer);
        }
    }

}
