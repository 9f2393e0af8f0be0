<%@ Page Language="C#" %>

<!DOCTYPE html>
<html>
<head runat="server">
    <title>Received Challan</title>
</head>
<body>
    <form id="form1" runat="server">
        <h3>Received Challan Items</h3>
        <asp:SqlDataSource ID="sdsItems" runat="server" ConnectionString="<%$ ConnectionStrings:dbLIMSConnString %>"
            SelectCommand="select ItemID, ItemNm, ItemDesc, Status from tbChallanItem order by ItemID" />
        <asp:GridView ID="gvItems" runat="server" DataSourceID="sdsItems" AutoGenerateColumns="false" EmptyDataText="No items received.">
            <Columns>
                <asp:BoundField DataField="ItemID" HeaderText="Item ID" />
                <asp:BoundField DataField="ItemNm" HeaderText="Item" />
                <asp:BoundField DataField="ItemDesc" HeaderText="Description" />
                <asp:BoundField DataField="Status" HeaderText="Status" />
                <asp:TemplateField>
                    <ItemTemplate>
                        <a href="#" onclick="window.open('frmSampleDetails.aspx?ItemID=<%# Eval("ItemID") %>', 'SampleDetails', 'width=900,height=700,scrollbars=yes'); return false;">Edit</a>
                    </ItemTemplate>
                </asp:TemplateField>
            </Columns>
        </asp:GridView>
    </form>
</body>
</html>
