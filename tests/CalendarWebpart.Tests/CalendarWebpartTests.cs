/*
 * Drives the example calendar page over HTTP as a browser would and checks the HTML it returns.
 * Each test opens the page from the shared ExampleSite. Where the marked days matter, it first
 * moves to the sample month with ShowMonth. Apply then posts the tool pane's drop-down lists and
 * its Apply button, and regular expressions read back the bold day links, the tooltip array and
 * the drop-down options. All tests of the class share one site and the properties it keeps after
 * Apply, so each test that checks list content applies its own choice first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using Xunit;

namespace CalendarWebpart.Tests
{
    //  The calendar's jobs, through example/serve as a user runs it
    public class CalendarWebpartTests : IClassFixture<ExampleSite>
    {
        //  The month of the sample items in example/App_Data/Site.xml
        static readonly DateTime SampleMonth = new DateTime(2026, 12, 1);

        readonly ExampleSite site;

        public CalendarWebpartTests(ExampleSite site)
        {
            this.site = site;
        }

        //  Chooses the list, then its date and tooltip fields by their text, and clicks Apply
        static FormPage Apply(FormPage page, string list, string dateField, string tooltipField)
        {
            // The first post changes only the list box, with that box as event target, so the
            // server refills the date and tooltip boxes for the new list. The second post picks
            // their options by visible text from that refilled page and submits them with the
            // ToolPane$Apply button.
            page = page.Post(page.BoxName(0), "", page.BoxName(0), list);
            List<string> changes = new List<string> { "ToolPane$Apply", "Apply", page.BoxName(2), page.Options(2).Single(o => o.Item2 == tooltipField).Item1 };
            // With a null dateField the date box is not in changes, so Post sends its selected or
            // first option, or nothing when the box is empty, as for Contacts.
            if (dateField != null)
            {
                changes.AddRange(new[] { page.BoxName(1), page.Options(1).Single(o => o.Item2 == dateField).Item1 });
            }
            return page.Post("", "", changes.ToArray());
        }

        string DisplayForm(string list, int id)
        {
            return site.Url + "Lists/" + list + "/DispForm.aspx?ID=" + id;
        }

        string TooltipEntry(string list, int id, string text)
        {
            // One tooltip line per item, ending in a space; items of the same day are concatenated
            // into one tooltip string.
            return "<div noWrap><a href='" + DisplayForm(list, id) + "'>" + text + "</a></div> ";
        }

        //  Each bold day as "tooltip index, link, day number"
        static string[] BoldDays(FormPage page)
        {
            // The pattern follows the rendered markup exactly, including the missing space before
            // href; a match gives e.g. "1 <display form of Events item 2> 10".
            return Regex.Matches(page.Html, @"<a style='font-weight:bold' onmouseover='CWPShowTooltip\((\d+)\)' onmouseout='CWPHideTooltip\(\)'href='([^']*)'>(\d+)</a>")
                .Cast<Match>().Select(m => m.Groups[1].Value + " " + m.Groups[2].Value + " " + m.Groups[3].Value).ToArray();
        }

        static string[] Tooltips(FormPage page)
        {
            string array = Regex.Match(page.Html, @"var CWPTooltips =\s*new Array\((.*)\);").Groups[1].Value;
            // Each double-quoted string of the array, backslash escapes allowed, is unescaped;
            // HTML entities such as &amp; stay as sent.
            return Regex.Matches(array, @"""((?:[^""\\]|\\.)*)""").Cast<Match>().Select(m => Regex.Unescape(m.Groups[1].Value)).ToArray();
        }

        static string DayNumber(int day)
        {
            // The day selection argument counts days from 2000-01-01: day 10 is 2026-12-10, which
            // gives 9840.
            return (SampleMonth.AddDays(day - 1) - new DateTime(2000, 1, 1)).Days.ToString();
        }

        [Fact]
        public void Calendar_shows_the_design_properties_and_moves_by_month()
        {
            // There is no Apply here, so the look and the month links are checked whatever list
            // the shared site has applied.
            FormPage page = site.Open();

            Assert.Contains("<table class=\"ms-quickLaunch\"", page.Html);
            Assert.Contains("<table class=\"ms-quicklaunchheader\" style=\"background-color:#D6E8FF;border-width:0px;color:White;", page.Html);
            Assert.Contains("<td align=\"center\" style=\"color:Navy;width:14%;background-color:#F5F5DC;\">", page.Html);

            DateTime previous = page.ShownMonth.AddMonths(-1);
            FormPage moved = page.ShowMonth(previous);
            Assert.Equal(previous, moved.ShownMonth);
            Assert.Contains(previous.ToString("MMMM"), moved.Html);
        }

        [Fact]
        public void Event_days_link_their_first_item_and_list_all_items_in_the_tooltip()
        {
            FormPage page = Apply(site.Open().ShowMonth(SampleMonth), "Events", "Start Time", "Description");

            //  Item 4 starts at midnight: day 22 has it, day 21 not
            Assert.Equal(new[] { "0 " + DisplayForm("Events", 1) + " 3", "1 " + DisplayForm("Events", 2) + " 10", "2 " + DisplayForm("Events", 4) + " 22" }, BoldDays(page));
            // Day 10 has items 2 and 3, which share one tooltip in ID order, while the day links
            // only item 2.
            Assert.Equal(new[]
            {
                TooltipEntry("Events", 1, "Room 4"),
                TooltipEntry("Events", 2, "Bring the notes") + TooltipEntry("Events", 3, "Food &amp; music"),
                TooltipEntry("Events", 4, "Office closed")
            }, Tooltips(page));
            // Days must not post back as selections; the month links use a V argument and so do
            // not match.
            Assert.DoesNotMatch(@"__doPostBack\('Calendar\$CWPCalendar','\d+'\)", page.Html);
            Assert.Contains("document.getElementById('Calendar_CWPTooltip').style.display='none'", page.Html);
            Assert.Contains("document.getElementById('Calendar_CWPCalendar').removeAttribute('title');", page.Html);
        }

        [Fact]
        public void Selecting_a_day_opens_its_first_item()
        {
            FormPage page = Apply(site.Open().ShowMonth(SampleMonth), "Events", "Start Time", "Title");

            // The client does not follow redirects, so the 302 to the first item of day 10 can be
            // read with its Location.
            FormPage selected = page.Post("Calendar$CWPCalendar", DayNumber(10));
            Assert.Equal(HttpStatusCode.Found, selected.Response.StatusCode);
            Assert.Equal(DisplayForm("Events", 2), selected.Response.Headers.Location.ToString());

            FormPage empty = page.Post("Calendar$CWPCalendar", DayNumber(11));
            Assert.Equal(HttpStatusCode.OK, empty.Response.StatusCode);
            Assert.Equal(SampleMonth, empty.ShownMonth);
        }

        [Fact]
        public void Add_new_event_links_the_new_form_of_the_list()
        {
            Apply(site.Open(), "Events", "Start Time", "Title");

            // This is read from a fresh GET, so the link comes from the properties kept after
            // Apply; the quotes inside onclick arrive encoded as &#39;.
            Assert.Contains("<a class=\"ms-addnew\" onclick=\"javascript:NewItem(&#39;/Lists/Events/NewForm.aspx&#39;, true);javascript:return false;\" href=\"/Lists/Events/NewForm.aspx\"", site.Open().Html);
        }

        [Fact]
        public void Calendar_properties_offer_the_lists_and_refill_the_fields_for_the_chosen_list()
        {
            Apply(site.Open(), "Events", "Start Time", "Title");
            FormPage page = site.Open();

            Assert.Equal(new[] { "Events True", "Tasks False", "Contacts False" }, page.Options(0).Select(o => o.Item2 + " " + o.Item3));
            // The date box lists only date fields, valued by internal name; the tooltip box lists
            // every field, valued by its Guid.
            Assert.Equal(new[] { "Start Time EventDate" }, page.Options(1).Select(o => o.Item2 + " " + o.Item1));
            Assert.Equal(new[] { "Title", "Start Time", "Description" }, page.Options(2).Select(o => o.Item2));
            Assert.All(page.Options(2), o => Guid.Parse(o.Item1));

            // Posting the list box as event target, without Apply, refills both field boxes for
            // Tasks.
            page = page.Post(page.BoxName(0), "", page.BoxName(0), "Tasks");
            Assert.Equal(new[] { "Start Date StartDate", "Due Date DueDate" }, page.Options(1).Select(o => o.Item2 + " " + o.Item1));
            Assert.Equal(new[] { "Title", "Start Date", "Due Date", "Notes" }, page.Options(2).Select(o => o.Item2));
        }

        [Fact]
        public void Apply_marks_the_chosen_list_by_the_chosen_date_field_now_and_later()
        {
            FormPage applied = Apply(site.Open().ShowMonth(SampleMonth), "Tasks", "Due Date", "Notes");
            // A fresh GET shows the same marks, so the applied choice outlives the postback that
            // made it.
            FormPage later = site.Open().ShowMonth(SampleMonth);

            foreach (FormPage page in new[] { applied, later })
            {
                Assert.Equal(new[] { "0 " + DisplayForm("Tasks", 1) + " 15", "1 " + DisplayForm("Tasks", 2) + " 18" }, BoldDays(page));
                Assert.Equal(new[] { TooltipEntry("Tasks", 1, "Report for Q4"), TooltipEntry("Tasks", 2, "Goals 2027") }, Tooltips(page));
                Assert.Contains("href=\"/Lists/Tasks/NewForm.aspx\"", page.Html);
            }
        }

        [Fact]
        public void Applying_a_list_without_date_fields_leaves_the_date_field_empty()
        {
            // Contacts has no date field, so the date box is empty, no day is bold and the page
            // renders without exception text.
            FormPage page = Apply(site.Open().ShowMonth(SampleMonth), "Contacts", null, "Name");

            Assert.Empty(page.Options(1));
            Assert.Empty(BoldDays(page));
            Assert.DoesNotContain("Exception", page.Html);
            Assert.Contains("href=\"/Lists/Contacts/NewForm.aspx\"", page.Html);
        }
    }
}
