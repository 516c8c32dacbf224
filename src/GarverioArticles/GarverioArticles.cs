/*
 * Defines a SharePoint web part whose settings are stored as shared personalization, and which
 * hands its rendering to a user control loaded from a control template path. CreateChildControls
 * copies all nine settings onto that control before passing it, with the part's own control
 * collection, to the licensing component. The user control writes changed settings back through a
 * limited web part manager. That is why these properties are marked read-only for the property
 * editor and why GetToolParts offers only the standard tool part.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Permissions;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Security;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.WebPartPages;
using System.Web.UI;
using System.Web.UI.WebControls.WebParts;
using System.Xml.Serialization;
using Garverio.SharePoint.Licensing;
using License = Garverio.SharePoint.Licensing.License;
using System.ComponentModel;
using System.Web;

namespace Garverio.SharePoint.Components.Articles.GarverioArticles
{
    [ToolboxItemAttribute(false)]
    public class GarverioArticles : Microsoft.SharePoint.WebPartPages.WebPart
    {
        public GarverioArticles()
        { }

        public const int NUMBER_OF_ITEMS_DEFAULT = 5;

        private const string _ascxPath = @"~/_CONTROLTEMPLATES/Garverio.SharePoint.Components.Articles/GarverioArticles/GarverioArticlesUserControl.ascx";

        /// <summary>
        /// Defaults apply until a saved value is loaded: five items, text size "m" and vertical
        /// layout.
        /// </summary>
        private int _numberOfItemsToDisplay = NUMBER_OF_ITEMS_DEFAULT;
        private string _textSize = "m";
        private bool _displayHorizontally = false;

        #region "Properties"

        /// <summary>
        /// When set and no list is bound yet, the user control looks up a list by this name on
        /// first load, binds to it, then clears the name.
        /// </summary>
        [Personalizable(PersonalizationScope.Shared)]
        [WebBrowsable(true), ReadOnly(true), Category("Articles Settings")]
        public string DefaultArticlesListName { get; set; }

        /// <summary>
        /// Guid.Empty means no list is bound. In that case Title shows a prompt and the user
        /// control offers to create a list instead of rendering articles.
        /// </summary>
        [Personalizable(PersonalizationScope.Shared)]
        [WebBrowsable(true)]
        [ReadOnly(true), Category("Articles Settings")]
        public Guid ArticlesListID { get; set; }

        [WebBrowsable(true), ReadOnly(true)]
        [Personalizable(PersonalizationScope.Shared)]
        [Category("Articles Settings")]
        public int NumberOfItemsToDisplay { get { return _numberOfItemsToDisplay; } set { _numberOfItemsToDisplay = value; } }

        [Personalizable(PersonalizationScope.Shared)]
        [WebBrowsable(true), ReadOnly(true), Category("Articles Settings")]
        public bool HighlightFirstItem { get; set; }

        [WebBrowsable(true), ReadOnly(true)]
        [Personalizable(PersonalizationScope.Shared)]
        [Category("Articles Settings")]
        public bool ShowDates { get; set; }

        /// <summary>
        /// The user control recognizes "xs", "s", "l" and "xl". Any other value, including the
        /// default "m", keeps the base sizes of 16px titles and 12px summaries.
        /// </summary>
        [Personalizable(PersonalizationScope.Shared)]
        [WebBrowsable(true), ReadOnly(true), Category("Articles Settings")]
        public string TextSize { get { return _textSize; } set { _textSize = value; } }

        [WebBrowsable(true), ReadOnly(true)]
        [Personalizable(PersonalizationScope.Shared)]
        [Category("Articles Settings")]
        public bool DisplayHorizontally { get { return _displayHorizontally; } set { _displayHorizontally = value; } }

        /// <summary>
        /// Used as the color of each article's title link and matched against theme swatches to
        /// show the selected theme name.
        /// </summary>
        [WebBrowsable(true), ReadOnly(true)]
        [Personalizable(PersonalizationScope.Shared)]
        [Category("Articles Settings")]
        public string ThemeColor1 { get; set; }

        /// <summary>
        /// Used as the color of each article's summary text.
        /// </summary>
        [Personalizable(PersonalizationScope.Shared)]
        [WebBrowsable(true), ReadOnly(true), Category("Articles Settings")]
        public string ThemeColor2 { get; set; }
        
        #endregion

        public override string Title
        {
            get
            {
                // While no list is bound, the prompt replaces the stored title. Once a list is
                // bound, the stored title is returned, which the list-creation handler sets to the
                // new list's name.
                return (this.ArticlesListID == Guid.Empty ? "Let's create your articles list!" : base.Title);
            }
            set { base.Title = value; }
        }

        /// <summary>
        /// Every setting is copied before the control is handed over, because the control's
        /// Page_Load and OnPreRender read these values rather than reading the web part.
        /// </summary>
        protected sealed override void CreateChildControls()
        {
            var c
                = (GarverioArticlesUserControl)Page.LoadControl(_ascxPath);

            c.DefaultArticlesListName = DefaultArticlesListName;
            c.ArticlesListID = ArticlesListID;
            c.NumberOfItemsToDisplay = NumberOfItemsToDisplay;
            c.HighlightFirstItem = HighlightFirstItem;
            c.ShowDates = ShowDates;
            c.TextSize = TextSize;
            c.DisplayHorizontally = DisplayHorizontally;
            c.ThemeColor1 = ThemeColor1;
            c.ThemeColor2 = ThemeColor2;

            License l = new License();
            l.LicenseControl(this.Controls, c, "Garverio.SharePoint.Components.Articles");
        }

        /// <summary>
        /// Only the standard WebPartToolPart is returned, so the custom properties get no tool
        /// part. They are edited through the user control's options panel and saved by its apply
        /// handler.
        /// </summary>
        public override ToolPart[] GetToolParts()
        {
            ToolPart[] toolparts = new ToolPart[1];

            toolparts[0] = new WebPartToolPart();

            return toolparts;
        }
    }
}
