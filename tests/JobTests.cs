/*
 * Checks DspLicenseManager one operation at a time, from building the key path and reading an
 * installed license to refused activations, the saved server-connection-disorder time, the
 * minutes-left sum, the display texts and the registry helpers. Every test gets a fresh manager
 * from LicenseTestBase, so its values live under a company name of its own that is deleted after
 * the test.
 */
using Microsoft.Win32;
using System;
using System.Threading;
using Xunit;

/// <summary>
/// DspLicenseManagerの各処理を一つずつ確認する
/// </summary>
public class JobTests : LicenseTestBase
{
    [Fact]
    public void Initialize_BuildsTheLicenseKeyPath()
    {
        // With no sub-program name the path ends in App\1.0\License; giving "DeskTop" adds one
        // level between the version and License.
        Assert.Equal("Software\\" + this.Company + "\\App\\1.0\\License", this.NewManager().LicenseRegKeyPath);
        Assert.Equal("Software\\" + this.Company + "\\App\\1.0\\DeskTop\\License", this.NewManager("DeskTop").LicenseRegKeyPath);
    }

    [Fact]
    public void LoadData_ReadsTheInstalledLicense()
    {
        DspLicenseManager licenseManager = this.NewManager();
        // Install writes only LicenseType and ProductKey, as an installer would, so CompanyName
        // and UserName are added separately before LoadData.
        this.Install(licenseManager, "USB", WellFormedKey);
        this.SetValue(Registry.LocalMachine, licenseManager.LicenseRegKeyPath, "CompanyName", "購入会社");
        this.SetValue(Registry.LocalMachine, licenseManager.LicenseRegKeyPath, "UserName", "使用者");

        licenseManager.LoadData();

        Assert.Equal(DspLicenseManager.LicenseTypes.USB, licenseManager.LicenseType);
        Assert.Equal("購入会社", licenseManager.CompanyName);
        Assert.Equal("使用者", licenseManager.UserName);
        Assert.Equal(WellFormedKey, licenseManager.ProductKey);
        // 123456 is the third '-'-separated block of WellFormedKey, "ABC-12345678-123456".
        Assert.Equal(123456, licenseManager.UserNumber);
    }

    [Fact]
    public void TryActivate_UsbWithoutKey_IsRefused()
    {
        DspLicenseManager licenseManager = this.Load("USB", WellFormedKey);

        licenseManager.TryActivate(DspLicenseManager.ActivatePointTypes.起動時);

        // Nothing here can turn a USB license valid, so the test expects no license and -1 days
        // left, the value that means no contract period is known.
        Assert.False(licenseManager.IsLicense);
        Assert.Equal(-1, licenseManager.ContractRemainderDays);
        Assert.Equal("無効", licenseManager.GetLicenseStatusText());
    }

    [Fact]
    public void TryActivate_LicenseIdAfterSave_IsRefusedWithAndWithoutRegisteredId()
    {
        DspLicenseManager licenseManager = this.Load("LicenseID", "");
        // Activation after saving is tried twice, first with no LicenseID value under the license
        // key and then with one, and both times the test expects no license.
        licenseManager.TryActivate(DspLicenseManager.ActivatePointTypes.保存後);
        Assert.False(licenseManager.IsLicense);

        this.SetValue(Registry.LocalMachine, licenseManager.LicenseRegKeyPath, "LicenseID", "0123-4567");
        licenseManager.TryActivate(DspLicenseManager.ActivatePointTypes.保存後);
        Assert.False(licenseManager.IsLicense);
        Assert.Equal(-1, licenseManager.ContractRemainderDays);
    }

    [Fact]
    public void ServerConnectionDisorderProgressTime_IsSavedReadAndCleared()
    {
        DspLicenseManager licenseManager = this.Load("Online", WellFormedKey);

        // The exact saved time is not known, so the test only checks that it lies between
        // timestamps taken just before and just after the save.
        DateTime beforeSave = DateTime.Now;
        licenseManager.SaveServerConnectionDisorderNewProgressTime();
        DateTime afterSave = DateTime.Now;
        DateTime saved = licenseManager.ReadServerConnectionDisorderProgressTime();
        Assert.InRange(saved, beforeSave, afterSave);

        // The pause puts the saved time clearly before the next timestamp, so a read that still
        // returned the old saved time would fail the check even with a coarse clock.
        Thread.Sleep(20);
        licenseManager.ClearServerConnectionDisorderValues();
        DateTime beforeRead = DateTime.Now;
        // After clearing, a read is expected to give the current time, not the time saved earlier.
        Assert.True(licenseManager.ReadServerConnectionDisorderProgressTime() >= beforeRead);
    }

    [Fact]
    public void GetServerConnectionDisorderUpMinutes_GivesTheMinutesLeftRoundedUp()
    {
        DspLicenseManager licenseManager = this.NewManager();
        DateTime now = DateTime.Now;

        // The window opened a minute ago and closes in 90.5 minutes; the 90.5 minutes left round
        // up to 91.
        Assert.Equal(91, licenseManager.GetServerConnectionDisorderUpMinutes(now.AddMinutes(-1), now.AddMinutes(90.5)));
    }

    /// <summary>
    /// An empty type reads as 不明 just like an unknown one, and the status text is 無効 for every type
    /// because no activation has been tried.
    /// </summary>
    [Theory]
    [InlineData("Online", "オンライン")]
    [InlineData("USB", "USB")]
    [InlineData("LicenseID", "ライセンスID")]
    [InlineData("不明", "不明")]
    [InlineData("", "不明")]
    public void LicenseTexts_NameEachType(string licenseType, string typeText)
    {
        DspLicenseManager licenseManager = this.Load(licenseType, WellFormedKey);

        Assert.Equal(typeText, licenseManager.GetLicenseTypeText());
        Assert.Equal("無効", licenseManager.GetLicenseStatusText());
    }

    [Fact]
    public void RegistryHelpers_ReadBackStoredValues()
    {
        // The values go under HKCU below the test's company name, so Dispose removes them with the
        // rest.
        string keyPath = "Software\\" + this.Company + "\\Values";
        this.SetValue(Registry.CurrentUser, keyPath, "Text", "値");
        // RegistryKey.SetValue stores an int as a DWORD, which GetRegIntegerValue is expected to
        // read back as 42.
        this.SetValue(Registry.CurrentUser, keyPath, "Number", 42);

        Assert.Equal("値", DspLicenseManager.GetRegStringValue(Registry.CurrentUser, keyPath, "Text", ""));
        Assert.Equal(42, DspLicenseManager.GetRegIntegerValue(Registry.CurrentUser, keyPath, "Number", 0));
    }
}
