/*
 * Gives the test classes one setup path for DspLicenseManager in the app's order: NewManager sets
 * the registry names and calls Initialize, Install writes the license type and product key to
 * HKLM, and Load runs both and then LoadData. Each instance takes a company name from a new GUID,
 * so each test's keys sit under their own Software\<company> tree in HKLM and HKCU, and Dispose
 * deletes both trees afterwards.
 */
using Microsoft.Win32;
using System;
using Xunit;

// Monoのレジストリは同じプロセス内の同時書き込みを前提にしないため、テストは順に実行する
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// アプリと同じ手順 (レジストリ名の設定、Initialize、インストーラーによるHKLMへの記録、LoadData) で
/// DspLicenseManagerを用意し、テストごとの会社名のキーを後で削除する
/// </summary>
public abstract class LicenseTestBase : IDisposable
{
    /// <summary>
    /// スタンドインの書式に合うプロダクトキー (ユーザー番号123456)
    /// </summary>
    protected const string WellFormedKey = "ABC-12345678-123456";

    /// <summary>
    /// テストごとの会社名
    /// </summary>
    protected readonly string Company = "SecurityTest" + Guid.NewGuid().ToString("N");

    /// <summary>
    /// レジストリ名を設定して初期化したDspLicenseManager
    /// </summary>
    protected DspLicenseManager NewManager(string subProgramName = null)
    {
        // A null sub-program name leaves the path as Software\<company>\App\1.0\License; a name
        // adds one level before License.
        DspLicenseManager licenseManager = new() { RegProgramCompanyName = this.Company, RegProgramName = "App", RegAppMajorAndMinorVersion = "1.0", RegSubProgramName = subProgramName };
        licenseManager.Initialize();
        return licenseManager;
    }

    /// <summary>
    /// インストーラーと同じくライセンス方式とプロダクトキーをHKLMへ記録してLoadDataを行う
    /// </summary>
    protected DspLicenseManager Load(string licenseType, string productKey)
    {
        DspLicenseManager licenseManager = this.NewManager();
        this.Install(licenseManager, licenseType, productKey);
        licenseManager.LoadData();
        return licenseManager;
    }

    /// <summary>
    /// Install only writes the values; a manager sees them only after its next LoadData.
    /// </summary>
    protected void Install(DspLicenseManager licenseManager, string licenseType, string productKey)
    {
        this.SetValue(Registry.LocalMachine, licenseManager.LicenseRegKeyPath, "LicenseType", licenseType);
        this.SetValue(Registry.LocalMachine, licenseManager.LicenseRegKeyPath, "ProductKey", productKey);
    }

    protected void SetValue(RegistryKey parentKey, string keyPath, string valueName, object value)
    {
        using (RegistryKey registryKey = parentKey.CreateSubKey(keyPath))
        {
            registryKey.SetValue(valueName, value);
        }
    }

    public void Dispose()
    {
        // Passing false keeps the cleanup from throwing when a test never wrote to one of the two
        // hives.
        Registry.LocalMachine.DeleteSubKeyTree("Software\\" + this.Company, false);
        Registry.CurrentUser.DeleteSubKeyTree("Software\\" + this.Company, false);
    }
}
