//  Stands in for SharePoint's object model (Microsoft.SharePoint): the current web, its lists,
//  fields and items, read from the site data file that web.config names in appSettings["SiteData"]
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Globalization;
using System.Linq;
using System.Web;
using System.Xml.Linq;

namespace Microsoft.SharePoint
{
    public enum SPFieldType
    {
        Text,
        Note,
        DateTime
    }

    public enum PAGETYPE
    {
        PAGE_DISPLAYFORM,
        PAGE_NEWFORM
    }

    public class SPContext
    {
        SPContext(SPWeb web)
        {
            Web = web;
        }

        //  The context of the current request, made once per request
        public static SPContext Current
        {
            get
            {
                HttpContext http = HttpContext.Current;
                SPContext context = (SPContext)http.Items[typeof(SPContext)];
                if (context == null)
                {
                    context = new SPContext(new SPWeb(http.Request));
                    http.Items[typeof(SPContext)] = context;
                }
                return context;
            }
        }

        public SPWeb Web { get; private set; }
    }

    public class SPWeb
    {
        internal SPWeb(HttpRequest request)
        {
            ServerRelativeUrl = request.ApplicationPath.TrimEnd('/');
            Url = request.Url.GetLeftPart(UriPartial.Authority) + ServerRelativeUrl;
            Lists = new SPListCollection();
            XElement site = XElement.Load(request.MapPath(ConfigurationManager.AppSettings["SiteData"]));
            foreach (XElement list in site.Elements("List"))
            {
                Lists.Add(new SPList(this, list));
            }
        }

        public string Url { get; private set; }

        internal string ServerRelativeUrl { get; private set; }

        public SPListCollection Lists { get; private set; }
    }

    public class SPListCollection : List<SPList>
    {
        public SPList this[string title]
        {
            get
            {
                SPList list = Find(l => l.Title == title);
                if (list == null)
                {
                    throw new ArgumentException("List '" + title + "' does not exist at site.");
                }
                return list;
            }
        }
    }

    public class SPList
    {
        readonly List<SPListItem> items;

        internal SPList(SPWeb web, XElement data)
        {
            Title = (string)data.Attribute("Title");
            Fields = data.Elements("Field").Select(f => new SPField(f)).ToList();
            Forms = new SPFormCollection(web, (string)data.Attribute("Url"));
            items = data.Elements("Item").Select(i => new SPListItem(this, i)).OrderBy(i => i.ID).ToList();
        }

        public string Title { get; private set; }

        public List<SPField> Fields { get; private set; }

        public SPFormCollection Forms { get; private set; }

        //  Items matching the query's CAML <Where>, in ID order, at most RowLimit of them (0: all)
        public SPListItemCollection GetItems(SPQuery query)
        {
            XElement where = string.IsNullOrEmpty(query.Query) ? null : XElement.Parse(query.Query);
            SPListItemCollection result = new SPListItemCollection();
            foreach (SPListItem item in items)
            {
                if (where == null || Matches(item, where.Elements().Single()))
                {
                    result.Add(item);
                    if (result.Count == query.RowLimit)
                    {
                        break;
                    }
                }
            }
            return result;
        }

        bool Matches(SPListItem item, XElement condition)
        {
            switch (condition.Name.LocalName)
            {
                case "And":
                    return condition.Elements().All(c => Matches(item, c));
                case "Geq":
                    return Compare(item, condition) >= 0;
                case "Lt":
                    return Compare(item, condition) < 0;
                default:
                    // Only And, Geq and Lt are read here, and any other CAML element, such as Eq
                    // or Or, throws NotSupportedException, while SharePoint evaluates them.
                    throw new NotSupportedException("CAML element " + condition.Name.LocalName);
            }
        }

        //  Compares the item's value of <FieldRef Name> with <Value>; null where the item has none
        int? Compare(SPListItem item, XElement condition)
        {
            string name = (string)condition.Element("FieldRef").Attribute("Name");
            IComparable value = (IComparable)item.GetValue(Fields.Single(f => f.InternalName == name));
            if (value == null)
            {
                return null;
            }
            // The Value text is converted to the type of the item's value and compared in full,
            // time of day included, and the Value's Type attribute is ignored. SharePoint compares
            // DateTime values by date alone unless the Value has IncludeTimeValue='TRUE'.
            return value.CompareTo(Convert.ChangeType(condition.Element("Value").Value, value.GetType(), CultureInfo.InvariantCulture));
        }
    }

    public class SPField
    {
        internal SPField(XElement data)
        {
            Title = (string)data.Attribute("Title");
            InternalName = (string)data.Attribute("InternalName");
            Id = (Guid)data.Attribute("Id");
            Type = (SPFieldType)Enum.Parse(typeof(SPFieldType), (string)data.Attribute("Type"));
        }

        public string Title { get; private set; }

        public string InternalName { get; private set; }

        public Guid Id { get; private set; }

        public SPFieldType Type { get; private set; }
    }

    public class SPFormCollection
    {
        readonly SPWeb web;
        readonly string listUrl;

        internal SPFormCollection(SPWeb web, string listUrl)
        {
            this.web = web;
            this.listUrl = listUrl;
        }

        public SPForm this[PAGETYPE type]
        {
            get { return new SPForm(web, listUrl + (type == PAGETYPE.PAGE_DISPLAYFORM ? "/DispForm.aspx" : "/NewForm.aspx")); }
        }
    }

    public class SPForm
    {
        internal SPForm(SPWeb web, string url)
        {
            Url = url;
            ServerRelativeUrl = web.ServerRelativeUrl + "/" + url;
        }

        //  Relative to the web, e.g. Lists/Events/DispForm.aspx
        public string Url { get; private set; }

        public string ServerRelativeUrl { get; private set; }
    }

    public class SPQuery
    {
        public string Query { get; set; }

        public uint RowLimit { get; set; }
    }

    public class SPListItemCollection : List<SPListItem>
    {
    }

    public class SPListItem
    {
        readonly SPList list;
        readonly XElement data;

        internal SPListItem(SPList list, XElement data)
        {
            this.list = list;
            this.data = data;
        }

        public int ID
        {
            get { return (int)data.Attribute("ID"); }
        }

        public string Title
        {
            get { return (string)data.Attribute("Title"); }
        }

        //  The value of the field with that Id
        public object this[Guid fieldId]
        {
            // A field Id the list lacks throws InvalidOperationException from Single here, where
            // SharePoint throws ArgumentException.
            get { return GetValue(list.Fields.Single(f => f.Id == fieldId)); }
        }

        internal object GetValue(SPField field)
        {
            string value = (string)data.Attribute(field.InternalName);
            if (value != null && field.Type == SPFieldType.DateTime)
            {
                return DateTime.Parse(value, CultureInfo.InvariantCulture);
            }
            return value;
        }
    }
}
