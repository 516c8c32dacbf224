// Mono's System.Web has no web part manager: these stand in for the members that the web part calls.
namespace System.Web.UI.WebControls.WebParts
{
    public class WebPartManager : Control
    {
        public static readonly WebPartDisplayMode EditDisplayMode = new WebPartDisplayMode("Edit");

        public WebPartDisplayMode DisplayMode { get; set; } = new WebPartDisplayMode("Browse");

        // The manager on the page, or null when the page has none.
        public static WebPartManager GetCurrentWebPartManager(Page page) { return page.Items[typeof(WebPartManager)] as WebPartManager; }

        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);
            Page.Items[typeof(WebPartManager)] = this;
        }
    }

    public class WebPartDisplayMode
    {
        public WebPartDisplayMode(string name) { Name = name; }

        public string Name { get; private set; }
    }
}
