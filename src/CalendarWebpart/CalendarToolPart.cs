using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebPartPages;
using System.Xml.Serialization;

namespace CalendarWebpart
{
    /// <summary>
    /// Tool pane editor for the ListName, DateField and TooltipField of CalendarWebpart. Those
    /// properties are Browsable(false), so this is the only UI that sets them.
    /// </summary>
    public class CalendarToolpart : Microsoft.SharePoint.WebPartPages.ToolPart
    {
        DropDownList cboList = new DropDownList();
        DropDownList cboField = new DropDownList();
        DropDownList cboTooltipField = new DropDownList();

        public CalendarToolpart()
        {
            this.Init += new EventHandler(CalendarToolpart_Init);
            // Wired in the constructor so it is attached before postback events are raised.
            // AutoPostBack on cboList makes every list change post back here.
            cboList.SelectedIndexChanged += new EventHandler(cboList_SelectedIndexChanged);
        }

        void cboList_SelectedIndexChanged(object sender, EventArgs e)
        {
            try
            {
                //  Ensure child controls
                EnsureChildControls();

                // Both field lists were already filled for the stored list in CreateChildControls.
                // Clear them first so fields of the previous list don't remain.
                cboField.Items.Clear();
                cboTooltipField.Items.Clear();

                foreach (SPField field in SPContext.Current.Web.Lists[cboList.SelectedValue].Fields)
                {
                    if (field.Type == SPFieldType.DateTime)
                    {
                        // Value is the InternalName because the web part puts DateField into a
                        // CAML FieldRef Name.
                        cboField.Items.Add(new ListItem(field.Title, field.InternalName));
                    }

                    // Every field, date fields included, can be the tooltip. Value is the field Id
                    // as a GUID string because the web part reads item[new Guid(TooltipField)].
                    cboTooltipField.Items.Add(new ListItem(field.Title, field.Id.ToString()));
                }
            }
            catch (Exception ex)
            {
                Page.Response.Write(ex.ToString());
            }
        }

        void CalendarToolpart_Init(object sender, EventArgs e)
        {
            this.Title = "Calendar properties";
        }

        public override void ApplyChanges()
        {
            try
            {
                //  Ensure child controls
                EnsureChildControls();

                // This tool part is only created by CalendarWebpart.GetToolParts, so the selected
                // web part is a CalendarWebpart there.
                CalendarWebpart webpart = (CalendarWebpart)this.ParentToolPane.SelectedWebPart;

                webpart.ListName = cboList.SelectedValue;

                webpart.DateField = cboField.SelectedValue;

                webpart.TooltipField = cboTooltipField.SelectedValue;
            }
            catch (Exception ex)
            {
                Page.Response.Write(ex.ToString());
            }
        }

        protected override void CreateChildControls()
        {
            try
            {
                base.CreateChildControls();

                //  Get parent webpart
                CalendarWebpart webpart = (CalendarWebpart)base.ParentToolPane.SelectedWebPart;

                //  Publish children controls
                HtmlGenericControl ctrl = new HtmlGenericControl();
                ctrl.InnerHtml = "Select the list:<br />";
                Controls.Add(ctrl);
                Controls.Add(cboList);

                ctrl = new HtmlGenericControl();
                ctrl.InnerHtml = "<br />Select the date field:<br />";
                Controls.Add(ctrl);
                Controls.Add(cboField);

                ctrl = new HtmlGenericControl();
                ctrl.InnerHtml = "<br />Select the tooltip field:<br />";
                Controls.Add(ctrl);
                Controls.Add(cboTooltipField);

                cboList.AutoPostBack = true;

                foreach (SPList list in SPContext.Current.Web.Lists)
                {
                    // Title serves as both text and value, and Lists[...] is indexed by that
                    // title.
                    cboList.Items.Add(list.Title);
                }

                // Order matters here. The list dropdown must be filled before its SelectedValue is
                // set. The field dropdowns are then filled from whichever list ends up selected.
                cboList.SelectedValue = webpart.ListName;

                foreach (SPField field in SPContext.Current.Web.Lists[cboList.SelectedValue].Fields)
                {
                    if (field.Type == SPFieldType.DateTime)
                    {
                        cboField.Items.Add(new ListItem(field.Title, field.InternalName));
                    }

                    cboTooltipField.Items.Add(new ListItem(field.Title, field.Id.ToString()));
                }

                // Stored values must match item values: an InternalName here and a GUID string for
                // the tooltip.
                cboField.SelectedValue = webpart.DateField;

                cboTooltipField.SelectedValue = webpart.TooltipField;

            }
            catch (Exception ex)
            {
                HtmlGenericControl ctrl = new HtmlGenericControl();
                ctrl.InnerText = ex.ToString();
                Controls.Add(ctrl);
            }
        }
    }
}
