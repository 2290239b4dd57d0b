<%@ Page Language="C#" %>
<%@ Register TagPrefix="cwp" Namespace="CalendarWebpart" Assembly="CalendarWebpart" %>
<%@ Register TagPrefix="sp" Namespace="Microsoft.SharePoint.WebPartPages" Assembly="Microsoft.SharePoint" %>
<!DOCTYPE html>
<html>
<head>
    <title>Calendar web part</title>
</head>
<body>
    <form id="Form" runat="server">
        <cwp:CalendarWebpart ID="Calendar" runat="server" ListName="Events" DateField="EventDate"
            TitleForeColor="White" TitleBackColor="" DayForeColor="Navy" DayBackColor="#F5F5DC" />
        <sp:ToolPane ID="ToolPane" runat="server" SelectedWebPartID="Calendar" />
    </form>
</body>
</html>
