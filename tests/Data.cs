/*
 * Seeds the rows the tests share through Db. The static constructor runs once, the first time any
 * Data member is used, and keeps the new IDs in the static fields. Item then builds a received
 * item with its sample test, test types and detail rows. Rows reads those detail rows back as one
 * string that tests can compare.
 */
using System;
using System.Linq;

/// <summary>
/// Rows the tests share, inserted once a run into tables emptied first (all but the categories):
/// one to three test types per category (Impact in none of the grades), a specification with two grades and another with one, two
/// specimens with their input types, and a dependant parameter.
/// </summary>
static class Data
{
    public static int TypeA, TypeB, TypeC, A1, A2, A3, B1, B2, C1, C2, D1;
    public static int Spec1, Spec2, SpecimenR, SpecimenP;
    public const string Spec1Name = "IS 2062", Spec2Name = "EN 8";

    static Data()
    {
        // The list has no category table, so categories stay as they are and Type can refer to
        // categories 1 to 5 by number.
        foreach (var table in new[] { "tbTestTypeMaster", "tbTestParaMaster", "tbSpecimenPara", "tbDependantPara", "tbSpecimenMaster",
            "tbSpecification", "tbGradeMaster", "tbChallanItem", "tbSampleTest", "tbSampleTestType", "tbSampleTestDetails", "tbTestMethod", "tbAuditData" })
            Db.Scalar("delete from " + table);
        TypeA = Type(1, "Tensile"); TypeB = Type(1, "Hardness"); TypeC = Type(2, "Spectro");
        A1 = Para(TypeA, "Yield"); A2 = Para(TypeA, "UTS"); A3 = Para(TypeA, "Elongation");
        B1 = Para(TypeB, "HRC"); B2 = Para(TypeB, "HB");
        C1 = Para(TypeC, "Carbon"); C2 = Para(TypeC, "Sulphur");
        // Impact is created but never given a grade below, so tests can tell graded types from
        // ungraded ones.
        D1 = Para(Type(1, "Impact"), "Charpy");
        // Each of categories 3 to 5 gets one type with one parameter; their IDs are not kept.
        for (int category = 3; category <= 5; category++) Para(Type(category, "Type" + category), "Para" + category);
        Spec1 = Db.Insert("insert into tbSpecification(SpecNm) values (@p0)", Spec1Name);
        Spec2 = Db.Insert("insert into tbSpecification(SpecNm) values (@p0)", Spec2Name);
        // Spec1 ends up with G1 for Tensile, Hardness and Spectro, plus G2 for Tensile; Spec2 has
        // only H1 for Tensile.
        foreach (int type in new[] { TypeA, TypeB, TypeC }) Grade(Spec1, type, "G1");
        Grade(Spec1, TypeA, "G2");
        Grade(Spec2, TypeA, "H1");
        SpecimenR = Db.Insert("insert into tbSpecimenMaster(SpecimenNm, InputType) values (@p0, @p1)", "Round", "R");
        SpecimenP = Db.Insert("insert into tbSpecimenMaster(SpecimenNm, InputType) values (@p0, @p1)", "Plate", "P");
        // Elongation is the specimen parameter for input type R (Round), Sulphur for P (Plate).
        Db.Insert("insert into tbSpecimenPara(SpecimenPara, InputType) values (@p0, @p1)", A3, "R");
        Db.Insert("insert into tbSpecimenPara(SpecimenPara, InputType) values (@p0, @p1)", C2, "P");
        // HB is recorded as depending on HRC.
        Db.Insert("insert into tbDependantPara(ParaID, DependentOnParaID) values (@p0, @p1)", B2, B1);
    }

    static int Type(int category, string name) =>
        Db.Insert("insert into tbTestTypeMaster(TestCatID, TestTypeNm) values (@p0, @p1)", category, name);

    static int Para(int type, string name) =>
        Db.Insert("insert into tbTestParaMaster(ParaNm, TestTypeID) values (@p0, @p1)", name, type);

    static void Grade(int spec, int type, string code) =>
        Db.Insert("insert into tbGradeMaster(SpecID, TestTypeID, GradeCode) values (@p0, @p1, @p2)", spec, type, code);

    public static string Name(int para) => Convert.ToString(Db.Scalar("select ParaNm from tbTestParaMaster where ParaID=@p0", para));

    public static int TypeOf(int para) => Convert.ToInt32(Db.Scalar("select TestTypeID from tbTestParaMaster where ParaID=@p0", para));

    /// <summary>
    /// A received item of Spec1 grade G1 with its test: each stored parameter gets one detail row per
    /// iteration 1..quantity of its type.
    /// </summary>
    public static int Item(string status, int? specimen, int quantity, params int[] paras)
    {
        // Grade is stored as a comma-separated list of Spec1's G1 grade IDs in ID order, one per
        // graded type, e.g. "4,5,6".
        string grades = string.Join(",", Db.Column("select GradeID from tbGradeMaster where SpecID=@p0 and GradeCode='G1' order by GradeID", Spec1));
        int item = Db.Insert("insert into tbChallanItem(ItemNm, ItemDesc, RegistrationDate, Status, Specification, Grade, SpecimenID) values (@p0, 'steel bar', '2026-03-05', @p1, @p2, @p3, @p4)",
            "Item", status, Spec1, grades, specimen);
        int test = Db.Insert("insert into tbSampleTest(ItemID) values (@p0)", item);
        // Distinct keeps one tbSampleTestType row per type even when several parameters share it.
        // For example, paras A1, A2 and B1 with quantity 2 give two type rows (Tensile, Hardness)
        // and six detail rows.
        foreach (int type in paras.Select(TypeOf).Distinct())
            Db.Insert("insert into tbSampleTestType(TestID, TestTypeID, Quantity) values (@p0, @p1, @p2)", test, type, quantity);
        // Detail rows follow the order of paras, then iteration 1..quantity; quantity 0 inserts no
        // detail rows but still inserts the type rows.
        foreach (int para in paras)
            for (int iteration = 1; iteration <= quantity; iteration++)
                Db.Insert("insert into tbSampleTestDetails(TestID, ItemID, ParaID, TestTypeID, SampleIterationNo) values (@p0, @p1, @p2, @p3, @p4)", test, item, para, TypeOf(para), iteration);
        return item;
    }

    /// <summary>The item's detail rows as "parameter name:iteration", in order.</summary>
    public static string Rows(int item) => string.Join(" ", Db.Column(
        "select concat(ParaNm, ':', SampleIterationNo) from tbSampleTestDetails d join tbTestParaMaster p on p.ParaID = d.ParaID where ItemID=@p0 order by d.ParaID, SampleIterationNo", item));
}
