<%@ Page Language="C#" %>
<%@ Register TagPrefix="g" Namespace="Garverio.SharePoint.Components.Articles.GarverioArticles" Assembly="Garverio.SharePoint.Components.Articles" %>
<!DOCTYPE html>
<html>
<head><title>Articles</title></head>
<body>
<form runat="server">
    <h2><%: wp.Title %></h2>
    <g:GarverioArticles ID="wp" runat="server" DefaultArticlesListName="Articles" />
</form>
</body>
</html>
