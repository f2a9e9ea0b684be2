using System;
using System.Text;
using LoadConfig;
using Microsoft.Win32;
using Xunit;

public class LoadConfigTests
{
    const string van_ban = "Data Source=máy chủ HIS;User ID=bv";

    [Theory]
    [InlineData("1")]
    [InlineData("2")]
    [InlineData("3")]
    [InlineData("4")]
    [InlineData("6")]
    [InlineData("7")]
    public void Save_config_doc_lai_bang_unlock_config(string dong)
    {
        Load_Config config = new Load_Config();
        string da_luu = config.Save_config(van_ban, dong);
        Assert.NotEqual(van_ban, da_luu);
        Assert.Equal(van_ban, config.unlock_config(da_luu));
    }

    [Theory]
    [InlineData("5")]
    [InlineData("8")]
    [InlineData("9")]
    public void Save_config_giu_nguyen_dong_5_8_9(string dong)
    {
        Assert.Equal(van_ban, new Load_Config().Save_config(van_ban, dong));
    }

    [Fact]
    public void Serial_chen_ma_base64_giua_cac_khoa()
    {
        string base64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(van_ban));
        string serial = new Load_Config().Serial(van_ban);
        int dau = serial.IndexOf(base64.Substring(0, 6)), sau = serial.IndexOf(base64.Substring(6));
        // The Base64 is cut after six characters; the head must not start the serial, the tail
        // must begin at least one character after the head ends, and more text must follow the
        // tail.
        Assert.True(dau > 0 && sau > dau + 6 && !serial.EndsWith(base64.Substring(6)));
    }

    [Theory]
    [InlineData(528040, "DotNet Version: 4.8")]
    [InlineData(300000, "DotNet Version: Phiên bản thấp hơn 4.5")]
    public void Dotnet_doc_Release_trong_registry(int release, string ket_qua)
    {
        using (RegistryKey khoa = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32).CreateSubKey("SOFTWARE\\Microsoft\\NET Framework Setup\\NDP\\v4\\Full\\"))
        {
            object cu = khoa.GetValue("Release");
            khoa.SetValue("Release", release);
            try
            {
                Assert.Equal(ket_qua, new Load_Config().Dotnet());
            }
            finally
            {
                // Puts back the machine's own Release value, or deletes it if there was none.
                if (cu == null) khoa.DeleteValue("Release"); else khoa.SetValue("Release", cu);
            }
        }
    }
}
