// スタンドイン: メーカーのライブラリ Belnedex.LicenseObjects (USB キー・ライセンス ID の検証) の代わり。
// DspLicenseManager が呼ぶメンバーだけを持ちます。有効 (OK) の状態になることはありません。
using Microsoft.Win32;
using System;
using System.Windows.Forms;

namespace Belnedex.LicenseObjects
{
    /// <summary>
    /// ライセンスの検証方式
    /// </summary>
    public enum LicenseModes
    {
        USB,
        LicenseID,
    }

    /// <summary>
    /// ライセンスの状態
    /// </summary>
    public enum LicenseStatus
    {
        /// <summary>
        /// 有効
        /// </summary>
        OK,
        /// <summary>
        /// USBキーまたはライセンスIDが無い
        /// </summary>
        NoKey,
        /// <summary>
        /// 無効
        /// </summary>
        Invalid,
    }

    /// <summary>
    /// ライセンスの状態と期間
    /// </summary>
    public class LicenseState
    {
        public LicenseStatus Status { get; set; }

        /// <summary>
        /// 期間の制限が無い
        /// </summary>
        public bool LimitNothing { get; set; }

        public DateTime StartDate { get; set; }

        public DateTime EndDate { get; set; }
    }

    /// <summary>
    /// USB,ライセンスIDのライセンス検証クラス
    /// </summary>
    public class License : IDisposable
    {
        /// <summary>
        /// 登録されたライセンスIDを格納するレジストリ値名
        /// </summary>
        private const string _licenseIdRegValueName = "LicenseID";

        /// <summary>
        /// ライセンス情報のレジストリキーパス (HKEY_LOCAL_MACHINE)
        /// </summary>
        private readonly string _licenseRegKeyPath;

        private readonly LicenseModes _mode;

        public License(string companyName, string programName, string version, string licenseKeyName, string installFolderValueName, int productID, string productKeyFirstBlockName, LicenseModes mode)
        {
            this._licenseRegKeyPath = "Software\\" + companyName + "\\" + programName + "\\" + version + "\\" + licenseKeyName;
            this._mode = mode;
            this.ProductID = productID;
        }

        /// <summary>
        /// プロダクト番号
        /// </summary>
        public int ProductID { get; }

        /// <summary>
        /// ライセンスの状態を取得します。
        /// USBキーはここでは接続できないため常にNoKey、ライセンスIDは登録が無ければNoKey、あれば無効です。
        /// </summary>
        public LicenseState GetLicenseState()
        {
            LicenseState state = new() { Status = LicenseStatus.NoKey };

            if (this._mode == LicenseModes.LicenseID)
            {
                using (RegistryKey registryKey = Registry.LocalMachine.OpenSubKey(this._licenseRegKeyPath))
                {
                    // ライセンスIDの規則は入手できないため、登録されたIDは常に無効
                    if (registryKey is not null && registryKey.GetValue(License._licenseIdRegValueName) is not null)
                    {
                        state.Status = LicenseStatus.Invalid;
                    }
                }
            }

            return state;
        }

        /// <summary>
        /// ライセンスの状態を説明する文字列を取得します。
        /// </summary>
        public string GetLicenseMessage()
        {
            string message = "ライセンスは無効です。";
            switch (this.GetLicenseState().Status)
            {
                case LicenseStatus.OK:
                    message = "ライセンスは有効です。";
                    break;
                case LicenseStatus.NoKey:
                    message = "USBキーまたはライセンスIDが見つかりません。";
                    break;
            }
            return message;
        }

        /// <summary>
        /// ライセンスが有効か
        /// </summary>
        public bool IsLicense()
        {
            return this.GetLicenseState().Status == LicenseStatus.OK;
        }

        /// <summary>
        /// 保持している資源はありません。
        /// </summary>
        public void Dispose()
        {
        }
    }

    /// <summary>
    /// ライセンス登録画面のスタンドイン。ここではライセンスIDを登録できないことを知らせて閉じるだけです。
    /// </summary>
    public class LicenseWizard : Form
    {
        public LicenseWizard(License license)
        {
            this.Text = "ライセンス登録";
            this.AutoSize = true;

            Label label = new() { Text = "この環境ではライセンスIDを登録できません。", AutoSize = true, Left = 12, Top = 12 };
            Button closeButton = new() { Text = "閉じる", DialogResult = DialogResult.Cancel, Left = 12, Top = 48 };
            this.Controls.Add(label);
            this.Controls.Add(closeButton);
            this.AcceptButton = closeButton;
            this.CancelButton = closeButton;
        }
    }
}
