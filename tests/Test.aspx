<%@ Page Language="C#" %>
<%@ Import Namespace="Garverio.SharePoint.Components.Articles.GarverioArticles" %>
<%@ Register TagPrefix="g" Namespace="Garverio.SharePoint.Components.Articles.GarverioArticles" Assembly="Garverio.SharePoint.Components.Articles" %>
<script runat="server">
    // What License.LicenseControl does for a licensed product: the web part gets its user control and settings.
    void Page_Init(object sender, EventArgs e)
    {
        var c = (GarverioArticlesUserControl)LoadControl("~/_CONTROLTEMPLATES/Garverio.SharePoint.Components.Articles/GarverioArticles/GarverioArticlesUserControl.ascx");
        c.ID = "uc";
        c.DefaultArticlesListName = wp.DefaultArticlesListName;
        c.ArticlesListID = wp.ArticlesListID;
        c.NumberOfItemsToDisplay = wp.NumberOfItemsToDisplay;
        c.HighlightFirstItem = wp.HighlightFirstItem;
        c.ShowDates = wp.ShowDates;
        c.TextSize = wp.TextSize;
        c.DisplayHorizontally = wp.DisplayHorizontally;
        c.ThemeColor1 = wp.ThemeColor1;
        c.ThemeColor2 = wp.ThemeColor2;
        wp.Controls.Add(c);
    }
</script>
<html><body><form runat="server">
<h2><%: wp.Title %></h2>
<g:GarverioArticles ID="wp" runat="server" SETTINGS />
</form></body></html>
