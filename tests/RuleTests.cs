/*
 * Checks the rules and edge cases DspLicenseManager relies on: where the trial user-number ranges
 * start and stop, which license types have their key shape checked, how the disorder values follow
 * the loaded product key, how bad input to Initialize and the registry helpers is handled, and
 * that activation or release without an online license leaves no license. Each test builds its
 * manager through LicenseTestBase.
 */
using Microsoft.Win32;
using System;
using Xunit;

/// <summary>
/// 各処理が前提とする規則と分岐、エラー時の動作を確認する
/// </summary>
public class RuleTests : LicenseTestBase
{
    /// <summary>
    /// The cases sit on both sides of each bound: 200000 to 299999 is a trial user, 300000 to
    /// 399999 a no-limit trial user, and 199999 and 400000 neither, so both ranges are inclusive
    /// and do not overlap.
    /// </summary>
    [Theory]
    [InlineData("199999", false, false)]
    [InlineData("200000", true, false)]
    [InlineData("299999", true, false)]
    [InlineData("300000", false, true)]
    [InlineData("399999", false, true)]
    [InlineData("400000", false, false)]
    public void TrialRanges_AreInclusiveAndApart(string userNumber, bool isTrialUser, bool isNoLimitTrialUser)
    {
        // Only the six-digit user number changes; the rest of the key keeps the shape of
        // WellFormedKey.
        DspLicenseManager licenseManager = this.Load("Online", "ABC-12345678-" + userNumber);

        Assert.Equal(isTrialUser, licenseManager.IsTrialUser);
        Assert.Equal(isNoLimitTrialUser, licenseManager.IsNoLimitTrialUser);
    }

    [Fact]
    public void LoadData_ChecksTheKeyShapeOnlyForOnlineAndReadsAnUnknownTypeAsNone()
    {
        // The second block of "ABC-1234-123456" has 4 characters, fewer than the 7 that
        // ProductManage.IsProductKeyValid needs, so an Online key fails, while a USB key is
        // accepted even as "x" and the unknown type "Floppy" loads as None.
        Assert.False(this.Load("Online", "ABC-1234-123456").IsProductKey);
        Assert.True(this.Load("USB", "x").IsProductKey);
        Assert.Equal(DspLicenseManager.LicenseTypes.None, this.Load("Floppy", WellFormedKey).LicenseType);
    }

    [Fact]
    public void LoadData_WithoutAValidOnlineKey_NeitherStoresNorReadsDisorderValues()
    {
        DspLicenseManager licenseManager = this.Load("Online", WellFormedKey);
        // The disorder values live in HKCU under the license path with the product key itself as
        // the name of a subkey.
        string activateRegKeyPath = licenseManager.LicenseRegKeyPath + "\\" + WellFormedKey;
        DateTime stored = new(2020, 1, 1, 0, 0, 0, DateTimeKind.Local);
        // The time is written as the text of DateTime.ToBinary, which keeps the Local kind, so the
        // value read back is expected to equal the one written.
        string storedString = stored.ToBinary().ToString();
        this.SetValue(Registry.CurrentUser, activateRegKeyPath, "SCDPT", storedString);
        Assert.Equal(stored, licenseManager.ReadServerConnectionDisorderProgressTime());

        // 常駐中にHKLMのプロダクトキーが書式違いに変わった後の再読み込み
        this.Install(licenseManager, "Online", "ABC-1234-123456");
        // After reloading with a badly shaped key, the old time must no longer be returned, and
        // the save and clear calls must leave the string stored under the old key as it was.
        licenseManager.LoadData();

        Assert.NotEqual(stored, licenseManager.ReadServerConnectionDisorderProgressTime());
        licenseManager.SaveServerConnectionDisorderNewProgressTime();
        licenseManager.ClearServerConnectionDisorderValues();
        Assert.Equal(storedString, DspLicenseManager.GetRegStringValue(Registry.CurrentUser, activateRegKeyPath, "SCDPT", null));
    }

    [Fact]
    public void Initialize_WithAnUnparsableOnlineVersion_Throws()
    {
        DspLicenseManager licenseManager = new() { RegProgramCompanyName = this.Company, RegProgramName = "App", RegAppMajorAndMinorVersion = "1.0", OnlineLicenseAppVersionNum = "abc" };

        // "abc" is not a parsable version, and the test expects Initialize to throw
        // ArgumentException.
        Assert.Throws<ArgumentException>(() => licenseManager.Initialize());
    }

    [Fact]
    public void GetServerConnectionDisorderUpMinutes_IsCappedAndZeroOutsideTheWindow()
    {
        DspLicenseManager licenseManager = this.NewManager();
        DateTime now = DateTime.Now;

        // 13 hours would be 780 minutes left, but the result is capped at 720; a window that has
        // not yet opened or has already closed gives 0.
        Assert.Equal(720, licenseManager.GetServerConnectionDisorderUpMinutes(now.AddMinutes(-1), now.AddHours(13)));
        Assert.Equal(0, licenseManager.GetServerConnectionDisorderUpMinutes(now.AddHours(1), now.AddHours(2)));
        Assert.Equal(0, licenseManager.GetServerConnectionDisorderUpMinutes(now.AddHours(-2), now.AddHours(-1)));
    }

    [Fact]
    public void RegistryHelpers_GiveTheDefaultForMissingOrMistypedValues()
    {
        string keyPath = "Software\\" + this.Company + "\\Values";
        // The key does not exist yet, so the default comes back.
        Assert.Equal("d", DspLicenseManager.GetRegStringValue(Registry.CurrentUser, keyPath, "Text", "d"));
        this.SetValue(Registry.CurrentUser, keyPath, "Number", 42);

        Assert.Equal(7, DspLicenseManager.GetRegIntegerValue(Registry.CurrentUser, keyPath, "Missing", 7));
        // A DWORD value asked for as a string gives the default rather than being converted.
        Assert.Equal("d", DspLicenseManager.GetRegStringValue(Registry.CurrentUser, keyPath, "Number", "d"));
    }

    [Fact]
    public void TryActivateWithoutType_AndReleaseOfNonOnline_LeaveTheLicenseInvalid()
    {
        // An empty license type yields no license at startup, and releasing a USB license also
        // leaves IsLicense false with -1 days.
        DspLicenseManager licenseManager = this.Load("", WellFormedKey);
        licenseManager.TryActivate(DspLicenseManager.ActivatePointTypes.起動時);
        Assert.False(licenseManager.IsLicense);
        Assert.Equal(-1, licenseManager.ContractRemainderDays);

        DspLicenseManager usbLicenseManager = this.Load("USB", WellFormedKey);
        usbLicenseManager.ReleaseLicense();
        Assert.False(usbLicenseManager.IsLicense);
        Assert.Equal(-1, usbLicenseManager.ContractRemainderDays);
    }
}
