using System;
using System.Data;
using System.Web.UI.WebControls;

namespace Library.Core.UIHelper
{
  public class DropDownListHelper
  {
    /// <summary>
    /// A null table still calls DataBind, with no data source and no text or value field set.
    /// </summary>
    public void FillDataTableToDropDownList(DataTable dataTable, DropDownList dropDownList, String displayMember, String valueMember)
    {
      if(dataTable!=null)
      {
        dropDownList.DataSource=dataTable;
        dropDownList.DataTextField=displayMember;
        dropDownList.DataValueField=valueMember;
      }
      else
        dropDownList.DataSource=null;

      dropDownList.DataBind();
    }

    public void FillDataTableToListBox(DataTable dataTable, ListBox listBox, String displayMember, String valueMember)
    {
      if(dataTable!=null)
      {
        listBox.DataSource=dataTable;
        listBox.DataTextField=displayMember;
        listBox.DataValueField=valueMember;
      }
      else
        listBox.DataSource=null;

      listBox.DataBind();
    }

    #region Bind list item functions
    
    /// <summary>
    /// hàm tạo list sắp xếp theo thứ tự
    /// </summary>
    /// <param name="count"> số lượng item</param>
    /// <param name="ddl">DropDownList</param>
    public static void fill_order(int count, ref DropDownList ddl)
    {
      // Appends items "1" to count after any existing items, with each value equal to its text. A
      // count of 0 or less adds nothing.
      for (int i = 0; i < count; i++)
      {
        ListItem item = new ListItem();
        item.Text = Convert.ToString(i + 1);
        item.Value = item.Text;
        ddl.Items.Add(item);
      }
    }
    /// <summary>
    /// Hàm bind năm
    /// </summary>
    /// <param name="count">tùy chỉnh lượng năm</param>
    /// <param name="ddl">DropDownList</param>
    public void BindNam(int count, DropDownList ddl)
    {
      // Adds count + 1 years, oldest first, ending with the current year. For example, count 2
      // gives the year two back, last year and this year.
      int i = DateTime.Now.Year - count;
      for (; i <= DateTime.Now.Year; i++)
      {
        ListItem item = new ListItem();
        item.Text = i.ToString();
        item.Value = i.ToString();
        ddl.Items.Add(item);
      }
    }
    /// <summary>
    /// Hàm bind số thứ tự cho DropDown
    /// </summary>
    /// <param name="count">Số lượng</param>
    /// <param name="ddl">DropDownList</param>
    public void BindSTT(int count, DropDownList ddl)
    {
      // Appends items 1 to count, each value equal to its text. A count of 0 or less adds nothing.
      for (int i = 1; i <= count; i++)
      {
        ListItem item = new ListItem();
        item.Text = i.ToString();
        item.Value = i.ToString();
        ddl.Items.Add(item);
      }
    }
    #endregion  

  }
}
