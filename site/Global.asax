<%@ Application Language="C#" %>
<script runat="server">
    // Activates the feature as SharePoint does, creating its receiver by its class name.
    void Application_Start(object sender, EventArgs e)
    {
        var receiver = (Microsoft.SharePoint.SPFeatureReceiver)Activator.CreateInstance(
            Type.GetType("Garverio.SharePoint.Components.Articles.FeatureReceiver, Garverio.SharePoint.Components.Articles"), true);
        receiver.FeatureActivated(new Microsoft.SharePoint.SPFeatureReceiverProperties());
    }
</script>
