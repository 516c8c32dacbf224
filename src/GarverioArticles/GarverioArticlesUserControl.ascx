<%@ Control Language="C#" AutoEventWireup="true" Inherits="Garverio.SharePoint.Components.Articles.GarverioArticles.GarverioArticlesUserControl" %>
<script type="text/javascript">
    function <%= ClientID %>ViewArticle(listId, itemId) {
        window.open('<%= _layoutsPath %>/listform.aspx?PageType=4&ListId={' + listId + '}&ID=' + itemId);
    }
    function <%= ClientID %>SetSelectedTheme(name, color1, color2) {
        document.getElementById('<%= hidSelectedThemeColor1.ClientID %>').value = color1;
        document.getElementById('<%= hidSelectedThemeColor2.ClientID %>').value = color2;
        document.getElementById('<%= lblSelectedTheme.ClientID %>').textContent = name;
    }
</script>
<asp:Label ID="lblGenericErrorMessage" runat="server" />
<asp:Panel ID="pnlAddList" runat="server">
    List name: <asp:TextBox ID="txtListName" runat="server" />
    <asp:Button ID="btnOK" runat="server" Text="Create list" OnClick="btnOK_Click" />
    <asp:Label ID="lblListNameErrorMessage" runat="server" />
</asp:Panel>
<asp:Panel ID="pnlArticles" runat="server">
    <asp:Literal ID="litArticles" runat="server" />
    <asp:Literal ID="litLinkAddArticle" runat="server" />
    <asp:Panel ID="pnlEditDisplayOptions" runat="server" Visible="false">
        <asp:Literal ID="litFreeTrialMessage" runat="server" />
        List: <asp:DropDownList ID="ddlArticlesList" runat="server" /><br />
        Number of items: <asp:TextBox ID="txtNumberOfItemsToDisplay" runat="server" /><br />
        <asp:CheckBox ID="chkHighlightFirstItem" runat="server" Text="Highlight first item" /><br />
        <asp:CheckBox ID="chkShowDates" runat="server" Text="Show dates" /><br />
        Text size:
        <asp:RadioButtonList ID="rblTextSize" runat="server" RepeatDirection="Horizontal">
            <asp:ListItem Value="xs" /><asp:ListItem Value="s" /><asp:ListItem Value="m" /><asp:ListItem Value="l" /><asp:ListItem Value="xl" />
        </asp:RadioButtonList>
        Orientation:
        <asp:DropDownList ID="ddlOrientation" runat="server">
            <asp:ListItem Value="v" Text="Vertical" /><asp:ListItem Value="h" Text="Horizontal" />
        </asp:DropDownList><br />
        Theme: <asp:Label ID="lblSelectedTheme" runat="server" />
        <asp:Literal ID="litThemes" runat="server" />
        <asp:HiddenField ID="hidSelectedThemeColor1" runat="server" />
        <asp:HiddenField ID="hidSelectedThemeColor2" runat="server" />
        <asp:Button ID="btnApply" runat="server" Text="Apply" OnClick="btnApply_Click" />
    </asp:Panel>
</asp:Panel>
