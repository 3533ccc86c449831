<%@ Page Language="C#" %>
<%@ Import Namespace="System.Data" %>
<%@ Import Namespace="Library.Core.CacheManager" %>
<%@ Import Namespace="Library.Core.UIHelper" %>
<script runat="server">
    protected void Page_Load(object sender, EventArgs e)
    {
        DataTable languages = (DataTable)library_DataCache.GetCache("example_languages");
        if (languages == null)
        {
            languages = new DataTable();
            languages.Columns.Add("Name");
            languages.Columns.Add("Code");
            languages.Rows.Add("English", "ens");
            languages.Rows.Add("Tiếng Việt", "vie");
            languages.Rows.Add("日本語", "ja");
            languages.Rows.Add("中文", "zh");
            library_DataCache.SetCache("example_languages", languages);
        }
        DropDownListHelper helper = new DropDownListHelper();
        helper.FillDataTableToDropDownList(languages, Languages, "Name", "Code");
        helper.BindNam(5, Years);
    }
</script>
<!DOCTYPE html>
<html>
<head><meta charset="utf-8" /><title>Library.Core example</title></head>
<body>
    <form id="form1" runat="server">
        Language: <asp:DropDownList ID="Languages" runat="server" />
        Year: <asp:DropDownList ID="Years" runat="server" />
    </form>
</body>
</html>
