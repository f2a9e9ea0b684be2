/*
 * Drives the HIS side of Main_Form: rows are typed into GridView_HIS, then tongcp (directly or
 * through btn_tinh_tong) or chuan_3360 runs and the grid cells and total boxes are checked.
 * chuan_3360 talks to the in-process TDS server started once for the class, and each test uses its
 * own database name so one test's tables never meet another's; tests run one at a time, as
 * FormHelper's assembly attribute sets.
 */
using System;
using System.Data;
using System.Windows.Forms;
using Cong_GDBHYT;
using Xunit;

public class HisTests
{
    /// <summary>
    /// Port 0 lets the OS pick a free port, which may_chu.Port then reports.
    /// </summary>
    static readonly SqlServer.TdsServer may_chu = new SqlServer.TdsServer(0);

    static Main_Form Form_his(bool nap3360, params string[][] dong)
    {
        Main_Form form = FormHelper.Mo_form();
        // With chk_nap3360 on, the tests expect tongcp to rewrite NGAY_VAO and NGAY_RA as
        // yyyyMMddHHmm; with it off the dates stay as typed.
        form.Tim<CheckBox>("chk_nap3360").Checked = nap3360;
        DataGridView luoi = form.Tim<DataGridView>("GridView_HIS");
        foreach (string[] o in dong) luoi.Rows.Add(o);
        return form;
    }

    // In the order of the grid's columns.
    static readonly string[] dong_1 = { "1", "DN4797932123456", "BN 001", "Nguyễn Văn A", "02/01/2024 08:30", "05/01/2024 10:15", "200000,50", "160000,40", null, "200000", "160000", "40000" };
    static readonly string[] dong_2 = { "2", "HT3797932654321", "BN002", "Trần Thị B", "03/01/2024 07:00", "03/01/2024 11:45", "150000", "150000", null, "150000", "150000", "0" };

    [Fact]
    public void tongcp_tinh_BNTT_tong_va_doi_ngay()
    {
        using (Main_Form form = Form_his(true, dong_1, dong_2))
        {
            form.Tim<Button>("btn_tinh_tong").PerformClick();
            DataGridViewRowCollection dong = form.Tim<DataGridView>("GridView_HIS").Rows;
            // T_BNTT is the total (cell 6) minus the insured share (cell 7), read with a comma as
            // decimal sign: 200000,50 − 160000,40 = 40000.1; row 2 gives 150000 − 150000 = 0.
            Assert.Equal(40000.1, dong[0].Cells["T_BNTT"].Value);
            Assert.Equal(0.0, dong[1].Cells["T_BNTT"].Value);
            Assert.Equal("202401020830", dong[0].Cells["NGAY_VAO"].Value);
            Assert.Equal("202401051015", dong[0].Cells["NGAY_RA"].Value);
            Assert.Equal("2", form.Tim<TextBox>("Tong_BN").Text);
            // Sums are shown with dots between thousands and a comma before decimals: 200000,50 +
            // 150000 = 350.000,50.
            Assert.Equal("350.000,50", form.Tim<TextBox>("tongtien").Text);
            Assert.Equal("310.000,40", form.Tim<TextBox>("Tong_BHTT").Text);
            Assert.Equal("40.000,10", form.Tim<TextBox>("Tong_BNTT").Text);
        }
    }

    [Fact]
    public void tongcp_bo_qua_dong_co_so_tien_sai()
    {
        string[] dong_sai = (string[])dong_2.Clone();
        // A total that is not a number: the row is expected to be skipped, with no T_BNTT and
        // nothing added, so the sums equal row 1 alone.
        dong_sai[6] = "một trăm";
        using (Main_Form form = Form_his(false, dong_1, dong_sai))
        {
            form.tongcp();
            DataGridViewRowCollection dong = form.Tim<DataGridView>("GridView_HIS").Rows;
            Assert.Null(dong[1].Cells["T_BNTT"].Value);
            Assert.Equal("02/01/2024 08:30", dong[0].Cells["NGAY_VAO"].Value);
            Assert.Equal("200.000,50", form.Tim<TextBox>("tongtien").Text);
            Assert.Equal("160.000,40", form.Tim<TextBox>("Tong_BHTT").Text);
        }
    }

    /// <summary>
    /// Runs tongcp with chk_nap3360 on, so dates are already yyyyMMddHHmm, then points the SQL
    /// boxes at the local server and the given database.
    /// </summary>
    static Main_Form Form_3360(string csdl, params string[][] dong)
    {
        Main_Form form = Form_his(true, dong);
        form.tongcp();
        form.Tim<TextBox>("txt_server_130").Text = "127.0.0.1," + may_chu.Port;
        form.Tim<ComboBox>("cbo_data_130").Text = csdl;
        form.Tim<TextBox>("txt_username_130").Text = "sa";
        form.Tim<TextBox>("txt_password_his").Text = "mat_khau";
        return form;
    }

    [Fact]
    public void chuan_3360_ghi_bang_va_hien_lai()
    {
        using (Main_Form form = Form_3360("his_ghi", dong_1, dong_2))
        {
            form.Tim<Button>("btn_chuan_3360").PerformClick();
            DataGridViewRowCollection dong = form.Tim<DataGridView>("GridView_HIS").Rows;
            // Two rows read back plus the grid's new-row line make three.
            Assert.Equal(3, dong.Count);
            Assert.Equal(1, dong[0].Cells["stt_his"].Value);
            // 'BN 001' in the grid comes back as BN001, so the space is expected to be dropped on
            // the way.
            Assert.Equal("BN001", dong[0].Cells["makcb"].Value);
            Assert.Equal("DN4797932123456", dong[0].Cells["MA_THE"].Value);
            Assert.Equal(new DateTime(2024, 1, 2, 8, 30, 0), dong[0].Cells["NGAY_VAO"].Value);
            Assert.Equal(new DateTime(2024, 1, 3, 11, 45, 0), dong[1].Cells["NGAY_RA"].Value);
            Assert.Equal("150000", dong[1].Cells["tongsautru"].Value);
            Assert.Equal("40000", dong[0].Cells["bnphainopthem"].Value);
            Assert.True(form.Tim<Button>("btn_loc").Enabled);
            Assert.True(form.Tim<Button>("btn_xuat_excel_ds").Visible);
            Assert.Equal("SELECT * FROM baocao_his", form.Tim<TextBox>("txt_code").Text);
        }
    }

    [Fact]
    public void chuan_3360_o_trong_bao_loi_va_khong_ghi_dong_nao()
    {
        string[] dong_thieu = (string[])dong_2.Clone();
        // A blank name: the test expects an error box and no row at all in the table, not even row
        // 1.
        dong_thieu[3] = null;
        using (Main_Form form = Form_3360("his_loi", dong_1, dong_thieu))
        {
            Assert.Equal(new[] { "*LỖI GHI DỮ LIỆU*" }, FormHelper.Dong_hop_thoai(form, form.chuan_3360));
            Assert.Equal(0, ((DataTable)form.Tim<DataGridView>("GridView_HIS").DataSource).Rows.Count);
            Assert.False(form.Tim<Button>("btn_loc").Enabled);
        }
    }

    [Fact]
    public void chuan_3360_loi_khi_ghi_hay_khong_toi_may_chu_van_bao_loi()
    {
        string[] dong_sai = (string[])dong_2.Clone();
        // An stt that is not a number makes the second insert fail; row 1 is expected to be
        // already written and read back.
        dong_sai[0] = "2a";
        using (Main_Form form = Form_3360("his_ghi_loi", dong_1, dong_sai))
        {
            Assert.Equal(new[] { "*LỖI GHI DỮ LIỆU*" }, FormHelper.Dong_hop_thoai(form, form.chuan_3360));
            Assert.Equal(1, ((DataTable)form.Tim<DataGridView>("GridView_HIS").DataSource).Rows.Count);
        }
        using (Main_Form form = Form_3360("his_khong_toi", dong_1))
        {
            // Nothing listens on port 1, so the write and then the read both fail, each with its
            // own box, in that order.
            form.Tim<TextBox>("txt_server_130").Text = "127.0.0.1,1";
            Assert.Equal(new[] { "*LỖI GHI DỮ LIỆU*", "*LỖI ĐỌC DỮ LIỆU*" }, FormHelper.Dong_hop_thoai(form, form.chuan_3360));
            Assert.False(form.Tim<Button>("btn_loc").Enabled);
        }
    }
}
