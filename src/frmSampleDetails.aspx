<%@ Page Language="C#" AutoEventWireup="true" EnableEventValidation="false" CodeFile="frmSampleDetails.aspx.cs" Inherits="MasterForms_frmSampleDetails" %>
<%-- Event validation is off: Mono's RadioButton fails it on every postback where neither
     Returnable button is checked, as the page loads them. The category trees are rebuilt on every
     request, so divtree keeps no view state. --%>

<!DOCTYPE html>
<html>
<head runat="server">
    <title>Sample Details</title>
    <script type="text/javascript">
        // Every click inside a category tree comes here: a checked node checks its children and
        // its parents, an unchecked node unchecks its children.
        function OnCheckBoxCheckChanged(evt) {
            var src = evt.target || evt.srcElement;
            if (src.tagName != "INPUT" || src.type != "checkbox") return;
            var table = src;
            while (table.tagName != "TABLE") table = table.parentNode;
            var children = table.nextElementSibling;
            if (children && children.tagName != "TABLE") {
                var boxes = children.getElementsByTagName("input");
                for (var i = 0; i < boxes.length; i++) if (boxes[i].type == "checkbox") boxes[i].checked = src.checked;
            }
            if (!src.checked) return;
            var nodes = table.parentNode;
            while (nodes.previousElementSibling && nodes.previousElementSibling.tagName == "TABLE") {
                var parentBoxes = nodes.previousElementSibling.getElementsByTagName("input");
                for (var j = 0; j < parentBoxes.length; j++) if (parentBoxes[j].type == "checkbox") parentBoxes[j].checked = true;
                nodes = nodes.parentNode;
            }
        }
        // The specification is picked by name; its ID goes to hdnSpecid before the postback.
        function OnSpecificationInput(box) {
            var id = "";
            var options = document.getElementById("lstSpecification").options;
            for (var i = 0; i < options.length; i++) if (options[i].value == box.value) id = options[i].getAttribute("data-id");
            document.getElementById("hdnSpecid").value = id;
        }
    </script>
</head>
<body>
    <form id="form1" runat="server">
        <asp:ScriptManager ID="ScriptManager1" runat="server" />
        <asp:HiddenField ID="hdnitemid" runat="server" />
        <asp:HiddenField ID="hdnoldspecid" runat="server" />
        <asp:HiddenField ID="hdnoldSpecNm" runat="server" />
        <asp:HiddenField ID="hdnoldgradecode" runat="server" />
        <asp:HiddenField ID="hdntestid" runat="server" />
        <asp:HiddenField ID="hdnSpecid" runat="server" />
        <asp:SqlDataSource ID="sdsSpecification" runat="server" ConnectionString="<%$ ConnectionStrings:dbLIMSConnString %>"
            SelectCommand="select SpecID, SpecNm from tbSpecification order by SpecNm" />
        <datalist id="lstSpecification">
            <asp:Repeater ID="rptSpecification" runat="server" DataSourceID="sdsSpecification">
                <ItemTemplate><option value="<%# Server.HtmlEncode(Convert.ToString(Eval("SpecNm"))) %>" data-id="<%# Eval("SpecID") %>"></option></ItemTemplate>
            </asp:Repeater>
        </datalist>
        <h3>Sample Details</h3>
        <table>
            <tr>
                <td>Item Name</td>
                <td><asp:TextBox ID="txtEditItemNm" runat="server" /></td>
            </tr>
            <tr>
                <td>Description</td>
                <td><asp:TextBox ID="txtEditItemDesc" runat="server" TextMode="MultiLine" /></td>
            </tr>
            <tr>
                <td>Returnable</td>
                <td>
                    <asp:RadioButton ID="rdbtneditYes" runat="server" GroupName="Returnable" Text="Yes" />
                    <asp:RadioButton ID="rdbtneditNo" runat="server" GroupName="Returnable" Text="No" />
                </td>
            </tr>
            <tr>
                <td>Registration Date (MM/dd/yyyy)</td>
                <td><asp:TextBox ID="txtRegDate" runat="server" /></td>
            </tr>
            <tr>
                <td>Specification</td>
                <td><asp:TextBox ID="txteditSpecification" runat="server" AutoPostBack="true" list="lstSpecification" autocomplete="off"
                    oninput="OnSpecificationInput(this)" OnTextChanged="txteditSpecification_TextChanged" /></td>
            </tr>
            <tr>
                <td>Grade</td>
                <td><asp:DropDownList ID="ddleditGrade" runat="server" AutoPostBack="true" OnSelectedIndexChanged="ddleditGrade_SelectedIndexChanged" /></td>
            </tr>
            <tr>
                <td>Specimen</td>
                <td><asp:DropDownList ID="ddlSpcimenn" runat="server" AutoPostBack="true" OnSelectedIndexChanged="ddlSpcimenn_SelectedIndexChanged" /></td>
            </tr>
        </table>
        <div id="divtree" runat="server" enableviewstate="false" style="background-color:#2f4f6f; color:white;"></div>
        <table>
            <tr>
                <td id="tdtree" runat="server"></td>
            </tr>
        </table>
        <asp:Button ID="btneditItem" runat="server" Text="Save" OnClick="btneditItem_Click" />
        <asp:Button ID="btneditItemCancel" runat="server" Text="Cancel" OnClick="btneditItemCancel_Click" />
    </form>
</body>
</html>
