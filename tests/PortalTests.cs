/*
 * Exercises the portal side of Main_Form: the account list read from ds_acc.txt beside the test
 * binaries, the login scripts Set_ACC hands to the browser control, and loading pasted result-page
 * HTML into GridView_Web with the totals and date range taken from it. Trang builds each page as a
 * table with a given id and row class, followed by a summary fragment.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using CefSharp.WinForms;
using Cong_GDBHYT;
using Xunit;

public class PortalTests
{
    [Fact]
    public void get_tk_nap_danh_sach_tai_khoan_khi_mo_form()
    {
        string tep = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ds_acc.txt");
        // Each line is code|user|password; only the first field is expected in cbo_ds_cskcb, and
        // the list is expected empty once the file is gone.
        File.WriteAllLines(tep, new[] { "79001|BV79001|mk1", "79002|KCB79002|mk2" });
        try
        {
            using (Main_Form form = FormHelper.Mo_form())
            {
                Assert.Equal(new object[] { "79001", "79002" }, form.Tim<ComboBox>("cbo_ds_cskcb").Items.Cast<object>());
            }
        }
        finally
        {
            File.Delete(tep);
        }
        using (Main_Form form = FormHelper.Mo_form())
        {
            Assert.Empty(form.Tim<ComboBox>("cbo_ds_cskcb").Items);
        }
    }

    [Theory]
    [InlineData("BV79001", false)]
    [InlineData("KCB79002", true)]
    public void Set_ACC_gui_cac_lenh_dang_nhap(string ten, bool co_macskcb)
    {
        using (Main_Form form = FormHelper.Mo_form())
        {
            form.Tim<TextBox>("txt_username_gdbh").Text = ten;
            // A quote in the password must reach the script escaped as \', and the captcha is
            // expected lower-cased.
            form.Tim<TextBox>("txt_password").Text = "m'k";
            form.Tim<TextBox>("txt_ma_cskcb").Text = "79001";
            form.Tim<RichTextBox>("richTextBox_Captcha").Text = "AbC9";
            form.Set_ACC();
            // Only the KCB user, not the BV one, is expected to set macskcb, both before and after
            // the three fields; login() always comes last.
            string[] macskcb = co_macskcb ? new[] { "document.getElementById('macskcb').value='79001'" } : new string[0];
            string[] lenh =
            {
                "document.getElementById('Captcha_TB_I').value='abc9'",
                "document.getElementById('username').value='" + ten + "'",
                "document.getElementById('password').value='m\\'k'",
            };
            Assert.Equal(macskcb.Concat(lenh).Concat(macskcb).Concat(new[] { "login();" }), form.Tim<ChromiumWebBrowser>("browser").Scripts);
        }
    }

    static string Trang(string bang, string lop_dong, string tom_tat, params string[][] dong)
    {
        StringBuilder html = new StringBuilder("<html><body><table id=\"" + bang + "\"><tr><td>STT</td></tr>");
        foreach (string[] o in dong) html.Append("<tr class=\"" + lop_dong + "\">" + string.Concat(o.Select(x => "<td>" + x + "</td>")) + "</tr>");
        return html.Append("</table>" + tom_tat + "</body></html>").ToString();
    }

    /// <summary>
    /// A 23-cell list-page row in which cells 1, 5, 6, 11, 13, 14, 15 and 21 carry test values and
    /// the rest hold c0 to c22.
    /// </summary>
    static string[] Dong_danh_sach(string stt, string ma_the, string ngay, string tong, string bhtt, string bntt)
    {
        string[] o = Enumerable.Range(0, 23).Select(i => "c" + i).ToArray();
        o[1] = stt;
        o[5] = ma_the;
        o[6] = "&nbsp;";
        o[11] = ngay;
        o[13] = tong;
        o[14] = bhtt;
        o[15] = bntt;
        o[21] = "&nbsp;";
        return o;
    }

    /// <summary>
    /// Loads through the button on the second tab, then pumps events until the grid's row count
    /// changes, the text box is cleared, or ten seconds pass, so work that finishes after the click
    /// returns is also seen.
    /// </summary>
    static void Nap(Main_Form form, string html)
    {
        form.Tim<TabControl>("tabControl").SelectedIndex = 1;
        form.Tim<RichTextBox>("richTextBox1").Text = html;
        form.Tim<Button>("btn_nap_xml").PerformClick();
        DataGridView luoi = form.Tim<DataGridView>("GridView_Web");
        int truoc = luoi.Rows.Count;
        FormHelper.Cho(() => luoi.Rows.Count != truoc || form.Tim<RichTextBox>("richTextBox1").Text == "");
    }

    [Fact]
    public void Nap_trang_danh_sach_vao_luoi_va_tinh_tong()
    {
        using (Main_Form form = FormHelper.Mo_form())
        {
            string html = Trang("gvDanhSachHoSo_DXMainTable", "dxgvDataRow", "<b class=\"dxp-lead dxp-summary\">Page 1 of 1 (2 items)</b>",
                Dong_danh_sach("1", "DN4797932123456", "05/01/2024", "200000,5", "160000,4", "40000,1"),
                Dong_danh_sach("2", "HT3797932654321", "03/01/2024", "150000", "150000", "&nbsp;").Take(22).ToArray());
            Nap(form, html);
            DataGridView luoi = form.Tim<DataGridView>("GridView_Web");
            Assert.Equal(3, luoi.Rows.Count);
            Assert.Equal("DN4797932123456", luoi.Rows[0].Cells["mathe"].Value);
            // &nbsp; is expected to become an empty string, and amounts to use a dot: 200000,5
            // becomes 200000.5.
            Assert.Equal("", luoi.Rows[0].Cells["cot_3"].Value);
            Assert.Equal("200000.5", luoi.Rows[0].Cells["tongchi1"].Value);
            Assert.Equal("0", luoi.Rows[1].Cells["benhnhantt"].Value);
            Assert.Equal("Chưa đề nghị", luoi.Rows[1].Cells["de_nghi"].Value);
            Assert.Equal("2", form.Tim<TextBox>("txt_tong_bn_gd").Text);
            Assert.Equal("350.000,50", form.Tim<TextBox>("txt_tong_tien_gd").Text);
            Assert.Equal("310.000,40", form.Tim<TextBox>("txt_tong_bhtt_gd").Text);
            Assert.Equal("40.000,10", form.Tim<TextBox>("txt_tong_bntt_gd").Text);
            // The range runs from the earliest to the latest date in cell 11, read day first:
            // 03/01 and 05/01.
            Assert.Equal(new DateTime(2024, 1, 3).ToString(), form.Tim<TextBox>("ngay_tt_tu").Text);
            Assert.Equal(new DateTime(2024, 1, 5).ToString(), form.Tim<TextBox>("ngay_tt_den").Text);

            // Loading the same page again is expected to add no rows and to clear the text box.
            Nap(form, html);
            Application.DoEvents();
            Assert.Equal(3, luoi.Rows.Count);
            Assert.Equal("", form.Tim<RichTextBox>("richTextBox1").Text);
        }
    }

    [Fact]
    public void Nap_trang_khop_3360_doi_ngay_va_tien()
    {
        using (Main_Form form = FormHelper.Mo_form())
        {
            form.Tim<CheckBox>("chk_khop_3360").Checked = true;
            // With chk_khop_3360 on, dates are expected as yyyyMMddHHmm, a date with no time
            // gaining 0000 and a blank one staying empty, with surrounding spaces and &nbsp;
            // trimmed.
            Nap(form, Trang("gvDoiChieuHS79A_DXMainTable", "dxgvDataRow_EIS", "<b>Page 1 of 1</b>",
                new[] { "1", "DN4797932123456&nbsp;", "QL01", "3", "Nguyễn Văn A", " 02/01/2024 08:30 ", "05/01/2024", "200000,5", "160000,4", "&nbsp;" },
                new[] { "2", "HT3797932654321", "QL02", "1", "Trần Thị B", "&nbsp;", "03/01/2024 11:45", "150000", "150000", "0" }));
            DataGridView luoi = form.Tim<DataGridView>("GridView_Web");
            Assert.Equal(3, luoi.Rows.Count);
            Assert.Equal("DN4797932123456", luoi.Rows[0].Cells["mathe"].Value);
            Assert.Equal("202401020830", luoi.Rows[0].Cells["tungay"].Value);
            Assert.Equal("202401050000", luoi.Rows[0].Cells["denngay"].Value);
            Assert.Equal("", luoi.Rows[1].Cells["tungay"].Value);
            Assert.Equal("200000.5", luoi.Rows[0].Cells["tong"].Value);
            Assert.Equal("160000.4", luoi.Rows[0].Cells["baohiemtt"].Value);
            Assert.Equal("0", luoi.Rows[0].Cells["benhnhantt"].Value);
            Assert.Equal("2", form.Tim<TextBox>("txt_tong_bn_gd").Text);
        }
    }

    [Fact]
    public void Nap_trang_khop_3360_khong_co_so_trang_thi_bao()
    {
        using (Main_Form form = FormHelper.Mo_form())
        {
            form.Tim<CheckBox>("chk_khop_3360").Checked = true;
            // Without a Page x of y summary the load is expected to open a box captioned Thông báo
            // and leave only the new-row line in the grid.
            form.Tim<RichTextBox>("richTextBox1").Text = Trang("gvDoiChieuHS79A_DXMainTable", "dxgvDataRow_EIS", "", new[] { "1", "DN4797932123456", "QL01", "3", "A", "", "", "1", "1", "0" });
            Assert.Equal(new[] { "Thông báo" }, FormHelper.Dong_hop_thoai(form, form.Nap_xml_ra_table_bn));
            Assert.Equal(1, form.Tim<DataGridView>("GridView_Web").Rows.Count);
        }
    }
}
