// Stand-in for SharePoint's Microsoft.SharePoint assembly, which can't run here. One site, read once per
// application from ~/App_Data/web.xml and kept in memory; only the members that the web part calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Web;
using System.Web.Hosting;
using System.Web.UI.WebControls.WebParts;
using System.Xml.Linq;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.WebPartPages;

namespace Microsoft.SharePoint
{
    public enum SPBaseType { GenericList, DocumentLibrary }
    public enum SPListTemplateType { GenericList = 100, DocumentLibrary = 101, Announcements = 104 }
    public enum SPFieldType { Text, Note, DateTime }
    public enum SPDateTimeFieldFormatType { DateOnly, DateTime }
    public enum SPRichTextMode { Compatible, FullHtml }

    public class SPException : Exception
    {
        public SPException(string message) : base(message) { }
    }

    public class SPFeatureReceiverProperties { }

    public abstract class SPFeatureReceiver
    {
        public virtual void FeatureActivated(SPFeatureReceiverProperties properties) { }
        public virtual void FeatureDeactivating(SPFeatureReceiverProperties properties) { }
    }

    public class SPContext
    {
        private static readonly Lazy<SPWeb> _web = new Lazy<SPWeb>(() => new SPWeb(XElement.Load(HostingEnvironment.MapPath("~/App_Data/web.xml"))));

        public static SPContext Current { get { return HttpContext.Current == null ? null : new SPContext(); } }

        public SPWeb Web { get { return _web.Value; } }

        // SharePoint's own URL parameter puts a page in edit mode.
        public SPFormContext FormContext
        {
            get { return new SPFormContext { FormMode = HttpContext.Current.Request.QueryString["ControlMode"] == "Edit" ? SPControlMode.Edit : SPControlMode.Display }; }
        }
    }

    public class SPSite
    {
        internal readonly List<ThmxTheme> Themes;

        internal SPSite(IEnumerable<ThmxTheme> themes) { Themes = themes.ToList(); }
    }

    public class SPWeb : IDisposable
    {
        // Saved web part settings, by page path and web part ID.
        internal readonly Dictionary<string, Dictionary<string, object>> WebPartSettings = new Dictionary<string, Dictionary<string, object>>(StringComparer.OrdinalIgnoreCase);

        internal SPWeb(XElement web)
        {
            Site = new SPSite(web.Elements("theme").Select(t => new ThmxTheme(t)));
            Lists = new SPListCollection();
            foreach (XElement list in web.Elements("list"))
            {
                Lists[Lists.Add((string)list.Attribute("title"), null, (SPListTemplateType)Enum.Parse(typeof(SPListTemplateType), (string)list.Attribute("template")))].Load(list);
            }
        }

        public SPSite Site { get; private set; }
        public SPListCollection Lists { get; private set; }
        /// <summary>
        /// Only stored: nothing in this stub reads it, whereas SharePoint refuses updates made
        /// during a GET request unless it is true.
        /// </summary>
        public bool AllowUnsafeUpdates { get; set; }
        public string ServerRelativeUrl { get { return HttpRuntime.AppDomainAppVirtualPath; } }

        // Holds nothing to release: the site is kept in memory for the life of the application.
        public void Dispose() { }

        public IEnumerable<SPList> GetListsOfType(SPBaseType baseType)
        {
            return Lists.Where(l => (l.BaseTemplate == SPListTemplateType.DocumentLibrary ? SPBaseType.DocumentLibrary : SPBaseType.GenericList) == baseType);
        }

        public SPLimitedWebPartManager GetLimitedWebPartManager(string pageUrl, PersonalizationScope scope)
        {
            // The scope is ignored here and settings are kept per page path, unlike SharePoint,
            // which keeps shared and per-user personalization apart.
            return new SPLimitedWebPartManager(this, new Uri(pageUrl).AbsolutePath);
        }
    }

    public class SPListCollection : IEnumerable<SPList>
    {
        private readonly List<SPList> _lists = new List<SPList>();

        public SPList this[string title] { get { return Find(l => string.Equals(l.Title, title, StringComparison.OrdinalIgnoreCase)); } }
        public SPList this[Guid id] { get { return Find(l => l.ID == id); } }

        /// <summary>
        /// The description is ignored in this stub, unlike SharePoint, which stores it on the new
        /// list.
        /// </summary>
        public Guid Add(string title, string description, SPListTemplateType templateType)
        {
            lock (_lists)
            {
                if (_lists.Any(l => string.Equals(l.Title, title, StringComparison.OrdinalIgnoreCase)))
                    throw new SPException("A list named \"" + title + "\" already exists.");
                SPList list = new SPList(title, templateType);
                _lists.Add(list);
                return list.ID;
            }
        }

        private SPList Find(Func<SPList, bool> match)
        {
            lock (_lists) return _lists.FirstOrDefault(match) ?? throw new ArgumentException("The list does not exist.");
        }

        public IEnumerator<SPList> GetEnumerator() { lock (_lists) return _lists.ToList().GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public class SPList
    {
        private readonly List<SPListItem> _items = new List<SPListItem>();

        internal SPList(string title, SPListTemplateType template)
        {
            ID = Guid.NewGuid();
            Title = title;
            BaseTemplate = template;
            Fields = new SPFieldCollection(this);
            Fields.Add("Title", SPFieldType.Text, true);
            Fields.Add("Created", SPFieldType.DateTime, false);
        }

        public Guid ID { get; private set; }
        public string Title { get; private set; }
        public SPListTemplateType BaseTemplate { get; private set; }
        public SPFieldCollection Fields { get; private set; }

        // The list is kept in memory: changes hold at once.
        public void Update() { }

        public SPListItemCollection GetItems(SPQuery query) { return new SPListItemCollection(query.Run(_items)); }

        internal void Load(XElement list)
        {
            foreach (XElement field in list.Elements("field"))
                Fields.Add((string)field.Attribute("name"), (SPFieldType)Enum.Parse(typeof(SPFieldType), (string)field.Attribute("type")), false);
            foreach (XElement item in list.Elements("item"))
                _items.Add(new SPListItem(this, _items.Count + 1, item.Attributes().ToDictionary(a => a.Name.LocalName, a => Fields.Get(a.Name.LocalName).Parse(a.Value))));
        }
    }

    public class SPFieldCollection
    {
        private readonly List<SPField> _fields = new List<SPField>();

        internal SPFieldCollection(SPList list) { List = list; }

        public SPList List { get; private set; }

        /// <summary>
        /// The required flag is ignored here and only spaces are encoded in the internal name,
        /// whereas SharePoint records whether a field is required and encodes other characters too.
        /// </summary>
        public string Add(string displayName, SPFieldType type, bool required)
        {
            SPField field = type == SPFieldType.DateTime ? new SPFieldDateTime() : type == SPFieldType.Note ? new SPFieldMultiLineText() : new SPField();
            field.Title = displayName;
            field.InternalName = displayName.Replace(" ", "_x0020_");
            field.Type = type;
            _fields.Add(field);
            return field.InternalName;
        }

        public bool ContainsField(string name) { return Find(name) != null; }

        /// <summary>
        /// Falls back to the display name in this stub, unlike SharePoint, which matches only the
        /// internal name and throws ArgumentException otherwise.
        /// </summary>
        public SPField GetFieldByInternalName(string internalName) { return Get(internalName); }

        internal SPField Get(string name) { return Find(name) ?? throw new ArgumentException("No field " + name + "."); }

        // By internal name, else by display name.
        private SPField Find(string name) { return _fields.FirstOrDefault(f => f.InternalName == name) ?? _fields.FirstOrDefault(f => f.Title == name); }
    }

    public class SPField
    {
        internal string Title, InternalName;
        internal SPFieldType Type;

        // Fields are kept in memory: changes hold at once.
        public void Update() { }

        internal object Parse(string value) { return Type == SPFieldType.DateTime ? (object)DateTime.Parse(value, CultureInfo.InvariantCulture) : value; }
    }

    public class SPFieldDateTime : SPField
    {
        public SPDateTimeFieldFormatType DisplayFormat { get; set; }
    }

    public class SPFieldMultiLineText : SPField
    {
        public int NumberOfLines { get; set; }
        public bool RichText { get; set; }
        public SPRichTextMode RichTextMode { get; set; }
    }

    public class SPListItem
    {
        private readonly Dictionary<string, object> _values;

        internal SPListItem(SPList list, int id, Dictionary<string, object> values)
        {
            ParentList = list;
            ID = id;
            _values = values;
        }

        public int ID { get; private set; }
        public SPList ParentList { get; private set; }
        public string Title { get { return this["Title"] as string; } }

        public object this[string fieldName]
        {
            get
            {
                object value;
                _values.TryGetValue(ParentList.Fields.Get(fieldName).InternalName, out value);
                return value;
            }
        }

        /// <summary>
        /// Gives the raw value as a string in the current culture, unlike SharePoint, which formats
        /// by field type, for example dates in the web's regional settings.
        /// </summary>
        public string GetFormattedValue(string fieldName) { return Convert.ToString(this[fieldName], CultureInfo.CurrentCulture); }
    }

    public class SPListItemCollection
    {
        private readonly List<SPListItem> _items;

        internal SPListItemCollection(List<SPListItem> items) { _items = items; }

        public int Count { get { return _items.Count; } }
        public SPListItem this[int index] { get { return _items[index]; } }
    }

    public class SPQuery
    {
        public uint RowLimit { get; set; }
        public string Query { get; set; }

        // Evaluates the query's CAML: Where, OrderBy and the row limit.
        internal List<SPListItem> Run(IEnumerable<SPListItem> items)
        {
            XElement caml = XElement.Parse("<Query>" + Query + "</Query>");
            XElement where = caml.Element("Where");
            IEnumerable<SPListItem> result = where == null ? items : items.Where(i => Matches(where.Elements().Single(), i));
            IOrderedEnumerable<SPListItem> ordered = null;
            foreach (XElement field in caml.Elements("OrderBy").Elements("FieldRef"))
            {
                string name = (string)field.Attribute("Name");
                Func<SPListItem, object> key = i => i[name];
                bool descending = string.Equals((string)field.Attribute("Ascending"), "false", StringComparison.OrdinalIgnoreCase);
                ordered = ordered == null
                    ? (descending ? result.OrderByDescending(key) : result.OrderBy(key))
                    : (descending ? ordered.ThenByDescending(key) : ordered.ThenBy(key));
            }
            result = ordered ?? result;
            return (RowLimit > 0 ? result.Take((int)RowLimit) : result).ToList();
        }

        /// <summary>
        /// Only And, Or, IsNull, IsNotNull and the six comparisons are known here and any other
        /// operator throws NotSupportedException, unlike SharePoint, which also accepts operators
        /// such as Contains and BeginsWith.
        /// </summary>
        private static bool Matches(XElement condition, SPListItem item)
        {
            string op = condition.Name.LocalName;
            if (op == "And") return condition.Elements().All(c => Matches(c, item));
            if (op == "Or") return condition.Elements().Any(c => Matches(c, item));
            object value = item[(string)condition.Element("FieldRef").Attribute("Name")];
            if (op == "IsNull") return value == null;
            if (op == "IsNotNull") return value != null;
            if (value == null) return false;
            XElement v = condition.Element("Value");
            int order = Comparer.Default.Compare(value, (string)v.Attribute("Type") == "DateTime" ? (object)DateTime.Parse(v.Value, CultureInfo.InvariantCulture) : v.Value);
            switch (op)
            {
                case "Eq": return order == 0;
                case "Neq": return order != 0;
                case "Lt": return order < 0;
                case "Leq": return order <= 0;
                case "Gt": return order > 0;
                case "Geq": return order >= 0;
            }
            throw new NotSupportedException(op);
        }
    }
}

namespace Microsoft.SharePoint.WebControls
{
    public enum SPControlMode { Display, Edit }

    public class SPFormContext
    {
        public SPControlMode FormMode { get; set; }
    }
}

// The web part imports this namespace and uses none of its types.
namespace Microsoft.SharePoint.Security
{
    internal static class Namespace { }
}

namespace Microsoft.SharePoint.Utilities
{
    public static class SPHttpUtility
    {
        public static string HtmlEncode(string value) { return HttpUtility.HtmlEncode(value); }
    }

    public class ThmxTheme
    {
        internal ThmxTheme(XElement theme)
        {
            Name = (string)theme.Attribute("name");
            HyperlinkColor = new ThmxThemeColor((string)theme.Attribute("hyperlink"));
            AccentColor1 = new ThmxThemeColor((string)theme.Attribute("accent1"));
        }

        public string Name { get; private set; }
        public ThmxThemeColor HyperlinkColor { get; private set; }
        public ThmxThemeColor AccentColor1 { get; private set; }

        public static ReadOnlyCollection<ThmxTheme> GetManagedThemes(SPSite site) { return site.Themes.AsReadOnly(); }
    }

    public class ThmxThemeColor
    {
        // html is "#rrggbb"; the shades run from near white (0) through the colour itself (5) to near black (10).
        internal ThmxThemeColor(string html)
        {
            DefaultColor = Color.FromArgb(255, Color.FromArgb(Convert.ToInt32(html.TrimStart('#'), 16)));
            Shades = Enumerable.Range(0, 11).Select(Shade).ToArray();
        }

        public Color DefaultColor { get; private set; }
        public Color[] Shades { get; private set; }

        private Color Shade(int i)
        {
            int to = i < 5 ? 255 : 0;
            double part = Math.Abs(5 - i) / 6.0;
            Func<byte, int> mix = c => (int)(c + (to - c) * part);
            return Color.FromArgb(mix(DefaultColor.R), mix(DefaultColor.G), mix(DefaultColor.B));
        }
    }
}
