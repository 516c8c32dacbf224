// Stand-in for SharePoint's web part pages (Microsoft.SharePoint.WebPartPages): the web part base class and
// the managers that keep a page's web part settings, in memory, for the life of the application.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;

namespace Microsoft.SharePoint.WebPartPages
{
    public class WebPart : System.Web.UI.WebControls.WebParts.WebPart
    {
        // Mono's Part.Controls is a second collection that is never rendered nor run.
        public new ControlCollection Controls { get { return ((Control)this).Controls; } }

        // Mono's WebPart.Direction is not implemented.
        public override ContentDirection Direction { get; set; }

        public virtual ToolPart[] GetToolParts() { return new ToolPart[] { new WebPartToolPart() }; }

        // Applies what was saved for this web part on this page.
        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);
            SPContext.Current.Web.GetLimitedWebPartManager(Page.Request.Url.ToString(), PersonalizationScope.Shared).Apply(this);
        }
    }

    public abstract class ToolPart : Control { }

    public class WebPartToolPart : ToolPart { }

    public class SPWebPartManager : WebPartManager { }

    public class SPLimitedWebPartManager : IDisposable
    {
        private readonly SPWeb _web;
        private readonly string _page;

        internal SPLimitedWebPartManager(SPWeb web, string page)
        {
            _web = web;
            _page = page;
        }

        public SPLimitedWebPartCollection WebParts { get { return new SPLimitedWebPartCollection(); } }
        public SPWeb Web { get { return _web; } }

        // Holds nothing to release: the site is kept in memory.
        public void Dispose() { }

        // Keeps the web part's personalizable properties, Title and ChromeType for this page.
        public void SaveChanges(System.Web.UI.WebControls.WebParts.WebPart webPart)
        {
            Dictionary<string, object> settings = Settings(webPart).ToDictionary(p => p.Name, p => p.GetValue(webPart, null));
            lock (_web.WebPartSettings) _web.WebPartSettings[_page + "#" + webPart.ID] = settings;
        }

        internal void Apply(System.Web.UI.WebControls.WebParts.WebPart webPart)
        {
            Dictionary<string, object> settings;
            lock (_web.WebPartSettings)
                if (!_web.WebPartSettings.TryGetValue(_page + "#" + webPart.ID, out settings)) return;
            foreach (PropertyInfo p in Settings(webPart)) p.SetValue(webPart, settings[p.Name], null);
        }

        private static IEnumerable<PropertyInfo> Settings(System.Web.UI.WebControls.WebParts.WebPart webPart)
        {
            return webPart.GetType().GetProperties().Where(p => p.Name == "Title" || p.Name == "ChromeType" || p.IsDefined(typeof(PersonalizableAttribute), true));
        }
    }

    // The web parts of the page being served, by ID.
    public class SPLimitedWebPartCollection
    {
        public System.Web.UI.WebControls.WebParts.WebPart this[string id]
        {
            get { return ((Page)HttpContext.Current.Handler).FindControl(id) as System.Web.UI.WebControls.WebParts.WebPart; }
        }
    }
}
