//  Stands in for SharePoint's web part classes (Microsoft.SharePoint.WebPartPages): the web part base,
//  the tool pane that hosts a web part's tool parts, and the store of its shared properties
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace Microsoft.SharePoint.WebPartPages
{
    public enum Storage
    {
        /// <summary>
        /// Only Shared exists here, while SharePoint's Storage enum also has None and Personal.
        /// </summary>
        Shared
    }

    [AttributeUsage(AttributeTargets.Property)]
    public sealed class WebPartStorageAttribute : Attribute
    {
        public WebPartStorageAttribute(Storage storage)
        {
        }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public sealed class FriendlyNameAttribute : Attribute
    {
        public FriendlyNameAttribute(string friendlyName)
        {
        }
    }

    public class WebPart : System.Web.UI.WebControls.WebParts.WebPart
    {
        //  Shared properties kept after Apply for the server's life, as SharePoint keeps them in its database
        static readonly ConcurrentDictionary<string, object> store = new ConcurrentDictionary<string, object>();

        IEnumerable<PropertyInfo> SharedProperties
        {
            get { return GetType().GetProperties().Where(p => p.IsDefined(typeof(WebPartStorageAttribute), true)); }
        }

        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);
            foreach (PropertyInfo property in SharedProperties)
            {
                object value;
                if (store.TryGetValue(UniqueID + "." + property.Name, out value))
                {
                    property.SetValue(this, value);
                }
            }
        }

        internal void SaveProperties()
        {
            foreach (PropertyInfo property in SharedProperties)
            {
                store[UniqueID + "." + property.Name] = property.GetValue(this);
            }
        }

        protected override void Render(HtmlTextWriter writer)
        {
            RenderWebPart(writer);
        }

        protected virtual void RenderWebPart(HtmlTextWriter output)
        {
            RenderChildren(output);
        }

        public virtual ToolPart[] GetToolParts()
        {
            // Gives no tool parts, while SharePoint's default gives a WebPartToolPart and a
            // CustomPropertyToolPart.
            return new ToolPart[0];
        }
    }

    public class ToolPart : Panel, INamingContainer
    {
        public string Title
        {
            get { return GroupingText; }
            set { GroupingText = value; }
        }

        public ToolPane ParentToolPane { get; set; }

        public virtual void ApplyChanges()
        {
        }

        //  Children made at Init, so that drop-down lists have their items before the posted choice is loaded
        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);
            EnsureChildControls();
        }
    }

    //  SharePoint's own property editors are not rebuilt: these two stay empty
    public class WebPartToolPart : ToolPart
    {
    }

    public class CustomPropertyToolPart : ToolPart
    {
    }

    //  Shows the tool parts of the web part named by SelectedWebPartID and an Apply button
    public class ToolPane : Control, INamingContainer
    {
        ToolPart[] toolParts;

        public string SelectedWebPartID { get; set; }

        public WebPart SelectedWebPart
        {
            get { return (WebPart)NamingContainer.FindControl(SelectedWebPartID); }
        }

        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);
            toolParts = SelectedWebPart.GetToolParts();
            foreach (ToolPart toolPart in toolParts)
            {
                toolPart.ParentToolPane = this;
                Controls.Add(toolPart);
            }

            Button apply = new Button();
            apply.ID = "Apply";
            apply.Text = "Apply";
            apply.Click += delegate
            {
                foreach (ToolPart toolPart in toolParts)
                {
                    toolPart.ApplyChanges();
                }
                SelectedWebPart.SaveProperties();
            };
            Controls.Add(apply);
        }
    }
}
