/*
 * Loads patient claim lists into two grids and totals them. GridView_Web is filled by parsing
 * portal HTML that sits in richTextBox1. GridView_HIS is totalled by tongcp and copied by
 * chuan_3360 into the SQL Server table baocao_his, then reloaded from it. Login to the portal
 * injects JavaScript into the embedded CefSharp browser, using values from the form. Paged results
 * come in one page at a time, and the fields trang_nap, tong_so_trang and trang_vua_nap keep the
 * page state between calls, so a page that arrives again is skipped instead of being added twice.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows.Forms;
using System.Data.SqlClient;
using System.IO;
using System.Net.Http; 
using System.Net.Http.Headers; 
using System.Net.NetworkInformation;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Threading;
using HtmlAgilityPack;
using CefSharp;
namespace Cong_GDBHYT
{
    public partial class Main_Form : Form
    {
        /// <summary>
        /// Application base directory; get_tk reads ds_acc.txt from here, so the file must sit next
        /// to the executable.
        /// </summary>
        string Folder_Path = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// Page state shared across calls of Nap_xml_ra_table_bn: trang_nap is the page just
        /// parsed, tong_so_trang the page count (forced to 1 when auto-loading is off),
        /// trang_vua_nap the last page whose rows were added. trang_vua_nap starts at 0, so the
        /// first page seen is always loaded.
        /// </summary>
        int trang_nap, tong_so_trang, trang_vua_nap;

        public Main_Form()
        {
            InitializeComponent();
        }

        private void Main_Form_Load(object sender, EventArgs e)
        {
            // Fills the facility account list once at start; get_tk appends without clearing, so
            // calling it again would duplicate the entries.
            get_tk();
        }

        private void btn_tinh_tong_Click(object sender, EventArgs e)
        {
            tongcp();
        }

        private void btn_chuan_3360_Click(object sender, EventArgs e)
        {
            chuan_3360();
        }

        private void btn_dang_nhap_Click(object sender, EventArgs e)
        {
            Set_ACC();
        }

        private void btn_nap_xml_Click(object sender, EventArgs e)
        {
            // Queued, and skipped while the box is empty: a page that comes twice presses this
            // button again and then clears the box.
            BeginInvoke(new Action(() => { if (richTextBox1.Text != "") Nap_xml_ra_table_bn(); }));
        }

        // 3360 report date, dd/MM/yyyy HH:mm, to the yyyyMMddHHmm form that chuan_3360 parses.
        string chuyen_doi_ngay(string ngay)
        {
            // Any other layout throws FormatException, which the caller must catch; for example a
            // value already in yyyyMMddHHmm form is rejected.
            return DateTime.ParseExact(ngay.Trim(), "dd/MM/yyyy HH:mm", CultureInfo.InvariantCulture).ToString("yyyyMMddHHmm");
        }

        // Portal date cell to yyyyMMddHHmm; a blank cell gives "".
        string ChuyenNgay(string ngay)
        {
            string gia_tri = ngay.Replace("&nbsp;", "").Trim();
            DateTime dt;
            // A date alone parses at midnight, so a date-only cell ends in 0000. Text matching
            // neither pattern is returned cleaned but otherwise unchanged.
            if (DateTime.TryParseExact(gia_tri, new[] { "dd/MM/yyyy HH:mm", "dd/MM/yyyy" }, CultureInfo.InvariantCulture, DateTimeStyles.None, out dt))
            {
                return dt.ToString("yyyyMMddHHmm");
            }
            return gia_tri;
        }

        // Portal money cell to the text ConvertToDouble reads, as the list-page branch does it.
        string ChuyenTien(string tien)
        {
            // The comma is replaced before the blank check: "12,5" gives "12.5" and a cell holding
            // "&nbsp;" gives "0".
            return tien.Replace(",", ".").Replace("&nbsp;", "0").Trim();
        }

        /// <summary>
        /// Copies GridView_HIS into a freshly rebuilt baocao_his table and then shows that table in
        /// the same grid. The connection uses SQL authentication built from the server, database,
        /// user and HIS password boxes.
        /// </summary>
        public void chuan_3360()
        {
            SqlConnectionStringBuilder Chuoi = new SqlConnectionStringBuilder();
            Chuoi.DataSource = txt_server_130.Text;
            Chuoi.InitialCatalog = cbo_data_130.Text;
            Chuoi.UserID = txt_username_130.Text;
            Chuoi.Password = txt_password_his.Text;
            string Chuoi_ket_noi = Chuoi.ConnectionString;
            SqlConnection Cnn = new SqlConnection(Chuoi_ket_noi);
            try
            {
                try
                {
                    Cnn.Open();
                    // On a first run the table does not exist and the error is swallowed, so the
                    // create step still runs.
                    SqlCommand Xoa = new SqlCommand("DROP TABLE baocao_his", Cnn); //Xóa table cũ
                    Xoa.ExecuteReader();
                    Cnn.Close();
                }catch { }

                try
                {
                    // SqlConnection.Open throws if the connection is already open, which happens
                    // when the drop failed after Open succeeded; closing first lets the create
                    // step open it again.
                    Cnn.Close();
                    // stt is an identity column, so explicit row numbers can only be inserted with
                    // IDENTITY_INSERT on. If creation fails, the later steps still run against
                    // whatever table exists.
                    Cnn.Open(); string Tao_bang = "CREATE TABLE [dbo].[baocao_his]([stt] [int] IDENTITY(1,1) NOT NULL, [makcb] [nvarchar](20) NOT NULL, [MA_THE] [nvarchar](50) NULL, [mabn] [nvarchar](20) NULL, [hoten] [nvarchar](50) NULL, [ngaydk] [datetime] NULL, [ngaytt] [datetime] NULL,[tongsautru] [nvarchar](30) NULL,[bhtt] [nvarchar](30) NULL,[bntt] [nvarchar](30) NULL )";
                    SqlCommand tao_moi = new SqlCommand(Tao_bang, Cnn); //Tạo mới
                    tao_moi.ExecuteReader();
                    Cnn.Close();
                }
                catch { }

                // All rows are read and converted before the connection opens, so a bad date or an
                // empty cell in any row sends control to the outer catch before a single insert is
                // made.
                List<string[]> ds_dong = new List<string[]>();

                int y = GridView_HIS.RowCount;
                
                    // The last grid row is left out: a grid with RowCount 11 writes rows 0 to 9. A
                    // null cell value throws at ToString and ends the whole copy.
                    for (int a = 0; a <= y - 2; a++)
                    {
                        string stt = GridView_HIS.Rows[a].Cells["stt_his"].Value.ToString();
                        string maBHYT = GridView_HIS.Rows[a].Cells["MA_THE"].Value.ToString();
                        string mabn = GridView_HIS.Rows[a].Cells["mabn"].Value.ToString().Replace(" ", "");
                        string hoten = GridView_HIS.Rows[a].Cells["hoten"].Value.ToString();
                        string tongchi = GridView_HIS.Rows[a].Cells["tongsautru"].Value.ToString();
                        string baohiem = GridView_HIS.Rows[a].Cells["bhtt"].Value.ToString();
                        string nguoibenh = GridView_HIS.Rows[a].Cells["bnphainopthem"].Value.ToString();
                        // NGAY_VAO and NGAY_RA must already be twelve-digit yyyyMMddHHmm text, as
                        // tongcp leaves them when chk_nap3360 is ticked.
                        string ngayden = DateTime.ParseExact(GridView_HIS.Rows[a].Cells["NGAY_VAO"].Value.ToString(), "yyyyMMddHHmm",
       CultureInfo.InvariantCulture).ToString("yyyy-MM-dd HH:mm:ss");//Chuyển đổi sang định dạng ngày thích hợp
                        string ngayra = DateTime.ParseExact(GridView_HIS.Rows[a].Cells["NGAY_RA"].Value.ToString(), "yyyyMMddHHmm",
       CultureInfo.InvariantCulture).ToString("yyyy-MM-dd HH:mm:ss");//Chuyển đổi sang định dạng ngày thích hợp
                        // Order matches the parameters below: index 1 feeds @mabn and index 2
                        // feeds @makcb, both from the patient code with spaces removed.
                        ds_dong.Add(new string[] { stt, mabn, mabn, maBHYT, hoten, ngayden, ngayra, tongchi, baohiem, nguoibenh });

                }

                // IDENTITY_INSERT holds for one session, so it is switched on, used by every
                // insert and switched off on this single open connection.
                Cnn.Open();
                SqlCommand bat = new SqlCommand(" SET IDENTITY_INSERT baocao_his ON ", Cnn);
                bat.ExecuteNonQuery();
                foreach (string[] dong in ds_dong)
                {
                    // Values go in as strings; SQL Server converts stt to int and the two date
                    // strings to datetime. Each insert stands alone, so rows written before a
                    // failing one stay in the table.
                    SqlCommand tao = new SqlCommand("INSERT INTO baocao_his (stt,mabn,makcb,MA_THE,hoten,ngaydk,ngaytt,tongsautru,bhtt,bntt) VALUES (@stt,@mabn,@makcb,@MA_THE,@hoten,@ngaydk,@ngaytt,@tongsautru,@bhtt,@bntt)", Cnn);
                    tao.Parameters.AddWithValue("@stt", dong[0]);
                    tao.Parameters.AddWithValue("@mabn", dong[1]);
                    tao.Parameters.AddWithValue("@makcb", dong[2]);
                    tao.Parameters.AddWithValue("@MA_THE", dong[3]);
                    tao.Parameters.AddWithValue("@hoten", dong[4]);
                    tao.Parameters.AddWithValue("@ngaydk", dong[5]);
                    tao.Parameters.AddWithValue("@ngaytt", dong[6]);
                    tao.Parameters.AddWithValue("@tongsautru", dong[7]);
                    tao.Parameters.AddWithValue("@bhtt", dong[8]);
                    tao.Parameters.AddWithValue("@bntt", dong[9]);
                    tao.ExecuteNonQuery();
                }
                SqlCommand tat = new SqlCommand(" SET IDENTITY_INSERT baocao_his OFF ", Cnn);
                tat.ExecuteNonQuery();
                Cnn.Close();
            }
            catch (Exception Err)
            {
                Cnn.Close();
                MessageBox.Show("Hãy kiểm tra lại thông tin dữ liệu! " +"\r\n" + Err.Message, "*LỖI GHI DỮ LIỆU*", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }

            // This runs even after a failed write, so the grid then shows whatever the table
            // holds. If the server can't be reached or the table could not be created, the error
            // is shown and the grid is left as it was.
            try
            {
                Cnn.Open();
                string View_bao_cao = "SELECT * FROM baocao_his";
                txt_code.Text = View_bao_cao;
                SqlDataAdapter DA = new SqlDataAdapter(View_bao_cao, Cnn);
                DataTable DT = new DataTable();
                DA.Fill(DT);
                GridView_HIS.DataSource = DT;
                Cnn.Close();
                // More than one row means at least one data row besides the last, which enables
                // filtering and Excel export.
                if (GridView_HIS.RowCount > 1)
                {
                    btn_loc.Enabled = true;
                    btn_xuat_excel_ds.Visible = true;
                }
            }
            catch (Exception Err)
            {
                MessageBox.Show(Err.Message, "*LỖI ĐỌC DỮ LIỆU*", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
        /// <summary>
        /// Escapes text for a single-quoted JavaScript literal. Backslashes are doubled first so
        /// the ones added afterwards are not doubled again: a'b becomes a\'b, and a line break
        /// becomes the two characters \n.
        /// </summary>
        private static string Chuoi_js(string giatri)
        {
            return giatri.Replace("\\", "\\\\").Replace("'", "\\'").Replace("\r", "\\r").Replace("\n", "\\n");
        }
        /// <summary>
        /// Fills the portal login form in the hosted browser and calls the page's login() function.
        /// ExecuteScriptAsync only queues each script, so errors inside the page are not caught
        /// here; the catch covers exceptions thrown by the calls themselves. User names containing
        /// BV skip the facility code field.
        /// </summary>
        public void Set_ACC()
        {
            if (txt_username_gdbh.Text.IndexOf("BV") == -1)
            {
                browser.ExecuteScriptAsync("document.getElementById('macskcb').value='" + Chuoi_js(txt_ma_cskcb.Text) + "'");
            }
            try { 
            // The captcha typed by the user is sent lower-cased.
            browser.ExecuteScriptAsync("document.getElementById('Captcha_TB_I').value='" + Chuoi_js(richTextBox_Captcha.Text.ToLower()) + "'"); 
            browser.ExecuteScriptAsync("document.getElementById('username').value='" + Chuoi_js(txt_username_gdbh.Text) + "'"); 
            browser.ExecuteScriptAsync("document.getElementById('password').value='" + Chuoi_js(txt_password.Text) + "'");
            if (txt_username_gdbh.Text.IndexOf("BV") == -1)
                browser.ExecuteScriptAsync("document.getElementById('macskcb').value='" + Chuoi_js(txt_ma_cskcb.Text) + "'"); 
            browser.ExecuteScriptAsync("login();"); 
            }
            catch (Exception Err)
            { AutoClosingMessageBox.Show(Err.Message, "Lỗi Set_id L3", 2000, MessageBoxButtons.OK, DialogResult.None); }
        }

        /// <summary>
        /// Each line of ds_acc.txt is split on '|' and only the part before the first '|' goes into
        /// the list; a line without '|' is added whole and a blank line adds an empty item. A
        /// missing or unreadable file leaves the list as it was, with no message.
        /// </summary>
        public void get_tk()
        {
            cbo_ds_cskcb.Enabled = true;

            try
            {
                string filePath = Folder_Path + "\\ds_acc.txt";
                string[] lines = File.ReadAllLines(filePath);
                for (int i = 0; i <= lines.Length - 1; i++)
                {
                    string line = lines[i];
                    string[] words = line.Split('|');
                    cbo_ds_cskcb.Items.Add(words[0]);
                }
            }
            catch
            {
                
            }
        }

        /// <summary>
        /// Sums the web grid's total, insurance and patient columns over every row but the last,
        /// then writes the row count and the three sums with two decimals and group separators of
        /// the current culture.
        /// </summary>
        public void tongcp_cong()
        {
            int y = GridView_Web.Rows.Count;
            int y1 = y - 1;
            double tt = 0;
            double tbh = 0;
            double tnb = 0;
            for (int i = 0; i < y - 1; i++)
            {
                // Total and insurance share one try, so a missing column skips both for that row;
                // the patient share is summed on its own.
                try
                {
                    tt += ConvertToDouble(GridView_Web.Rows[i].Cells["tongchi1"].Value);
                    tbh += ConvertToDouble(GridView_Web.Rows[i].Cells["baohiemtt"].Value);
                }
                catch
                {
                }
                try { tnb += ConvertToDouble(GridView_Web.Rows[i].Cells["benhnhantt"].Value); } catch { }

            }
            txt_tong_bn_gd.Text = y1.ToString();
            txt_tong_tien_gd.Text = String.Format("{0:#,##0.00}", tt);
            txt_tong_bhtt_gd.Text = String.Format("{0:#,##0.00}", tbh);
            txt_tong_bntt_gd.Text = String.Format("{0:#,##0.00}", tnb);
        }

        /// <summary>
        /// Null, blank and unparseable text all give 0, so a bad cell lowers a sum silently instead
        /// of stopping it. With the comma turned into a dot and the invariant culture, "12,5" gives
        /// 12.5.
        /// </summary>
        private double ConvertToDouble(object value)
        {
            if (value == null) return 0d;
            string str = value.ToString().Trim();
            if (string.IsNullOrEmpty(str)) return 0d;

            // Nếu định dạng dùng dấu phẩy làm dấu thập phân, thay thế bằng dấu chấm
            str = str.Replace(",", ".");

            double result;
            if (double.TryParse(str, NumberStyles.Any,
                CultureInfo.InvariantCulture, out result))
                return result;

            return 0d;
        }

        /// <summary>
        /// Parses the page HTML in richTextBox1 into GridView_Web rows. chk_khop_3360 picks the
        /// layout: either the reconciliation table, read by row class, or the record list, read by
        /// column offsets. Both branches read the page numbers, update the progress box, and add
        /// rows only when the page differs from trang_vua_nap.
        /// </summary>
        public void Nap_xml_ra_table_bn()
        {
            if (chk_khop_3360.Checked)
            {
                try
                {
                    HtmlAgilityPack.HtmlDocument htmldoc = new HtmlAgilityPack.HtmlDocument();
                    htmldoc.LoadHtml(richTextBox1.Text);

                    // For "Page 2 of 5" this gives trang_nap 2 and tong_so_trang 5; with
                    // auto-loading off the total becomes 1.
                    var pageMatch = Regex.Match(richTextBox1.Text, @"Page (\d+) of (\d+)");
                    if (!pageMatch.Success)
                    {
                        MessageBox.Show("Không xác định được số trang.", "Thông báo");
                        return;
                    }

                    int currentPage = int.TryParse(pageMatch.Groups[1].Value, out int cp) ? cp : 1;
                    int totalPages = int.TryParse(pageMatch.Groups[2].Value, out int tp) ? tp : 1;
                    if (!chk_tu_dong_nap.Checked) { totalPages = 1; }
                    trang_nap = currentPage;
                    tong_so_trang = totalPages;

                    groupBox10.Visible = true;
                    lbl_hs_xoa.Text = "Đang thực hiện nạp hồ sơ. Làm ơn đợi!";
                    progressBar1.Step = 1;
                    progressBar1.Maximum = tong_so_trang;
                    // On the last page the bar is reset and the progress box hidden; the step
                    // below still runs when that page is new.
                    if (tong_so_trang == trang_nap) { progressBar1.Value = 0; groupBox10.Visible = false; }

                    // Kiểm tra nếu đã nạp trang này trước đó thì bỏ qua
                    if (trang_nap != trang_vua_nap)
                    {
                        // Set before parsing, so a page that throws midway is not retried when the
                        // same page comes again.
                        trang_vua_nap = trang_nap;
                        progressBar1.PerformStep();
                        tabControl.SelectedIndex = 1;
                        AutoClosingMessageBox.Show($"Nạp XML trang {trang_nap}/{tong_so_trang}", "THÔNG BÁO", 1000, MessageBoxButtons.OK, DialogResult.None);

                        // ---- Xử lý HTML ----
                        var tableNodes = htmldoc.DocumentNode.SelectNodes("//*[@id='gvDoiChieuHS79A_DXMainTable']//tr");
                        // The table id only decides whether to parse; the rows are taken from the
                        // whole page by class, and rows with fewer than 10 cells are skipped.
                        if (tableNodes != null)
                        {
                            var allRows = htmldoc.DocumentNode.SelectNodes("//tr[contains(@class,'dxgvDataRow_EIS')]") ?? new HtmlNodeCollection(null);

                            foreach (var row in allRows)
                            {
                                var tds = row.SelectNodes("td");
                                if (tds == null || tds.Count < 10) continue;

                                string stt_so = tds[0].InnerText.Trim();
                                string mathe = tds[1].InnerText.Trim().Replace("&nbsp;", "");
                                string maql = tds[2].InnerText.Trim();
                                string loaikcb = tds[3].InnerText.Trim();
                                string hoten = tds[4].InnerText.Trim();
                                string tungay = ChuyenNgay(tds[5].InnerText);
                                string denngay = ChuyenNgay(tds[6].InnerText);
                                string tong = ChuyenTien(tds[7].InnerText);
                                string bhtt = ChuyenTien(tds[8].InnerText);
                                string bntt = ChuyenTien(tds[9].InnerText);

                                // Values go by position into the grid's 13 columns; the three
                                // empty strings leave columns 1, 3 and 10 blank.
                                GridView_Web.Rows.Add(new object[] {
                                        stt_so,"", mathe, "", maql, hoten, loaikcb, tungay, denngay, tong, "", bhtt,bntt
                                    });

                            }
                        }

                        // The count leaves out the last grid row; this branch does not recompute
                        // the money totals.
                        txt_tong_bn_gd.Text = (GridView_Web.RowCount - 1).ToString();
                    }
                    else
                    {
                        // The 200 ms pause blocks the UI thread. Pressing the button queues
                        // another load through BeginInvoke, and clearing the box right after means
                        // that queued load finds it empty and does nothing.
                        Thread.Sleep(200);
                        btn_nap_xml.PerformClick();
                        richTextBox1.Text = "";
                    }
                }
                catch (Exception Err) { MessageBox.Show(Err.Message, "Lỗi"); }
            }
            else
            {
                try
                {
                    string XML_HTML = richTextBox1.Text;
                    var htmldoc = new HtmlAgilityPack.HtmlDocument();
                    htmldoc.LoadHtml(XML_HTML);

                    // Lấy số trang
                    var pageMatch = Regex.Match(XML_HTML, @"dxp-lead dxp-summary(.*?)</b>");
                    // If the captured text reads Page 2 of 5 (87 items), splitting on " of " and "
                    // (" puts 5 at index 1 of words, and splitting on "Page " and " of " puts 2 at
                    // index 1 of words1. A page without this summary leaves pageInfo empty, and
                    // the index 1 read throws, reported as E0001.
                    string pageInfo = pageMatch.Groups[1].Value;
                    string[] words = (pageInfo.Replace(" of ", "^").Replace(" (", "^")).Split('^');
                    string[] words1 = (pageInfo.Replace("Page ", "^").Replace(" of ", "^")).Split('^');
                    tong_so_trang = int.Parse(words[1]);
                    trang_nap = int.Parse(words1[1]);
                    if (!chk_tu_dong_nap.Checked) { tong_so_trang = 1; }
                    groupBox10.Visible = true;
                    lbl_hs_xoa.Text = "Đang thực hiện nạp hồ sơ. Làm ơn đợi!";
                    progressBar1.Step = 1;
                    progressBar1.Maximum = tong_so_trang;
                    if (tong_so_trang == trang_nap) { progressBar1.Value = 0; groupBox10.Visible = false; }

                    // Kiểm tra nếu đã nạp trang này trước đó thì bỏ qua
                    if (trang_nap != trang_vua_nap)
                    {
                        trang_vua_nap = trang_nap;
                        progressBar1.PerformStep();
                        tabControl.SelectedIndex = 1;
                        AutoClosingMessageBox.Show($"Thực hiện nạp XML cho trang {trang_nap} của {tong_so_trang} trang", "THÔNG BÁO", 2000, MessageBoxButtons.OK, DialogResult.None);

                        List<object[]> allRows = new List<object[]>();
                        // Starting bounds for the received-date range; each parsed date narrows
                        // them, and if no row has a parsable date the boxes show these two values.
                        DateTime min_Date_nhan = new DateTime(2030, 1, 1);
                        DateTime max_Date_nhan = new DateTime(2000, 1, 1);
                        // ---- Xử lý HTML ----
                        var tableNodes = htmldoc.DocumentNode.SelectNodes("//*[@id='gvDanhSachHoSo_DXMainTable']//tr");
                        if (tableNodes != null)
                        {
                            int vi_tri_M = 1;
                            foreach (var row in tableNodes)
                            {
                                var tds = row.SelectNodes("td");
                                // Data rows have at least 22 cells. The offsets below reach
                                // vi_tri_M + 17, which is 22, read only when the row has it.
                                if (tds == null || tds.Count < 22) continue;
                                try
                                {
                                    // Cell offsets below count from cell 5.
                                    vi_tri_M = 5;
                                    // Dùng cột 1 (stt) làm mốc kiểm tra (nếu hàng có stt > số biến chỉ là hàng xuất hiện chưa nạp)
                                    string check_stt = tds[1].InnerText.Trim();
                                    string check_mathe = tds[vi_tri_M].InnerText.Trim();
                                    // Only rows numbered above the count in txt_tong_bn_gd are
                                    // taken: with 50 rows loaded, rows 51 onward are added and
                                    // rows up to 50 are skipped. A non-number in either value
                                    // throws and drops just that row through the empty catch.
                                    if (!string.IsNullOrEmpty(check_mathe) && (int.Parse(check_stt) > int.Parse(txt_tong_bn_gd.Text)))
                                    {
                                        // Lấy ngày đăng ký phục vụ tính toán
                                        string ngay_nhan = tds[vi_tri_M + 6].InnerText.Trim();
                                        DateTime dt;
                                        // TryParse follows the current culture; a cell it can't
                                        // read is still copied but leaves the date range
                                        // unchanged.
                                        if (DateTime.TryParse(ngay_nhan, out dt))
                                        {
                                            if (dt < min_Date_nhan)
                                            {
                                                min_Date_nhan = dt;
                                            }
                                            if (dt > max_Date_nhan)
                                            {
                                                max_Date_nhan = dt;
                                            }
                                        }

                                        // The column at vi_tri_M + 15 is deliberately not copied.
                                        // For money cells, a blank cell (&nbsp;) becomes "0" and a
                                        // decimal comma becomes a dot.
                                        var data = new object[] {
                                            check_stt,
                                            check_mathe,
                                            tds[vi_tri_M].InnerText.Trim(),
                                            tds[vi_tri_M + 1].InnerText.Replace("&nbsp;","").Trim(),
                                            tds[vi_tri_M + 2].InnerText.Trim(),
                                            tds[vi_tri_M + 3].InnerText.Trim(),
                                            tds[vi_tri_M + 4].InnerText.Trim(),
                                            tds[vi_tri_M + 5].InnerText.Trim(),
                                            tds[vi_tri_M + 6].InnerText.Replace("&nbsp;","").Trim(),
                                            tds[vi_tri_M + 7].InnerText.Trim(),
                                            tds[vi_tri_M + 8].InnerText.Replace(",",".").Replace("&nbsp;", "0").Trim(),
                                            tds[vi_tri_M + 9].InnerText.Replace("&nbsp;", "0").Replace(",", ".").Trim(),
                                            tds[vi_tri_M + 10].InnerText.Replace(",",".").Replace("&nbsp;", "0").Trim(),
                                            tds[vi_tri_M + 11].InnerText.Replace("&nbsp;", "").Trim(),
                                            tds[vi_tri_M + 12].InnerText.Trim(),
                                            tds[vi_tri_M + 13].InnerText.Trim(),
                                            tds[vi_tri_M + 14].InnerText.Trim(),
                                            tds[vi_tri_M + 16].InnerText.Replace("&nbsp;","Chưa đề nghị").Trim(),
                                            tds.Count > vi_tri_M + 17 ? tds[vi_tri_M + 17].InnerText.Trim() : ""
                                        };

                                        allRows.Add(data);
                                    }
                                }
                                catch { }
                            }
                        }
                        GridView_Web.SuspendLayout();
                        // Rows are gathered first and added in one pass, with layout suspended so
                        // the grid does not lay out after each row.
                        foreach (var row in allRows) GridView_Web.Rows.Add(row);
                        GridView_Web.ResumeLayout();
                        ngay_tt_tu.Text = min_Date_nhan.ToString();
                        ngay_tt_den.Text = max_Date_nhan.ToString();
                        // Refreshes txt_tong_bn_gd, which the stt filter above reads on the next
                        // page.
                        tongcp_cong(); //Tính tổng giá trị nạp
                    }
                    else
                    {
                        // Same re-queue and clear as the other branch, without the pause.
                        btn_nap_xml.PerformClick();
                        richTextBox1.Text = "";
                    }
                }
                catch (Exception Err) { MessageBox.Show(Err.Message, "Lỗi E0001"); }
            }
        }
        /// <summary>
        /// Totals GridView_HIS over every row but the last and fills each row's T_BNTT with total
        /// minus insurance, rounded to two places with ties to even. The patient total shown is the
        /// difference of the two sums, not the sum of the rounded cells.
        /// </summary>
        public void tongcp()
        {
            int y = GridView_HIS.Rows.Count;
            int y1 = y - 1;
            double tt = 0;
            double tbh = 0;
            for (int i = 0; i <= y - 2; i++)
            {
                try
                {

                    // double.Parse uses the current culture and throws on blank or non-numeric
                    // cells; the catch then skips the row's sums, but the row still counts in
                    // Tong_BN.
                    double tong_chi = double.Parse(GridView_HIS.Rows[i].Cells["T_TONGCHI"].Value.ToString());
                    double bao_hiem = double.Parse(GridView_HIS.Rows[i].Cells["T_BHTT"].Value.ToString());
                    tt += tong_chi;
                    tbh += bao_hiem;
                    double gia_tien = tong_chi - bao_hiem;
                    GridView_HIS.Rows[i].Cells["T_BNTT"].Value = Math.Round(gia_tien, 2, MidpointRounding.ToEven);

                    // Sums are added before the date conversion, so a row whose dates fail to
                    // convert, such as one already converted on an earlier run, keeps its amounts
                    // in the totals; a NGAY_VAO failure also leaves NGAY_RA unconverted.
                    if (chk_nap3360.Checked)
                    {
                        GridView_HIS.Rows[i].Cells["NGAY_VAO"].Value = chuyen_doi_ngay(GridView_HIS.Rows[i].Cells["NGAY_VAO"].Value.ToString());
                        GridView_HIS.Rows[i].Cells["NGAY_RA"].Value = chuyen_doi_ngay(GridView_HIS.Rows[i].Cells["NGAY_RA"].Value.ToString());
                    }
                }
                catch { }
            }
            double btt = tt - tbh;
            Tong_BN.Text = y1.ToString();
            tongtien.Text = String.Format("{0:#,##0.00}", tt);
            Tong_BNTT.Text = String.Format("{0:#,##0.00}", btt);
            Tong_BHTT.Text = String.Format("{0:#,##0.00}", tbh);
        }
    }
}
