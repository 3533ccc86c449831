/*
 * Unit tests that pin the behaviour of the library's helpers with no database server or web host:
 * binding a DataTable into DropDownList and ListBox items, filling numbered and year lists,
 * mapping language codes to culture names, converting between null and DBNull, picking an OleDb
 * type from a value's string form, and library_Trans with an unknown platform. Each test builds
 * its own controls and inputs. Only the last transaction test writes the static library_db
 * settings, which SqlTransTests also writes, so it depends on the assembly attribute in
 * tests/SqlTransTests.cs that turns off parallel test runs.
 */
using System;
using System.Data;
using System.Data.OleDb;
using System.Web.UI.WebControls;
using Library.Core.DB;
using Library.Core.Lang;
using Library.Core.Processing;
using Library.Core.UIHelper;
using Library.Core.Utilities;
using Xunit;

namespace Library.Core.Tests
{
    public class HelperTests
    {
        [Fact]
        public void TableHelpersBindTextAndValueColumnsAndNullTableBindsNothing()
        {
            DataTable table = new DataTable();
            table.Columns.Add("Name");
            table.Columns.Add("Id");
            table.Rows.Add("One", "1");
            table.Rows.Add("Two", "2");
            DropDownListHelper helper = new DropDownListHelper();

            DropDownList ddl = new DropDownList();
            // "Name" is the text column and "Id" the value column, so the second row gives an item
            // with text "Two" and value "2".
            helper.FillDataTableToDropDownList(table, ddl, "Name", "Id");
            Assert.Equal(2, ddl.Items.Count);
            Assert.Equal("Two", ddl.Items[1].Text);
            Assert.Equal("2", ddl.Items[1].Value);

            ListBox box = new ListBox();
            helper.FillDataTableToListBox(table, box, "Name", "Id");
            Assert.Equal("One", box.Items[0].Text);
            Assert.Equal("1", box.Items[0].Value);

            // A null table must not throw, and afterwards neither control has a DataSource.
            helper.FillDataTableToDropDownList(null, ddl, "Name", "Id");
            helper.FillDataTableToListBox(null, box, "Name", "Id");
            Assert.Null(ddl.DataSource);
            Assert.Null(box.DataSource);
        }

        [Fact]
        public void NumberListsAppendOneToCountAndYearListEndsThisYear()
        {
            DropDownListHelper helper = new DropDownListHelper();
            DropDownList ddl = new DropDownList();
            ddl.Items.Add("first");
            // fill_order appends "1" up to the count after the items already there instead of
            // clearing them, so "first" stays at index 0; a count of 0 appends nothing and leaves
            // 4 items.
            DropDownListHelper.fill_order(3, ref ddl);
            Assert.Equal(new[] { "first", "1", "2", "3" }, Texts(ddl));
            DropDownListHelper.fill_order(0, ref ddl);
            Assert.Equal(4, ddl.Items.Count);

            DropDownList stt = new DropDownList();
            // BindSTT with 0 adds nothing; with 12 it adds 12 items counted from 1, so the last
            // one, at index 11, has value "12".
            helper.BindSTT(0, stt);
            Assert.Empty(stt.Items);
            helper.BindSTT(12, stt);
            Assert.Equal("12", stt.Items[11].Value);
            Assert.Equal(12, stt.Items.Count);

            DropDownList years = new DropDownList();
            int now = DateTime.Now.Year;
            // BindNam(n) lists n + 1 years, oldest first, ending at the current year: with n = 2
            // and year Y it gives Y-2, Y-1, Y. The list is cleared first so that the n = 0 call,
            // which gives only Y, is checked on its own.
            helper.BindNam(2, years);
            Assert.Equal(new[] { (now - 2).ToString(), (now - 1).ToString(), now.ToString() }, Texts(years));
            years.Items.Clear();
            helper.BindNam(0, years);
            Assert.Equal(new[] { now.ToString() }, Texts(years));
        }

        /// <summary>
        /// Collects the item texts in order so that a whole list can be compared with a single
        /// array Assert.Equal.
        /// </summary>
        static string[] Texts(DropDownList ddl)
        {
            string[] texts = new string[ddl.Items.Count];
            for (int i = 0; i < texts.Length; i++)
                texts[i] = ddl.Items[i].Text;
            return texts;
        }

        [Fact]
        public void CultureCodesIgnoreCaseAndSpacesAndFallBackToVietnamese()
        {
            // Codes are trimmed and compared without regard to case, so " ENS " maps to en-US; an
            // unrecognised code or null falls back to vi-VN. GetCulture returns "vie" for null or
            // empty input and otherwise returns its input as given.
            Assert.Equal("en-US", library_lang.GetCultureCode(" ENS "));
            Assert.Equal("ja-JP", library_lang.GetCultureCode("Ja"));
            Assert.Equal("zh-CN", library_lang.GetCultureCode("zh "));
            Assert.Equal("vi-VN", library_lang.GetCultureCode("VIE"));
            Assert.Equal("vi-VN", library_lang.GetCultureCode("fr"));
            Assert.Equal("vi-VN", library_lang.GetCultureCode(null));
            Assert.Equal("vie", library_lang.GetCulture(null));
            Assert.Equal("vie", library_lang.GetCulture(""));
            Assert.Equal("ens", library_lang.GetCulture("ens"));
        }

        [Fact]
        public void DBNullConversionsGoBothWays()
        {
            // DBNull and null both become null, and any other value passes through unchanged; in
            // the other direction only null becomes DBNull.Value, which Assert.Same checks is the
            // singleton itself.
            Assert.Null(library_Processing.CDBNullToNull(DBNull.Value));
            Assert.Null(library_Processing.CDBNullToNull(null));
            Assert.Equal(5, library_Processing.CDBNullToNull(5));
            Assert.Same(DBNull.Value, library_Processing.CNullToDBNull(null));
            Assert.Equal("x", library_Processing.CNullToDBNull("x"));
        }

        [Theory]
        [InlineData("42", OleDbType.Integer)]
        [InlineData("4.5", OleDbType.Double)]
        [InlineData("2024-03-01", OleDbType.Date)]
        [InlineData("True", OleDbType.Boolean)]
        [InlineData("hello", OleDbType.VarWChar)]
        public void AccessParameterTypeFollowsTheValuesStringForm(string value, OleDbType expected)
        {
            // Get_DB_Type tries its parses in a fixed order: "42" would also parse as a double, so
            // it is the integer check coming first that yields Integer, and "True" reaches the
            // Boolean check only after the number and date parses have failed.
            Assert.Equal(expected, library_db.Get_DB_Type(value));
        }

        [Fact]
        public void UnknownPlatformMakesEveryTransactionCallDoNothing()
        {
            // "oracle" matches neither "acc" nor "sql". With that platform, every call, including
            // Commit and Rollback, must complete without throwing, and each Execute overload (no
            // parameters, one parameter, an empty array) must return 0.
            library_db._connString = "anything";
            library_db.db_platform = "oracle";
            library_Trans trans = new library_Trans();
            trans.BeginTransaction();
            Assert.Equal(0, trans.Execute("proc"));
            Assert.Equal(0, trans.Execute("proc", new Parameter.library_Parameter { ParameterName = "@a", Value = 1 }));
            Assert.Equal(0, trans.Execute("proc", new Parameter.library_Parameter[0]));
            trans.Commit();
            trans.Rollback();
            trans.CloseConnection();
            trans.Dispose();
        }

        [Fact]
        public void RewriteRuleHoldsItsPair()
        {
            // The first constructor argument becomes LookFor and the second becomes RedirectTo.
            RewriteRule rule = new RewriteRule("^/old$", "/new");
            Assert.Equal("^/old$", rule.LookFor);
            Assert.Equal("/new", rule.RedirectTo);
        }
    }
}
