using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows.Forms;
using Cong_GDBHYT;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

static class FormHelper
{
    // The form as Program builds it, shown so that its Load event runs.
    public static Main_Form Mo_form()
    {
        Main_Form form = new Main_Form();
        form.Show();
        Application.DoEvents();
        return form;
    }

    public static T Tim<T>(this Form form, string ten) where T : Control
    {
        return (T)form.Controls.Find(ten, true).Single();
    }

    // Runs the action; every other form that opens meanwhile (a MessageBox under Mono is one)
    // is closed by a timer, and its caption is returned.
    public static List<string> Dong_hop_thoai(Form form, Action viec)
    {
        List<string> tieu_de = new List<string>();
        using (Timer dong_ho = new Timer { Interval = 200 })
        {
            dong_ho.Tick += (s, e) =>
            {
                foreach (Form khac in Application.OpenForms.Cast<Form>().Where(f => f != form && f.Visible).ToList())
                {
                    tieu_de.Add(khac.Text);
                    khac.Close();
                }
            };
            dong_ho.Start();
            viec();
        }
        return tieu_de;
    }

    public static void Cho(Func<bool> xong)
    {
        Stopwatch dong_ho = Stopwatch.StartNew();
        while (!xong() && dong_ho.ElapsedMilliseconds < 10000) Application.DoEvents();
    }
}
