/*
 * Renders a table of articles from a bound SharePoint list, and in edit mode offers a panel for
 * choosing the list, layout, text size and theme colors. Page_Load resets labels and panels,
 * captures the current web and the _layouts path, and binds a list named by
 * DefaultArticlesListName if no list ID is stored yet. The button handlers run after Page_Load and
 * before OnPreRender. They save settings through a limited web part manager and copy them onto
 * this control, so the same request renders the new values. OnPreRender then either builds the
 * listing and edit options or shows the add-list panel.
 */
using System;
using System.Web.UI;
using System.Web.UI.WebControls;
using Microsoft.SharePoint.WebControls;
using System.Web.UI.WebControls.WebParts;
using Microsoft.SharePoint;
using Garverio.SharePoint.Licensing;
using System.Collections.ObjectModel;
using Microsoft.SharePoint.Utilities;
using System.Drawing;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Microsoft.SharePoint.WebPartPages;

namespace Garverio.SharePoint.Components.Articles.GarverioArticles
{
    public class GarverioArticlesUserControl : UserControl
    {
        /// <summary>
        /// These display names are used three ways: in the CAML filter, to pick eligible lists for
        /// the drop-down, and when creating a new list. As a result, lists created here always
        /// qualify for the drop-down.
        /// </summary>
        protected const string FIELD_EXPIRY_DATE = "Expiry Date";
        protected const string FIELD_SUMMARY = "Summary";
        protected const string FIELD_BODY = "Body";
        /// <summary>
        /// Matches either an empty string or "#" followed by six hex digits. For example, "#1A2b3C"
        /// and "" pass, while "#123" fails.
        /// </summary>
        protected const string THEME_COLOR_PATTERN = "^(#[0-9a-fA-F]{6})?$";
        /// <summary>
        /// These values are set by the hosting web part before this control loads, and are
        /// overwritten by the button handlers after a save.
        /// </summary>
        public string DefaultArticlesListName { get; set; }
        public Guid ArticlesListID { get; set; }
        public int NumberOfItemsToDisplay { get; set; }
        public bool HighlightFirstItem { get; set; }
        public bool ShowDates { get; set; }
        public string TextSize { get; set; }
        public bool DisplayHorizontally { get; set; }
        public string ThemeColor1 { get; set; }
        public string ThemeColor2 { get; set; }

        /// <summary>
        /// True when the SharePoint form is in edit mode or the web part manager's display mode is
        /// named "design" in any letter case. Any exception, such as a missing form context, yields
        /// false.
        /// </summary>
        private bool IsPageInEditMode
        {
            get
            {
                try
                {
                    return SPContext.Current.FormContext.FormMode == SPControlMode.Edit
                        || SPWebPartManager.GetCurrentWebPartManager(Page).DisplayMode.Name.Equals("design", StringComparison.InvariantCultureIgnoreCase);
                }
                catch { return false; }
            }
        }

        private bool IsWebpartInEditMode
        {
            get
            {
                try
                {
                    // If the manager isn't an SPWebPartManager, the cast gives null, the next line
                    // throws, and the catch returns false.
                    var wpm = System.Web.UI.WebControls.WebParts.WebPartManager.GetCurrentWebPartManager(this.Page) as Microsoft.SharePoint.WebPartPages.SPWebPartManager;
                    return wpm.DisplayMode == SPWebPartManager.EditDisplayMode;
                }
                catch { return false; }
            }
        }

        protected void Page_Load(object sender, EventArgs e)
        {
            lblGenericErrorMessage.Text
                = lblListNameErrorMessage.Text
                = string.Empty;

            pnlAddList.Visible
                = pnlArticles.Visible
                = false;

            // The web belongs to the request context, so it is stored for the other methods but
            // not disposed here.
            _web = SPContext.Current.Web;
            _web.AllowUnsafeUpdates = true;

            // Appends a slash only when needed. For example, "/sites/team" becomes
            // "/sites/team/_layouts", and "/" becomes "/_layouts".
            _layoutsPath = _web.ServerRelativeUrl + (_web.ServerRelativeUrl.EndsWith("/") ? string.Empty : "/") + "_layouts";

            // If DefaultArticlesListName is null, the Length check throws and the empty catch
            // leaves the part unbound.
            try
            {
                // Binding to a pre-defined Articles list upon first render
                if (ArticlesListID == Guid.Empty && DefaultArticlesListName.Length > 0)
                {
                    // The stored copy of the hosting part is looked up by the ID of this control's
                    // parent. The manager's Web is disposed with it when the block ends.
                    using var wpm = _web.GetLimitedWebPartManager(Request.Url.ToString(), PersonalizationScope.Shared);
                    using var wpmWeb = wpm.Web;

                    var articles = wpm.WebParts[this.Parent.ID] as GarverioArticles;

                    // If no list has this name, the indexer throws. The name is then kept, so
                    // binding is attempted again on later loads.
                    articles.ArticlesListID = _web.Lists[DefaultArticlesListName].ID;
                    // Clearing the name makes the binding happen only once. The values are also
                    // mirrored onto this control so this request renders the bound list.
                    articles.DefaultArticlesListName = string.Empty;

                    this.ArticlesListID = articles.ArticlesListID;
                    this.DefaultArticlesListName = articles.DefaultArticlesListName;

                    wpm.SaveChanges(articles);
                }
            }
            catch { }
        }

        protected override void OnPreRender(EventArgs e)
        {
            base.OnPreRender(e);

            try
            {
                // With a list bound, the edit options and listing are built. Without one, the
                // add-list panel appears only in edit mode. Any failure, including an item count
                // that Convert.ToUInt16 can't hold, shows the generic message.
                if (ArticlesListID != Guid.Empty)
                {
                    pnlArticles.Visible = true;

                    PrepareDisplayOptions(_web.Site);
                    GenerateArticleListing();
                }
                else
                {
                    pnlAddList.Visible = this.IsPageInEditMode;
                }
            }
            catch (Exception)
            {
                lblGenericErrorMessage.Text = "<p>Oops... Something went wrong while displaying the list.</p>";
            }
        }

        /// <summary>
        /// Builds the whole listing as one HTML string and adds a link labelled "Add article" that
        /// targets the bound list's form page.
        /// </summary>
        private void GenerateArticleListing()
        {
            SPList list = _web.Lists[ArticlesListID];

            string listOutput = "<table cellpadding=6>" + (DisplayHorizontally ? "<tr>" : "");
            
            // Fetches at most NumberOfItemsToDisplay items, newest by Created first, whose Expiry
            // Date is empty or not earlier than now. The space in the field name is encoded as
            // _x0020_ to form its internal name, and "s" formats the time as yyyy-MM-ddTHH:mm:ss
            // for the DateTime comparison.
            SPQuery query = new SPQuery()
            {
                RowLimit = Convert.ToUInt16(NumberOfItemsToDisplay),
                Query
                    = "<Where>" +
                        "<Or>" +
                            "<IsNull>" +
	                            "<FieldRef Name='" + FIELD_EXPIRY_DATE.Replace(" ", "_x0020_") + "'/>" +
                            "</IsNull>" +
                            "<Geq>" +
	                            "<FieldRef Name='" + FIELD_EXPIRY_DATE.Replace(" ", "_x0020_") + "'/>" +
	                            "<Value Type='DateTime'>" + DateTime.Now.ToString("s") + "</Value>" +
                            "</Geq>" +
                        "</Or>" + 
                      "</Where>" +
                      "<OrderBy>" +
                        "<FieldRef Name='Created' Ascending='false' />" +
                      "</OrderBy>"
            };

            SPListItemCollection coll = list.GetItems(query);

            for (int i = 0; i < coll.Count; i++)
            {
                SPListItem article = coll[i];

                string formatStyle = "padding-bottom:12px;";

                // Only the first returned item can be highlighted, and only when
                // HighlightFirstItem is set.
                bool highlightItem = i == 0 && HighlightFirstItem;

                if (highlightItem)
                {
                    formatStyle = "background-color:#efefef; padding:14px;";
                }

                listOutput
                    += (DisplayHorizontally ? "" : "<tr>")
                    + "<td valign=top style=\"" +  formatStyle + "\">" + GenerateArticleItem(article, highlightItem) + "</td>";

                // In horizontal layout, all items share one row with an 8px spacer cell after
                // each. In vertical layout, each item gets its own row, and the highlighted item
                // is followed by an extra spacer row.
                if (DisplayHorizontally)
                {
                    listOutput += "<td width=8><!--spacer--></td>";
                }
                else
                {
                    listOutput += "</tr>" + (highlightItem ? "<tr><td><!--spacer--></td></tr>" : string.Empty);
                }
            }

            listOutput += (DisplayHorizontally ? "</tr>" : "") + "</table>";

            litArticles.Text = listOutput;

            litLinkAddArticle.Text
                = @"<br><span style=""height:10px;width:10px;position:relative;display:inline-block;overflow:hidden;"" class=""s4-clust""><img src=""" + this._layoutsPath + @"/images/fgimg.png"" alt="""" style=""left:-0px !important;top:-128px !important;position:absolute;"" /></span>&nbsp;"
                + @"<a class=""ms-addnew"" href=""" + this._layoutsPath + @"/listform.aspx?PageType=8&amp;ListId={" + list.ID + @"}&amp;RootFolder="" onclick=""javascript: NewItem2(event, &quot;" + this._layoutsPath + @"/listform.aspx?PageType=8&amp;ListId={" + list.ID + @"}&amp;RootFolder=&quot;); javascript: return false;"" target=""_self"">Add article</a>";
        }

        /// <summary>
        /// Returns one item's HTML: a title link whose click calls a script function prefixed with
        /// this control's ClientID, passing the list ID and item ID, then an optional date and the
        /// summary. Any exception, such as a Created value that isn't a DateTime, returns an empty
        /// string, so that item renders as an empty cell.
        /// </summary>
        private string GenerateArticleItem(SPListItem article, bool highlightItem)
        {
            string output;

            try
            {
                string itemLink
                    = "<a href=\"#\" onclick=\"" + this.ClientID + "ViewArticle('" + article.ParentList.ID + "', '" + article.ID + "');\" style=\"color:" + ThemeColor1 + ";\">";

                int titleFontSize = 16, summaryFontSize = 12;

                switch (TextSize)
                {
                    case "xs": titleFontSize = 11; summaryFontSize = 11; break;
                    case "s": titleFontSize = 14; summaryFontSize = 11; break;
                    case "l": titleFontSize = 18; summaryFontSize = 14; break;
                    case "xl": titleFontSize = 24; summaryFontSize = 16; break;
                }

                if (highlightItem)
                {
                    // The scaled sizes are truncated. For example, at text size "m", 16 becomes 21
                    // (21.28) and 12 becomes 15 (15.96).
                    titleFontSize = (int)(titleFontSize * 1.33);
                    summaryFontSize = (int)(summaryFontSize * 1.33);
                }

                string subText = string.Empty;

                if (ShowDates)
                {
                    // The date is drawn 1px smaller than the summary. For example, at size "l" it
                    // is 13px.
                    subText = "<br><font style=\"font-size:" + (summaryFontSize - 1) + "px; color:#bbbbbb;\">" + ((DateTime)article["Created"]).ToString("dd MMMM yyyy") + "</font><br>";
                }

                // Placeholder {5} sets the title's line height, which is 150% in horizontal layout
                // and 100% otherwise. The summary is HTML-encoded before CRLF is replaced, so the
                // inserted <br> tags aren't escaped.
                output
                    = string.Format(
                        @"<table>
											<tr><td style=""font-family:arial; font-size:{2}px; font-weight:bold; padding-bottom:5px; line-height:{5};"">{0}</td></tr>
											<tr><td style=""font-family:arial; font-size:{3}px; line-height:150%; color:{4};"">{1}</td></tr>
										  </table>"
                        , itemLink + SPHttpUtility.HtmlEncode(article.Title) + "</a>" + subText
                        , SPHttpUtility.HtmlEncode(article.GetFormattedValue(FIELD_SUMMARY)).Replace("\r\n", "<br>")
                        , titleFontSize
                        , summaryFontSize
                        , ThemeColor2
                        , DisplayHorizontally ? "150%" : "100%");
            }
            catch
            { return string.Empty; }

            return output;
        }

        /// <summary>
        /// Fills the options panel only in page or web part edit mode. Trial message and theme
        /// failures are swallowed, so they don't hide the rest of the panel.
        /// </summary>
        private void PrepareDisplayOptions(SPSite site)
        {
            if (IsPageInEditMode || IsWebpartInEditMode)
            {
                pnlEditDisplayOptions.Visible = true;

                try
                {
                    License license = new License();
                    litFreeTrialMessage.Text = license.GetFreeTrialMessage("Garverio.SharePoint.Components.Articles");
                }
                catch { }

                ddlArticlesList.Items.Clear();

                // Offers only generic-template lists that have all three required fields. A list
                // whose field check throws is skipped.
                foreach (SPList list in _web.GetListsOfType(SPBaseType.GenericList))
                {
                    if (list.BaseTemplate == SPListTemplateType.GenericList)
                    {
                        try
                        {
                            if (list.Fields.ContainsField(FIELD_EXPIRY_DATE)
                                && list.Fields.ContainsField(FIELD_SUMMARY)
                                && list.Fields.ContainsField(FIELD_BODY))
                            {
                                ddlArticlesList.Items.Add(new ListItem(list.Title, list.ID.ToString()));
                            }
                        }
                        catch { }
                    }
                }

                // If the stored ID isn't among the offered lists, FindByValue gives null and
                // IndexOf gives -1, so no stored choice is preselected.
                ddlArticlesList.SelectedIndex = ddlArticlesList.Items.IndexOf(ddlArticlesList.Items.FindByValue(ArticlesListID.ToString()));
                txtNumberOfItemsToDisplay.Text = NumberOfItemsToDisplay.ToString();
                chkHighlightFirstItem.Checked = HighlightFirstItem;
                chkShowDates.Checked = ShowDates;
                rblTextSize.SelectedValue = TextSize;
                ddlOrientation.SelectedValue = DisplayHorizontally ? "h" : "v";
                hidSelectedThemeColor1.Value = ThemeColor1;
                hidSelectedThemeColor2.Value = ThemeColor2;

                try
                {
                    // Prepare themes display

                    ReadOnlyCollection<ThmxTheme> themes = ThmxTheme.GetManagedThemes(site);
                    // Each swatch's click calls a script function prefixed with ClientID, passing
                    // the theme name, the hyperlink color and the sixth shade of accent color 1.
                    string html = "<table><tr>";

                    for (int i = 0; i < themes.Count; i++)
                    {
                        ThmxTheme theme = themes[i];

                        // A new row starts every ten themes. With 23 themes this gives rows of 10,
                        // 10 and 3, after an empty leading row created at i = 0.
                        if (i % 10 == 0) html += "</tr><tr>";

                        string sampleColor1 = GetColorHexValue(theme.HyperlinkColor.DefaultColor);
                        string sampleColor2 = GetColorHexValue(theme.AccentColor1.Shades[5]);
                        
                        html
                            += "<td><div style=\"width:16px; height:16px; background-color:" + sampleColor1
                            + "; border:2px solid #ffffff; cursor:pointer;\""
                            + " onmouseover=\"this.style.border='2px solid red';\" "
                            + "onmouseout=\"this.style.border='2px solid #ffffff';\""
                            + " onclick=\""
                            + this.ClientID + "SetSelectedTheme('" + theme.Name + "', '" + sampleColor1 + "', '" + sampleColor2 + "');\""
                            + " title=\"" + theme.Name + "\"></div></td>";


                        // The comparison is case-sensitive against lowercase hex. If several
                        // themes share the stored hyperlink color, the last match names the
                        // selection.
                        if (sampleColor1 == ThemeColor1)
                        { lblSelectedTheme.Text = theme.Name; }
                    }

                    html += "</tr></table>";

                    litThemes.Text = html;                    
                }
                catch { }
            }
        }

        private string GetColorHexValue(Color color)
        {
            // Writes each channel as two uppercase hex digits and then lowercases the result. For
            // example, R 255, G 128, B 0 gives "#ff8000".
            return ("#" + string.Format("{0:X2}", color.R) + string.Format("{0:X2}", color.G) + string.Format("{0:X2}", color.B)).ToLower();
        }

        /// <summary>
        /// Validates the form, writes the settings to the stored part, and mirrors them onto this
        /// control. Any exception, including an empty list drop-down that fails Guid parsing, shows
        /// the generic message and saves nothing.
        /// </summary>
        protected void btnApply_Click(object sender, EventArgs e)
        {
            try
            {
                using var wpm = _web.GetLimitedWebPartManager(Request.Url.ToString(), PersonalizationScope.Shared);
                using var wpmWeb = wpm.Web;
                var articles = wpm.WebParts[this.Parent.ID] as GarverioArticles;

                // Text longer than two characters is rejected outright. After that, "0" or "-5"
                // becomes "1", and unparseable text such as "ab" becomes the default of 5. As a
                // result, values 1 through 99 reach the save.
                if (txtNumberOfItemsToDisplay.Text.Length > 2)
                {
                    throw new Exception("Invalid number of items to display.");
                }

                try
                {
                    if (int.Parse(txtNumberOfItemsToDisplay.Text) < 1)
                    {
                        txtNumberOfItemsToDisplay.Text = "1";
                    }
                }
                catch
                {
                    txtNumberOfItemsToDisplay.Text = GarverioArticles.NUMBER_OF_ITEMS_DEFAULT.ToString();
                }

                // An empty hidden value passes the pattern, so a theme color may be saved as
                // empty.
                if (!Regex.IsMatch(hidSelectedThemeColor1.Value, THEME_COLOR_PATTERN) || !Regex.IsMatch(hidSelectedThemeColor2.Value, THEME_COLOR_PATTERN))
                {
                    throw new Exception("Invalid theme color.");
                }

                articles.ArticlesListID = new Guid(ddlArticlesList.SelectedValue);
                articles.NumberOfItemsToDisplay = int.Parse(txtNumberOfItemsToDisplay.Text);
                articles.HighlightFirstItem = chkHighlightFirstItem.Checked;
                articles.ShowDates = chkShowDates.Checked;
                articles.TextSize = rblTextSize.SelectedValue;
                articles.DisplayHorizontally = ddlOrientation.SelectedValue == "h";
                articles.ThemeColor1 = hidSelectedThemeColor1.Value;
                articles.ThemeColor2 = hidSelectedThemeColor2.Value;

                // The values are mirrored here because OnPreRender, which runs later in this
                // request, reads this control's properties.
                this.ArticlesListID = articles.ArticlesListID;
                this.NumberOfItemsToDisplay = articles.NumberOfItemsToDisplay;
                this.HighlightFirstItem = articles.HighlightFirstItem;
                this.ShowDates = articles.ShowDates;
                this.TextSize = articles.TextSize;
                this.DisplayHorizontally = articles.DisplayHorizontally;
                this.ThemeColor1 = articles.ThemeColor1;
                this.ThemeColor2 = articles.ThemeColor2;

                wpm.SaveChanges(articles);
            }
            catch (Exception)
            {
                lblGenericErrorMessage.Text = "<p>Something went wrong while applying the changes.</p>";
            }
        }

        /// <summary>
        /// Creates a generic list with the three required fields, binds it to the stored part, and
        /// renames the part after it. A blank name sets only the name error. An error message
        /// containing "already exists" is shown as a name clash, and other errors show the generic
        /// message.
        /// </summary>
        protected void btnOK_Click(object sender, EventArgs e)
        {
            try
            {
                if (txtListName.Text.Trim().Length == 0)
                { lblListNameErrorMessage.Text = "<p>Please enter a name for this list.</p>"; return; }

                using Microsoft.SharePoint.WebPartPages.SPLimitedWebPartManager limitedWebPartManager = _web.GetLimitedWebPartManager(Request.Url.ToString(), System.Web.UI.WebControls.WebParts.PersonalizationScope.Shared);
                using SPWeb limitedWebPartManagerWeb = limitedWebPartManager.Web;
                GarverioArticles articles = limitedWebPartManager.WebParts[this.Parent.ID] as GarverioArticles;

                // Refuses to create a second list when the stored part already has one bound.
                if (articles.ArticlesListID != Guid.Empty) throw new Exception("List already created.");

                Guid listAdded = _web.Lists.Add(txtListName.Text, "List of articles.", SPListTemplateType.GenericList);
                SPFieldCollection listFields = _web.Lists[listAdded].Fields;

                // Add expiry date date/time column
                string eDateInternalName = listFields.Add(FIELD_EXPIRY_DATE, SPFieldType.DateTime, false);
                // Fields are retrieved by the internal name returned from Add, which can differ
                // from the display name. For example, the space in "Expiry Date" is encoded in the
                // internal name.
                SPFieldDateTime eDateField = listFields.GetFieldByInternalName(eDateInternalName) as SPFieldDateTime;
                eDateField.DisplayFormat = SPDateTimeFieldFormatType.DateOnly;
                eDateField.Update();

                // Add the Summary column
                string summaryInternalName = listFields.Add(FIELD_SUMMARY, SPFieldType.Note, false);
                SPFieldMultiLineText summaryField = listFields.GetFieldByInternalName(summaryInternalName) as SPFieldMultiLineText;
                summaryField.NumberOfLines = 4;
                summaryField.Update();

                // Add the Body column
                string bodyInternalName = listFields.Add(FIELD_BODY, SPFieldType.Note, false);
                // Body is an 18-line, full-HTML rich text field, while Summary is a 4-line plain
                // note.
                SPFieldMultiLineText descriptionField = listFields.GetFieldByInternalName(bodyInternalName) as SPFieldMultiLineText;
                descriptionField.NumberOfLines = 18;
                descriptionField.RichText = true;
                descriptionField.RichTextMode = SPRichTextMode.FullHtml;
                descriptionField.Update();

                listFields.List.Update();

                articles.ArticlesListID = listAdded;
                articles.Title = txtListName.Text;
                // Setting ChromeType to Default shows the part's title bar, which now carries the
                // list name.
                articles.ChromeType = PartChromeType.Default;

                this.ArticlesListID = articles.ArticlesListID;

                limitedWebPartManager.SaveChanges(articles);
            }
            catch (Exception ex)
            {
                if (!string.IsNullOrEmpty(ex.Message) && ex.Message.ToLower().Contains("already exists"))
                {
                    lblListNameErrorMessage.Text
                        = "<p>A list with that name already exists. Please choose another name.</p>";
                }
                else
                {
                    lblGenericErrorMessage.Text
                        = "<p>Oops... Something went wrong while creating the list.</p>";
                    pnlAddList.Visible = false;
                }                
            }
        }

        #region Private Fields

        // Controls
        protected Label lblGenericErrorMessage;
        /// <summary>
        /// ASP.NET assigns these controls, like lblGenericErrorMessage above, from the markup
        /// controls that have matching IDs.
        /// </summary>
        protected Panel pnlArticles;
        protected Panel pnlEditDisplayOptions;
        protected Literal litFreeTrialMessage;
        protected DropDownList ddlArticlesList;
        protected TextBox txtNumberOfItemsToDisplay;
        protected CheckBox chkHighlightFirstItem;
        protected CheckBox chkShowDates;
        protected DropDownList ddlOrientation;
        protected RadioButtonList rblTextSize;
        protected HiddenField hidSelectedThemeColor1;
        protected HiddenField hidSelectedThemeColor2;
        protected Label lblSelectedTheme;
        protected Literal litThemes;
        protected Button btnApply;
        protected Literal litArticles;
        protected Literal litLinkAddArticle;
        protected Panel pnlAddList;
        protected Label lblListNameErrorMessage;
        protected TextBox txtListName;
        protected Button btnOK;

        // System variables
        protected SPWeb _web;
        /// <summary>
        /// Holds the server-relative _layouts path built in Page_Load, which is used for the add
        /// link's image and form URLs.
        /// </summary>
        public string _layoutsPath;

        #endregion
    }
}
