/*
 * Each test creates its own challan item through Data.Item, opens frmSampleDetails.aspx for that
 * ItemID and posts field changes. It then checks the rendered HTML together with the
 * tbChallanItem, tbAuditData and stored parameter rows. Open, Save and Item are the shared helpers
 * that nearly every test goes through. Only CategoryQuantityOfOneLocksItsBoxAtOne changes a shared
 * table, and it restores that table itself.
 */
using System;
using System.Linq;
using Xunit;

/// <summary>
/// The jobs of the sample-details page, driven over HTTP as a browser does, on rows each test
/// inserts; results are read from the page and from the tables.
/// </summary>
public class SampleDetailsTests
{
    /// <summary>
    /// Starts a new Browser on every call, which is why SaveUsesNoSpecimenSetOfASampleOpenedBefore
    /// reuses one Browser instead to reach a second page.
    /// </summary>
    static Browser Open(int item) => new Browser().Get("frmSampleDetails.aspx?ItemID=" + item);

    /// <summary>
    /// Appends btneditItem=Save after the caller's changes, so the changed fields go in the same
    /// post as the button. An empty first argument is used for button posts, whereas change tests
    /// pass the name of the changed control.
    /// </summary>
    static Browser Save(Browser page, params (string, string)[] changes) =>
        page.Post("", changes.Append(("btneditItem", "Save")).ToArray());

    /// <summary>
    /// Joins several columns into one '|' string. concat_ws drops NULL values but keeps empty
    /// strings, so the expected "0|" for Specification, Grade means Specification 0 and an empty
    /// Grade.
    /// </summary>
    static string Item(int item, string columns) =>
        Convert.ToString(Db.Scalar("select concat_ws('|', " + columns + ") from tbChallanItem where ItemID=@p0", item));

    [Fact]
    public void ListPageOpensSampleInPopup()
    {
        int item = Data.Item("Received", null, 1, Data.A1);
        var list = new Browser().Get("ReceivedChallan.aspx");
        // The list page opens the details page with window.open and the item's own ID in the query
        // string.
        Assert.Contains("window.open('frmSampleDetails.aspx?ItemID=" + item + "'", list.Html);
    }

    [Fact]
    public void OpenShowsStoredValuesAndTreesCutToStoredParameters()
    {
        var page = Open(Data.Item("Received", Data.SpecimenR, 2, Data.A1));
        Assert.Equal("Item", page.Value("txtEditItemNm"));
        Assert.Equal("03/05/2026", page.Value("txtRegDate"));
        Assert.Equal(Data.Spec1Name, page.Value("txteditSpecification"));
        Assert.Equal("G1", page.Value("ddleditGrade"));
        Assert.Equal(Data.SpecimenR.ToString(), page.Value("ddlSpcimenn"));
        Assert.Equal("2", page.Value("txtMechanicalTest_1"));
        // Keys run category, then test type, then parameter, and every node is checked. The sample
        // has no chemical parameter, so neither the chemical tree nor its quantity box is
        // rendered.
        var tree = page.Tree("trv1");
        Assert.Equal(new[] { "Mechanical Test", "Tensile", "Yield" }, tree.Keys);
        Assert.DoesNotContain(false, tree.Values);
        Assert.Null(page.Tag("trv2"));
        Assert.Null(page.Tag("txtChemicalTest_2"));
    }

    [Fact]
    public void OpenKeepsTheCategoriesAfterAStoredTypeTheGradeDoesNotList()
    {
        // Of the three stored parameters, one sits under a type the grade does not list, yet both
        // trees are still built.
        var page = Open(Data.Item("Received", null, 1, Data.A1, Data.D1, Data.C1));
        Assert.Equal(new[] { "Mechanical Test", "Tensile", "Yield" }, page.Tree("trv1").Keys);
        var tree = page.Tree("trv2");
        Assert.Equal(new[] { "Chemical Test", "Spectro", "Carbon" }, tree.Keys);
        Assert.DoesNotContain(false, tree.Values);
    }

    /// <summary>A sample whose stored rows hold, between Tensile's and Hardness's, one of a Tensile parameter since deleted.</summary>
    static int ItemWithDeletedParameter(string status)
    {
        // Stored between A1 and B1, so the rows meet a deleted Tensile parameter before the
        // Hardness one.
        int old = Db.Insert("insert into tbTestParaMaster(ParaNm, TestTypeID, Deleted) values ('Old', @p0, 1)", Data.TypeA);
        return Data.Item(status, null, 1, Data.A1, old, Data.B1);
    }

    [Fact]
    public void ChangeSpecificationBindsItsGrades()
    {
        var page = Open(Data.Item("Received", null, 1, Data.A1));
        // hdnSpecid carries the ID of the chosen specification. The grade list is rebuilt from it
        // behind a leading Select entry, while the tree keeps its stored parameters.
        page.Post("txteditSpecification", ("txteditSpecification", Data.Spec2Name), ("hdnSpecid", Data.Spec2.ToString()));
        Assert.Equal(new[] { "Select", "H1" }, page.Options("ddleditGrade"));
        Assert.Equal(new[] { "Mechanical Test", "Tensile", "Yield" }, page.Tree("trv1").Keys);
    }

    [Fact]
    public void ChangeGradeCutsTreesToTheNewGrade()
    {
        var page = Open(Data.Item("Received", null, 1, Data.A1, Data.B1));
        page.Post("ddleditGrade", ("ddleditGrade", "G2"));
        Assert.DoesNotContain("You Can Not Change Grade", page.Html);
        Assert.Equal("G2", page.Value("ddleditGrade"));
        var tree = page.Tree("trv1");
        // A Received sample may change grade freely. A1 stays checked and B1, which G2 does not
        // cover, drops out of the tree.
        Assert.True(tree[Data.Name(Data.A1)]);
        Assert.False(tree.ContainsKey(Data.Name(Data.B1)));
    }

    [Fact]
    public void ChangeSpecimenIsSavedWithTheParametersOfItsInputType()
    {
        int item = Data.Item("Received", Data.SpecimenP, 1, Data.A1);
        var page = Open(item);
        page.Post("ddlSpcimenn", ("ddlSpcimenn", Data.SpecimenR.ToString()));
        Save(page);
        // The new specimen's input type decides the saved parameters, here Yield and Elongation
        // with one iteration each.
        Assert.Equal(Data.SpecimenR.ToString(), Item(item, "SpecimenID"));
        Assert.Equal("Yield:1 Elongation:1", Data.Rows(item));
    }

    [Fact]
    public void SaveUpdatesTheItemWritesEachIterationAndAudits()
    {
        int item = Data.Item("Received", null, 1, Data.A1);
        var page = Save(Open(item), ("txtEditItemNm", "Renamed"), ("txtEditItemDesc", "cut"), ("txtMechanicalTest_1", "3"),
            ("txtRegDate", "04/07/2026"), ("Returnable", "rdbtneditYes"));
        Assert.Contains("alert(' Sample Updated Successfully. ');window.close(); window.opener.location.reload();", page.Html);
        // Returnable is saved as 1 from the rdbtneditYes choice, and the posted registration date
        // is read month first.
        Assert.Equal("Renamed|cut|1|2026-04-07 00:00:00|" + Data.Spec1, Item(item, "ItemNm, ItemDesc, Returnable, RegistrationDate, Specification"));
        // Quantity 3 writes three rows of the single parameter, numbered 1 to 3.
        Assert.Equal("Yield:1 Yield:2 Yield:3", Data.Rows(item));
        // The audit row keeps the sample's status and gives the reason Sample Updated.
        Assert.Equal("Received|Sample Updated", Db.Scalar("select concat_ws('|', Status, Reason) from tbAuditData where SampleID=@p0 and ActionComment=1", item));
    }

    [Fact]
    public void CancelGoesBackToTheList()
    {
        var page = Open(Data.Item("Received", null, 1, Data.A1));
        page.Post("", ("btneditItemCancel", "Cancel"));
        // A 302 answer shows that Cancel redirects instead of rendering a page.
        Assert.Equal(302, page.Status);
        Assert.EndsWith("ReceivedChallan.aspx", page.Location);
    }

    [Theory]
    [InlineData("Assigned", true, true)]
    [InlineData("ReAssigned", true, true)]
    [InlineData("Tested", false, true)]
    [InlineData("Received", false, false)]
    public void StatusLocksTheForm(string status, bool everything, bool specification)
    {
        // Assigned and ReAssigned lock every control, Tested locks only specification, grade and
        // registration date, and Received locks nothing.
        var page = Open(Data.Item(status, null, 1, Data.A1));
        foreach (var id in new[] { "txtEditItemNm", "txtEditItemDesc", "ddlSpcimenn", "btneditItem" })
            Assert.Equal(everything, page.Disabled(id));
        foreach (var id in new[] { "txteditSpecification", "ddleditGrade", "txtRegDate" })
            Assert.Equal(specification, page.Disabled(id));
    }

    [Fact]
    public void GradeChangeThatDropsStoredParametersIsRefused()
    {
        var page = Open(Data.Item("Tested", null, 1, Data.A1, Data.B1));
        page.Post("ddleditGrade", ("ddleditGrade", "G2"));
        // On a Tested sample, G2 would drop B1's stored rows, so the change is refused, G1 comes
        // back and B1 stays checked.
        Assert.Contains("alert('You Can Not Change Grade')", page.Html);
        Assert.Equal("G1", page.Value("ddleditGrade"));
        Assert.True(page.Tree("trv1")[Data.Name(Data.B1)]);
    }

    [Fact]
    public void RefusedGradeChangeKeepsTheTypeAfterADeletedParametersRow()
    {
        var page = Open(ItemWithDeletedParameter("Tested"));
        page.Post("ddleditGrade", ("ddleditGrade", "G2"));
        Assert.Contains("alert('You Can Not Change Grade')", page.Html);
        Assert.True(page.Tree("trv1")[Data.Name(Data.B1)]);
    }

    [Fact]
    public void SaveKeepsTheTypeAfterADeletedParametersRow()
    {
        int item = ItemWithDeletedParameter("Received");
        Assert.Contains("Sample Updated Successfully", Save(Open(item)).Html);
        // The deleted parameter's row survives the save, and the Hardness type after it still gets
        // HRC and HB.
        Assert.Equal("Yield:1 HRC:1 HB:1 Old:1", Data.Rows(item));
    }

    [Fact]
    public void SaveUsesNoSpecimenSetOfASampleOpenedBefore()
    {
        var browser = Open(Data.Item("Received", Data.SpecimenR, 1, Data.A1));
        int item = Data.Item("Received", null, 1, Data.A1);
        // The first page had SpecimenR, yet saving the second sample, which has no specimen,
        // writes only its own Yield row.
        Save(browser.Get("frmSampleDetails.aspx?ItemID=" + item));
        Assert.Equal("Yield:1", Data.Rows(item));
    }

    [Fact]
    public void LoweredQuantityTrimsTheIterationsOfEveryParameter()
    {
        int item = Data.Item("Received", null, 3, Data.A1, Data.A2);
        // Two parameters at quantity 3: lowering the quantity to 1 keeps only iteration 1 of each.
        Save(Open(item), ("txtMechanicalTest_1", "1"));
        Assert.Equal("Yield:1 UTS:1", Data.Rows(item));
    }

    [Fact]
    public void QuantityComesFromTheStoredTypeWhenItIsNotTheCategorysFirst()
    {
        int item = Data.Item("Received", null, 2, Data.B2);
        var page = Open(item);
        // B2 (HB) is not under its category's first type, yet its stored quantity of 2 is shown
        // and saved.
        Assert.Equal("2", page.Value("txtMechanicalTest_1"));
        Save(page);
        Assert.Equal("HB:1 HB:2", Data.Rows(item));
    }

    [Fact]
    public void UncheckedParameterLosesItsRows()
    {
        int item = Data.Item("Received", null, 2, Data.A1, Data.A2);
        var page = Open(item);
        // Posting A2's checkbox with a null value leaves A2 unchecked, so only A1's Yield rows
        // remain.
        Save(page, (page.CheckBox("trv1", Data.Name(Data.A2)), null));
        Assert.Equal("Yield:1 Yield:2", Data.Rows(item));
    }

    [Fact]
    public void CheckedParameterBringsItsDependants()
    {
        int item = Data.Item("Received", null, 2, Data.A1, Data.B1);
        Save(Open(item));
        // Only B1 (HRC) is stored, but the save also writes its dependant HB, for both iterations.
        Assert.Equal("Yield:1 Yield:2 HRC:1 HRC:2 HB:1 HB:2", Data.Rows(item));
    }

    [Fact]
    public void EmptyRegistrationDateSavesToday()
    {
        int item = Data.Item("Received", null, 1, Data.A1);
        Save(Open(item), ("txtRegDate", ""));
        // Only the date part is compared, because the stored value may carry a time.
        Assert.Equal(DateTime.Today, Convert.ToDateTime(Db.Scalar("select RegistrationDate from tbChallanItem where ItemID=@p0", item)).Date);
    }

    [Fact]
    public void SpecificationNameThatMatchesNoneHasNoGradesAndSavesNoSpecification()
    {
        int item = Data.Item("Received", null, 1, Data.A1);
        var page = Open(item);
        // A name that matches nothing, sent with an empty hdnSpecid, leaves only Select in the
        // grade list.
        page.Post("txteditSpecification", ("txteditSpecification", "No such specification"), ("hdnSpecid", ""));
        Assert.Equal(new[] { "Select" }, page.Options("ddleditGrade"));
        Save(page);
        Assert.Equal("0|", Item(item, "Specification, Grade"));
    }

    [Fact]
    public void SaveThatUpdatesNoItemAlertsFailureAndAuditsReceived()
    {
        int item = Data.Item("Tested", null, 1, Data.A1);
        var page = Open(item);
        Db.Scalar("delete from tbChallanItem where ItemID=@p0", item);
        Save(page);
        Assert.Contains("alert(' Sample Not Updated Successfully. ');window.close(); ", page.Html);
        // Deleting the item between open and save makes the update touch no row. The audit with
        // ActionComment 2 then records Received, although the sample was Tested.
        Assert.Equal("Received", Db.Scalar("select Status from tbAuditData where ActionComment=2 order by AuditID desc limit 1"));
    }

    [Fact]
    public void CategoryQuantityOfOneLocksItsBoxAtOne()
    {
        // Category 2 is set to quantity 1 and reset in finally, so a failed assertion cannot leave
        // it changed. With 1, the chemical box is disabled and shows 1 even though the sample was
        // stored with 3.
        Db.Scalar("update tbTestCategory set Quantity=1 where TestCatID=2");
        try
        {
            var page = Open(Data.Item("Received", null, 3, Data.C1));
            Assert.True(page.Disabled("txtChemicalTest_2"));
            Assert.Contains("value=\"1\"", page.Tag("txtChemicalTest_2"));
        }
        finally
        {
            Db.Scalar("update tbTestCategory set Quantity=0 where TestCatID=2");
        }
    }
}
