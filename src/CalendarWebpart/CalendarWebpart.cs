/*
 * Shows an ASP.NET Calendar inside a SharePoint web part and links each day to items in a list,
 * using ListName and DateField to find them. While the calendar renders, cal_DayRender queries the
 * list for each day cell, turns a matching day's number into a link to its first item, and appends
 * one JavaScript string literal per linked day to tooltipArray. tooltipIndex numbers those days,
 * so the n-th linked day calls CWPShowTooltip(n). RenderWebPart then emits tooltipArray as the
 * client array CWPTooltips together with the script that shows and hides the floating tooltip div.
 * Selecting a day redirects to the display form of an item on that date, and exceptions from both
 * handlers are appended to lblExceptions instead of being thrown.
 */
using System;
using System.ComponentModel;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebPartPages;
using System.Xml.Serialization;
using System.Drawing;

namespace CalendarWebpart
{
    [XmlRoot(Namespace = "http://calendar-vendor.example/WebPart/v1/CalendarWebpart")]
    public class CalendarWebpart : Microsoft.SharePoint.WebPartPages.WebPart
    {
        /// <summary>
        /// Created with the instance so the constructor can attach handlers before
        /// CreateChildControls adds it to Controls.
        /// </summary>
        private Calendar cal = new Calendar();

        /// <summary>
        /// Accumulates exception text from both calendar handlers; emptied in CreateChildControls
        /// and added last, so it renders below the calendar.
        /// </summary>
        Label lblExceptions = new Label();

        HyperLink lnkAddNewItem = new HyperLink();

        /// <summary>
        /// Floating tooltip; its ClientID is written into the script built in RenderWebPart.
        /// </summary>
        HtmlGenericControl divTooltip = new HtmlGenericControl("div");

        /// <summary>
        /// Looked up by this string in the current web's Lists collection; when empty, no list
        /// queries run and the Add New link gets no target.
        /// </summary>
        string listName;
        [WebPartStorage(Storage.Shared)]
        [FriendlyNameAttribute("The list name"), Category("Binding"), Browsable(false)]
        public string ListName
        {
            get { return listName; }
            set { listName = value; }
        }

        /// <summary>
        /// Inserted as the FieldRef Name in the date-range queries after SecurityElement.Escape,
        /// which keeps quotes and angle brackets from breaking the XML.
        /// </summary>
        string dateField;
        [WebPartStorage(Storage.Shared)]
        [FriendlyNameAttribute("The date field"), Category("Binding"), Browsable(false)]
        public string DateField
        {
            get { return dateField; }
            set { dateField = value; }
        }

        /// <summary>
        /// Parsed with Color.FromName, so it takes a color name rather than a hex value.
        /// </summary>
        string dayForeColor;
        [WebPartStorage(Storage.Shared)]
        [FriendlyNameAttribute("The day foreground color"), Category("Design"), Browsable(true)]
        public string DayForeColor
        {
            get { return dayForeColor; }
            set { dayForeColor = value; }
        }

        /// <summary>
        /// Written straight into the CSS background-color, so any CSS color form such as "#FFEEDD"
        /// works.
        /// </summary>
        string dayBackColor;
        [WebPartStorage(Storage.Shared)]
        [FriendlyNameAttribute("The day background color"), Category("Design"), Browsable(true)]
        public string DayBackColor
        {
            get { return dayBackColor; }
            set { dayBackColor = value; }
        }

        string titleForeColor;
        [WebPartStorage(Storage.Shared)]
        [FriendlyNameAttribute("The title foreground color"), Category("Design"), Browsable(true)]
        public string TitleForeColor
        {
            get { return titleForeColor; }
            set { titleForeColor = value; }
        }

        /// <summary>
        /// When empty, CreateChildControls uses a fixed light blue instead.
        /// </summary>
        string titleBackColor;
        [WebPartStorage(Storage.Shared)]
        [FriendlyNameAttribute("The title background color"), Category("Design"), Browsable(true)]
        public string TitleBackColor
        {
            get { return titleBackColor; }
            set { titleBackColor = value; }
        }

        /// <summary>
        /// Holds a field ID that cal_DayRender parses with new Guid; a malformed value throws
        /// there, and the exception text ends up in lblExceptions.
        /// </summary>
        string tooltipFieldID;
        [WebPartStorage(Storage.Shared)]
        [FriendlyNameAttribute("The tooltip field"), Category("Binding"), Browsable(false)]
        public string TooltipField
        {
            get { return tooltipFieldID; }
            set { tooltipFieldID = value; }
        }

        bool showAddNew = true;
        [WebPartStorage(Storage.Shared)]
        [FriendlyNameAttribute("Show the Add New link"), Category("Design"), Browsable(true), DefaultValue(true)]
        public bool ShowAddNew
        {
            get { return showAddNew; }
            set { showAddNew = value; }
        }

        /// <summary>
        /// Count of days that have received a tooltip so far; it doubles as the array position of
        /// the next literal.
        /// </summary>
        int tooltipIndex;
        /// <summary>
        /// Array contents without brackets, for example "\"a\",\"b\"" after two linked days; it
        /// becomes the CWPTooltips declaration.
        /// </summary>
        string tooltipArray = string.Empty;

        public CalendarWebpart()
        {
            cal.DayRender += new DayRenderEventHandler(cal_DayRender);
            cal.SelectionChanged += new EventHandler(cal_SelectionChanged);
        }

        /// <summary>
        /// Runs on postback when a day is clicked and redirects to the display form of one item
        /// dated that day.
        /// </summary>
        void cal_SelectionChanged(object sender, EventArgs e)
        {
            try
            {
                if (!string.IsNullOrEmpty(listName) && !string.IsNullOrEmpty(dateField))
                {
                    //  Opens the display form of the first item found on the selected date
                    string safeDateField = System.Security.SecurityElement.Escape(dateField);
                    SPQuery query = new SPQuery();
                    // Selects the half-open range from the selected day's midnight up to the next
                    // midnight; the "s" format gives a sortable ISO date-time, so an item at any
                    // time that day matches and one at the next midnight does not.
                    query.Query = "" +
                        "<Where>" + 
                            "<And>" +
                                "<Geq>" +
                                    "<FieldRef Name=\"" + safeDateField + "\" Type=\"DateTime\" />" +
                                    "<Value Type=\"DateTime\">" + cal.SelectedDate.ToString("s") + "</Value>" +
                                "</Geq>" +
                                "<Lt>" +
                                    "<FieldRef Name=\"" + safeDateField + "\" Type=\"DateTime\" />" + 
                                    "<Value Type=\"DateTime\">" + cal.SelectedDate.AddDays(1).ToString("s") + "</Value>" +
                                "</Lt>" + 
                            "</And>" +
                        "</Where>";
                    // Only one item is needed for the redirect.
                    query.RowLimit = 1;

                    SPListItemCollection coll = SPContext.Current.Web.Lists[listName].GetItems(query);

                    if (coll.Count > 0)
                    {
                        // Passing false as endResponse keeps Redirect from aborting the thread, so
                        // the rest of the request still completes.
                        HttpContext.Current.Response.Redirect(SPContext.Current.Web.Url + "/" + SPContext.Current.Web.Lists[listName].Forms[PAGETYPE.PAGE_DISPLAYFORM].Url + "?ID=" + coll[0].ID, false);
                    }
                }
            }
            catch (Exception ex)
            {
                lblExceptions.Text += ex.ToString();
            }
        }

        /// <summary>
        /// Called once for each day cell while the calendar renders, and each call runs its own
        /// list query.
        /// </summary>
        void cal_DayRender(object sender, DayRenderEventArgs e)
        {
            //  Apply style on day
            try
            {
                if (!string.IsNullOrEmpty(dayForeColor))
                {
                    e.Cell.ForeColor = Color.FromName(dayForeColor);
                }

                if (!string.IsNullOrEmpty(dayBackColor))
                {
                    e.Cell.Style["background-color"] = dayBackColor;
                }

                // The day colors above apply even when no list is bound; only the linking needs
                // both names.
                if (!string.IsNullOrEmpty(listName) && !string.IsNullOrEmpty(dateField))
                {
                    //  Get the display form URL
                    string listUrl = SPContext.Current.Web.Url + "/" + SPContext.Current.Web.Lists[listName].Forms[PAGETYPE.PAGE_DISPLAYFORM].Url;

                    //  Get items for the specified date
                    string safeDateField = System.Security.SecurityElement.Escape(dateField);
                    SPQuery query = new SPQuery();
                    query.Query = "" +
                        "<Where>" +
                            "<And>" +
                                "<Geq>" +
                                    "<FieldRef Name=\"" + safeDateField + "\" Type=\"DateTime\" />" +
                                    "<Value Type=\"DateTime\">" + e.Day.Date.ToString("s") + "</Value>" +
                                "</Geq>" +
                                "<Lt>" +
                                    "<FieldRef Name=\"" + safeDateField + "\" Type=\"DateTime\" />" +
                                    "<Value Type=\"DateTime\">" + e.Day.Date.AddDays(1).ToString("s") + "</Value>" +
                                "</Lt>" +
                            "</And>" +
                        "</Where>";

                    SPListItemCollection coll = SPContext.Current.Web.Lists[listName].GetItems(query);

                    if (coll.Count > 0)
                    {

                        //  Creates the tooltip for this day
                        System.Text.RegularExpressions.Regex rx = new System.Text.RegularExpressions.Regex("<(.|\n)*?>");
                        
                        // Commas go only between literals, so the first linked day adds no leading
                        // comma.
                        if (string.IsNullOrEmpty(tooltipArray))
                        {
                            tooltipArray += "\"";
                        }
                        else
                        {
                            tooltipArray += ",\"";
                        }

                        // Unlike the selection query there is no RowLimit, so every item on the
                        // day becomes one line inside the same literal.
                        foreach (SPListItem item in coll)
                        {
                            string strTooltip;
                            if (string.IsNullOrEmpty(tooltipFieldID))
                            {
                                strTooltip = item.Title;
                            }
                            else
                            {
                                // Tags are removed and entities decoded to plain text, which is
                                // HTML-encoded again once when the entry is built.
                                strTooltip = HttpUtility.HtmlDecode(rx.Replace(Convert.ToString(item[new Guid(tooltipFieldID)]), string.Empty));
                            }

                            string entry = string.Format("<div noWrap><a href='{0}'>{1}</a></div> ", listUrl + "?ID=" + item.ID, HttpUtility.HtmlEncode(strTooltip));
                            // Escapes quotes and backslashes so the HTML fits inside the
                            // double-quoted JavaScript literal.
                            tooltipArray += HttpUtility.JavaScriptStringEncode(entry);
                        }

                        // Closes the literal opened above, so each linked day contributes exactly
                        // one array element.
                        tooltipArray += "\"";


                        //  Link to the first item, tooltip with all items
                        e.Cell.Text = "<a style='font-weight:bold' onmouseover='CWPShowTooltip(" + tooltipIndex + ")' onmouseout='CWPHideTooltip()'" +
                            "href='" + listUrl + "?ID=" + coll[0].ID + "'>" +
                            e.Day.DayNumberText + "</a>";

                        // Incremented only after the cell text uses the current value, which keeps
                        // each link's index equal to its literal's position in CWPTooltips.
                        tooltipIndex++;
                    }
                    else
                    {
                        // Days with no items show only their number.
                        e.Cell.Text = e.Day.DayNumberText;
                    }
                }
            }
            catch (Exception ex)
            {
                lblExceptions.Text += ex.ToString();
            }
        }

        /// <summary>
        /// DayRender fires while base.RenderWebPart renders the calendar, so tooltipArray is
        /// complete only after that call; the registrations must come after it.
        /// </summary>
        protected override void RenderWebPart(HtmlTextWriter output)
        {
            // The script registered below has CWPShowTooltip put CWPTooltips[i] into the tooltip
            // div at the mouse position, while CWPHideTooltip hides the div after 2000 ms.
            // CWPDontHideTooltip cancels that timer, so the pointer can move into the tooltip and
            // click its links. The script also removes the calendar's title attribute so the
            // browser's own tooltip does not show; doubled braces are literal braces for
            // string.Format.
            base.RenderWebPart(output);

            //  Register tooltip array
            Page.ClientScript.RegisterArrayDeclaration("CWPTooltips", tooltipArray);

            //  Script needed to show tooltips on demand
            Page.ClientScript.RegisterStartupScript(this.GetType(), "CWPTooltipScript", string.Format(@"function CWPShowTooltip(i) {{
    var divTooltip = document.getElementById('{0}');
    divTooltip.innerHTML = CWPTooltips[i];
    divTooltip.style.left = event.clientX;
    divTooltip.style.top = event.clientY;
    divTooltip.style.display = '';
}}
var cwpTimeout;
function CWPDontHideTooltip() {{
    clearTimeout(cwpTimeout);
}}
function CWPHideTooltip() {{
    cwpTimeout = setTimeout(""document.getElementById('{0}').style.display='none'"", 2000);
}}
document.getElementById('{1}').removeAttribute('title');
", divTooltip.ClientID, cal.ClientID), true);

        }

        /// <summary>
        /// Builds the control tree: the styled calendar, the hidden tooltip div, the optional Add
        /// New link and the exception label, in that order.
        /// </summary>
        protected override void CreateChildControls()
        {
            base.CreateChildControls();

            //  Calendar styles
            if (!string.IsNullOrEmpty(titleForeColor))
            {
                cal.TitleStyle.ForeColor = Color.FromName(titleForeColor);
            }

            if (!string.IsNullOrEmpty(titleBackColor))
            {
                cal.TitleStyle.BackColor = Color.FromName(titleBackColor);
            }
            else
            {
                // Default title background used when TitleBackColor is empty.
                cal.TitleStyle.BackColor = Color.FromArgb(214, 232, 255);
            }

            // SharePoint quick-launch classes give the calendar the surrounding site's look.
            cal.CssClass = "ms-quickLaunch";
            cal.TitleStyle.CssClass = "ms-quicklaunchheader";
            cal.TitleStyle.BorderWidth = Unit.Pixel(0);


            // A fixed ID keeps the calendar's ClientID stable, which the startup script depends
            // on.
            cal.ID = "CWPCalendar";

            // Restarts tooltip numbering so the first linked day maps to CWPTooltips[0].
            tooltipIndex = 0;

            Controls.Add(cal);

            //  Fixed CSS style on Tooltip
            divTooltip.Style["border"] = "1px solid black";
            divTooltip.Style["background-color"] = "#FFFFE1";
            // Starts hidden and absolutely positioned so the script can place it at the pointer's
            // clientX and clientY.
            divTooltip.Style["display"] = "none";
            divTooltip.Style["position"] = "absolute";
            divTooltip.ID = "CWPTooltip";
            // Hovering the tooltip cancels the pending hide, and leaving it starts the hide timer
            // again.
            divTooltip.Attributes["onmouseover"] = "CWPDontHideTooltip()";
            divTooltip.Attributes["onmouseout"] = "CWPHideTooltip()";

            Controls.Add(divTooltip);

            //  Gets and display Add New Item link
            if (showAddNew)
            {
                // Wrapper with the ms-addnew class, a rect.gif bullet and the link.
                HtmlGenericControl div = new HtmlGenericControl("div");
                div.Attributes["class"] = "ms-addnew";
                div.Style["padding-top"] = "3px";

                HtmlImage image = new HtmlImage();
                image.Src = "/_layouts/images/rect.gif";

                div.Controls.Add(image);

                lnkAddNewItem.Style["padding-left"] = "5px";
                lnkAddNewItem.Text = "Add new event";
                lnkAddNewItem.CssClass = "ms-addnew";

                // Without a list name the link is shown with no target.
                if (!string.IsNullOrEmpty(listName))
                {
                    SPList list = SPContext.Current.Web.Lists[listName];
                    lnkAddNewItem.NavigateUrl = list.Forms[PAGETYPE.PAGE_NEWFORM].ServerRelativeUrl;
                    // The click opens the new-item form through SharePoint's client-side NewItem
                    // function and returns false so the href is not followed; the href stays as a
                    // fallback.
                    lnkAddNewItem.Attributes["onclick"] = "javascript:NewItem('" + list.Forms[PAGETYPE.PAGE_NEWFORM].ServerRelativeUrl + "', true);javascript:return false;";
                }

                div.Controls.Add(lnkAddNewItem);
                Controls.Add(div);
            }

            //  Controls for exception
            lblExceptions.Text = string.Empty;
            Controls.Add(lblExceptions);


        }

        #region Control Toolpart
        /// <summary>
        /// Returns three tool parts: the custom property part, which leaves out the
        /// Browsable(false) Binding properties, then the standard web part part, then
        /// CalendarToolpart.
        /// </summary>
        public override Microsoft.SharePoint.WebPartPages.ToolPart[] GetToolParts()
        {
            Microsoft.SharePoint.WebPartPages.ToolPart[] toolparts = new Microsoft.SharePoint.WebPartPages.ToolPart[3];
            WebPartToolPart wptp = new WebPartToolPart();
            CustomPropertyToolPart custom = new CustomPropertyToolPart();

            toolparts[0] = custom;
            toolparts[1] = wptp;
            toolparts[2] = new CalendarToolpart();

            return toolparts;
        }
        #endregion
    }
}
