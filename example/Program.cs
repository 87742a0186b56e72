// 例: デスクトップアプリが起動時に DspLicenseManager でライセンスを確認する流れ
using Microsoft.Win32;
using System;

internal static class Program
{
    /// <summary>
    /// 起動時のライセンス確認
    /// </summary>
    /// <param name="args">ライセンス方式とプロダクトキー (指定時はインストーラーの代わりにHKLMへ記録する)</param>
    private static void Main(string[] args)
    {
        // The registry names are set in the initializer so they are in place before Initialize;
        // going by the tests' pattern, the key path becomes
        // Software\ExampleCo\ExampleApp\1.0\License.
        using (DspLicenseManager licenseManager = new() { RegProgramCompanyName = "ExampleCo", RegProgramName = "ExampleApp", RegAppMajorAndMinorVersion = "1.0" })
        {
            licenseManager.Initialize();

            // Only the first two arguments are used, the first as LicenseType and the second as
            // ProductKey; any extra arguments are ignored.
            if (args.Length >= 2)
            {
                // CreateSubKey opens the key, or creates it when it is missing, so the write also
                // works on a first run.
                using (RegistryKey registryKey = Registry.LocalMachine.CreateSubKey(licenseManager.LicenseRegKeyPath))
                {
                    registryKey.SetValue("LicenseType", args[0]);
                    registryKey.SetValue("ProductKey", args[1]);
                }
            }

            // LoadData runs after the write so that it picks up the values just stored.
            licenseManager.LoadData();
            licenseManager.TryActivate(DspLicenseManager.ActivatePointTypes.起動時);

            Console.WriteLine("ライセンス方式: " + licenseManager.GetLicenseTypeText());
            Console.WriteLine("ライセンス状態: " + licenseManager.GetLicenseStatusText());
            Console.WriteLine("IsLicense: " + licenseManager.IsLicense);
            Console.WriteLine("ProductKey: " + licenseManager.ProductKey);
            Console.WriteLine("IsProductKey: " + licenseManager.IsProductKey);
            Console.WriteLine("UserNumber: " + licenseManager.UserNumber);
            Console.WriteLine("IsTrialUser: " + licenseManager.IsTrialUser);
            Console.WriteLine("IsNoLimitTrialUser: " + licenseManager.IsNoLimitTrialUser);
        }
    }
}
