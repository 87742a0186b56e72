/*
 * Decides whether the program may run under one of three license schemes (USB, license ID, online)
 * and keeps the related state in the Windows registry. The caller sets the registry-path and
 * product-number properties, then calls Initialize to build the license key path under
 * HKEY_LOCAL_MACHINE. LoadData then reads the installed license details and derives the per-key
 * HKEY_CURRENT_USER path and mutex names. TryActivate checks the license, and ReleaseLicense
 * returns an online license. Online work is serialized across processes by one named lock mutex,
 * and a second named mutex marks every process that has locked, so only the last one contacts the
 * server on release. When the server cannot be reached, saved contract days and a stored,
 * time-limited connection-disorder window let a paid key keep working for up to 12 hours.
 */
using Belnedex.LicenseObjects;
using Belnedex.NetworkLicense;
using Microsoft.Win32;
using System;
using System.Globalization;
using System.Threading;
using System.Windows;
using System.Windows.Input;

/// <summary>
/// Holds the state of one license check. The caller owns the instance and should Dispose it to
/// release any classic license object it still holds.
/// </summary>
public class DspLicenseManager : IDisposable
{
    /// <summary>
    /// 1.ユーザ番号の試用プロダクトキーを登録すると試用版として動作する
    /// 2.試用プロダクトキーのユーザ番号範囲
    /// </summary>
    private const int _trialUserNumberStart = 200000;
    /// <summary>
    /// Inclusive upper bound of the trial range used by IsTrialUser: a user number of 250000 is
    /// trial, 300000 is not.
    /// </summary>
    private const int _trialUserNumberEnd = 299999;
    /// <summary>
    /// 1.ユーザ番号の試用プロダクトキーを登録すると試用版として動作して有効期限切れの制限がない
    /// 2.試用プロダクトキーのユーザ番号範囲
    /// </summary>
    private const int _noLimitTrialUserNumberStart = 300000;
    /// <summary>
    /// Inclusive upper bound of the range used by IsNoLimitTrialUser. The two ranges do not
    /// overlap, so a user number falls in at most one of them.
    /// </summary>
    private const int _noLimitTrialUserNumberEnd = 399999;

    /// <summary>
    /// ライセンス情報を格納するレジストリキー名
    /// </summary>
    private const string _licenseInfoRegistryKeyName = "License";

    /// <summary>
    /// アクティベートコードを格納するレジストリ値名
    /// </summary>
    private const string _activateionCodeRegValueName = "ActivateionCode";

    /// <summary>
    /// 契約残り日数を格納するレジストリ値名
    /// </summary>
    private const string _contractRemainderDaysRegValueName = "ContractRemainderDays";

    /// <summary>
    /// サーバー接続障害モードの終了日時を格納するレジストリ値名
    /// </summary>
    private const string _scdEndTimeRegValueName = "SCDET";

    /// <summary>
    /// サーバー接続障害モードの経過基準日時を格納するレジストリ値名
    /// </summary>
    private const string _scdProgressTimeRegValueName = "SCDPT";

    /// <summary>
    /// サーバー接続障害モードの最大継続時間 (時間)
    /// </summary>
    private const int _maxConnectionDisorderUpTime = 12;

    /// <summary>
    /// 契約形態
    /// </summary>
    public enum ContractTypes
    {
        /// <summary>
        /// メンテナンス契約
        /// </summary>
        メンテナンス契約 = 0,

        /// <summary>
        /// サブスクリプション契約
        /// </summary>
        サブスクリプション契約 = 1,
    }

    /// <summary>
    /// アクティベート確認を行うタイミング区分
    /// </summary>
    public enum ActivatePointTypes
    {
        /// <summary>
        /// 起動時
        /// </summary>
        起動時 = 0,

        /// <summary>
        /// 保存後
        /// </summary>
        保存後 = 1,
    }


    /// <summary>
    /// ライセンス方式の区分
    /// </summary>
    public enum LicenseTypes
    {
        /// <summary>
        /// ライセンス無し (ライセンス方式が設定されていない)
        /// </summary>
        None = 0,
        /// <summary>
        /// オンライン
        /// </summary>
        Online = 1,
        /// <summary>
        /// USB
        /// </summary>
        USB = 2,
        /// <summary>
        /// ライセンスID
        /// </summary>
        LicenseID = 3,
        /// <summary>
        /// その他、不明
        /// </summary>
        不明 = 4,
    }


    /// <summary>
    /// インストールされているライセンス情報の格納先レジストリキーパス
    /// </summary>
    private string _installedLicenseRegKeyPath;


    /// <summary>
    /// ライセンスの方式
    /// </summary>
    private LicenseTypes _licenseType;

    /// <summary>
    /// 製品を購入した会社
    /// </summary>
    private string _companyName;

    /// <summary>
    /// 使用者
    /// </summary>
    private string _userName;

    /// <summary>
    /// プロダクトキー
    /// </summary>
    private string _productKey;


    /// <summary>
    /// プロダクトキーが登録されているか
    /// オンライン方式の場合は書式が正しいプロダクトキーのときだけ有効になります。
    /// </summary>
    private bool _isProductKey;

    /// <summary>
    /// インストールコード
    /// </summary>
    private string _installCode;

    /// <summary>
    /// プロキシ状態
    /// </summary>
    private ProductManageArgs.ProxyOptionAgrs _proxyOptionAgrs;



    /// <summary>
    /// アクティベートされたか
    /// </summary>
    private bool _isLicense;

    /// <summary>
    /// USB,ライセンスIDのライセンス検証クラス
    /// </summary>
    private License _classicLicense;

    /// <summary>
    /// オンライン時：認証済み、認証情報を保管するレジストリキーパス
    /// </summary>
    private string _licenseActivateRegKeyPath;

    /// <summary>
    /// オンライン時：認証済み、ライセンス認証ロックミューテックス名
    /// </summary>
    private string _licenseLockMutexName;

    /// <summary>
    /// オンライン時：認証済み、ライセンス認証中のプロセスを判別するためのミューテックス名
    /// </summary>
    private string _licenseProcessMutexName;

    /// <summary>
    /// オンライン時：認証済み、ライセンス認証ロックミューテックス
    /// </summary>
    private Mutex _licenseLockMutex;

    /// <summary>
    /// オンライン時：認証済み、ライセンス認証中のプロセスを判別するためのミューテックス
    /// </summary>
    private Mutex _licenseProcessMutex;

    /// <summary>
    /// オンライン時：認証済み、認証サーバーに接続できないエラーによるサーバー接続障害モード
    /// ライセンスは認証されましたと見なし、通常使用を可能にする処置
    /// </summary>
    private bool _isServerConnectionDisorderMode;

    /// <summary>
    /// エディション番号
    /// </summary>
    private int _edition;

    /// <summary>
    /// オンライン時：認証済み、サーバー接続障害モードの継続時間
    /// </summary>
    private int _serverConnectionDisorderUpMinutes;


    /// <summary>
    /// オンライン認証確認時のエラー要因
    /// </summary>
    private ProductManage.JustCauseTypes _networkJustCauseType;

    /// <summary>
    /// オンライン認証確認時のエラー要因の詳細
    /// </summary>
    private string _networkJustCause;



    /// <summary>
    /// プロダクトキーから取得したユーザー番号
    /// </summary>
    private int _userNumber;


    /// <summary>
    /// オンライン認証時にサーバーへ送信します。
    /// プログラムのバージョン番号
    /// </summary>
    private Version _onlineLicenseAppVersion;


    /// <summary>
    /// 契約残り日数
    /// </summary>
    private int _contractRemainderDays = -1;



    /// <summary>
    /// サーバー接続障害モードの解除日時
    /// </summary>
    private DateTime _serverConnectionDisorderEndTime = DateTime.MinValue;



    /// <summary>
    /// オンライン時：認証済み、ライセンスサーバーRootディレクトリパス
    /// </summary>
    public string ServerRootDir { get; set; } = "";


    /// <summary>
    /// 契約形態
    /// </summary>
    public ContractTypes ContractType { get; set; }


    /// <summary>
    /// 本プログラムが記録するレジストリパス
    /// レジストリ[HKEY_LOCAL_MACHINE]
    ///   [SOFTWARE] - [会社名] - AppName[RegProgramName] -  [3.2.0.0][RegAppMajorAndMinorVersion] - [DeskTop] 
    ///     [License]
    /// </summary>
    public string RegProgramCompanyName { get; set; }

    /// <summary>
    /// 本プログラムが記録するレジストリパス
    /// レジストリ[HKEY_LOCAL_MACHINE]
    ///   [SOFTWARE] - [会社名] - [AppName][RegProgramName] -  [3.2.0.0]-[DeskTop] 
    ///     [License]
    /// </summary>
    public string RegProgramName { get; set; }

    /// <summary>
    /// 本プログラムが記録するレジストリパス
    /// レジストリ[HKEY_LOCAL_MACHINE]
    ///   [SOFTWARE] - [会社名] - [DspMonLg][RegProgramName] - [3.2.0.0][RegAppMajorAndMinorVersion] - [DeskTop] 
    ///     [License]
    /// </summary>
    public string RegAppMajorAndMinorVersion { get; set; }

    /// <summary>
    /// 本プログラムが記録するレジストリパス
    /// レジストリ[HKEY_LOCAL_MACHINE]
    ///   [SOFTWARE] - [会社名] - [DspMonLg] - [3.2.0.0] - [DeskTop][RegSubProgramName]
    ///     [License]
    /// </summary>
    public string RegSubProgramName { get; set; }

    /// <summary>
    /// 本プログラムが記録するレジストリパス
    /// レジストリ[HKEY_LOCAL_MACHINE]
    ///   [SOFTWARE] - [会社名] - [DspMonLg] - [3.2.0.0] - [DeskTop] - [License][RegInstallFolderValueName]
    /// </summary>
    public string RegInstallFolderValueName { get; set; }


    /// <summary>
    /// プロダクトキーの確認用、社内版のコード
    /// </summary>
    public int AppNumberOfInCompany { get; set; }

    /// <summary>
    /// プロダクトキーの確認用、ユニバーサル版のコード
    /// </summary>
    public int AppNumberOfUniversal { get; set; }

    /// <summary>
    /// プロダクトキーの確認するための定数的な状態をもつプロダクトキーの要素
    /// </summary>
    public string ProductKeyFirstBlockName { get; set; }

    /// <summary>
    /// オンライン時：認証済み、認証時にサーバーへ送信する。プログラムのバージョン番号
    /// </summary>
    public string OnlineLicenseAppVersionNum { get; set; }

    /// <summary>
    /// USB,ライセンスID：認証済み、ライセンス情報 (ホーム版証明コード他) が登録または使用されているプログラムのバージョン。通常メジャーバージョンとマイナーバージョン (DspMonLg：3.1， DspLog8Lg：8.4) で表示すれば (実際の整数値は掛けた計算を行いますが表示上は) 問題ないと思いますが、ライセンス制のプログラムでは「８」から他の数値の範囲を使用した方がいいです。理由はライセンス登録時にメジャーとマイナーバージョンを合成した数値をチェックするためです。
    /// </summary>
    public string USBLicenseAppVersionNum { get; set; }



    #region private処理

    /// <summary>
    /// Does nothing itself; every setting comes from the public properties, which must be assigned
    /// before Initialize is called.
    /// </summary>
    public DspLicenseManager()
    {
    }

    #region Disposeの実装


    /// <summary>
    /// Dispose済み
    /// </summary>
    private bool isDisposed = false;

    /// <summary>
    /// Disposeパターン
    /// </summary>
    /// <param name="disposing"> </param>
    protected virtual void Dispose(bool disposing)
    {
        // dispose済みだったら何もしない
        if (!this.isDisposed)
        {
            // 呼び出しによるDispose処理時に必要な処置

            if (disposing && this._classicLicense is not null)
            {
                // Only the classic license object is released here. It is set to null so that
                // GetLicenseTypeText and GetLicenseStatusText, which test for null, treat it as
                // gone.
                this._classicLicense.Dispose();
                this._classicLicense = null;
            }
        }

        // dispose済み
        this.isDisposed = true;
    }


    /// <summary>
    /// IDisposableインターフェイスの動作を定義するメソッド
    /// </summary>
    public void Dispose()
    {
        // Dispose(bool disposing) メソッドに true を渡して呼び出し、
        // リソースを解放する
        this.Dispose(true);

        // このオブジェクトに対するデストラクタを GC に対して呼び出す必要が
        // なくなったことを通知する
        // これによって、デストラクタの実行が抑制されます
        GC.SuppressFinalize(this);
    }
    #endregion
    #endregion


    #region プロパティ

    /// <summary>
    /// インストールされているライセンス情報の格納先レジストリキーパス
    /// </summary>
    public string LicenseRegKeyPath
    {
        // Null until Initialize runs; LoadData reads every installed value from this path under
        // HKEY_LOCAL_MACHINE.
        get { return this._installedLicenseRegKeyPath; }
    }

    /// <summary>
    /// ライセンスの方式
    /// </summary>
    public LicenseTypes LicenseType
    {
        // Stays None unless LoadData parses a recognized enum name or number from the LicenseType
        // registry value.
        get { return this._licenseType; }
    }

    /// <summary>
    /// 使用者
    /// </summary>
    public string UserName
    {
        get { return this._userName; }
    }

    /// <summary>
    /// 製品を購入した会社
    /// </summary>
    public string CompanyName
    {
        get { return this._companyName; }
    }

    /// <summary>
    /// プロダクトキーの入力がある
    /// </summary>
    public bool IsProductKey
    {
        get { return this._isProductKey; }
    }

    /// <summary>
    /// プロダクトキー
    /// 新規登録かプロダクトキーの入力無しのときはEmptyです。
    /// </summary>
    public string ProductKey
    {
        // After LoadData this is an empty string rather than null when no ProductKey value exists,
        // because the read uses an empty default.
        get { return this._productKey; }
    }

    /// <summary>
    /// プロダクトキーから算出したユーザー番号
    /// </summary>
    public int UserNumber
    {
        // Filled by LoadData from the product key; both trial properties below compare against
        // this number.
        get { return this._userNumber; }
    }


    /// <summary>
    /// 試用プロダクトキーを登録すると試用版として動作
    /// </summary>
    public bool IsTrialUser
    {
        get
        {
            bool isTrialUser = false;
            // Inclusive range test: 200000 and 299999 are both trial, 199999 is not.
            if (this.UserNumber >= _trialUserNumberStart && this.UserNumber <= _trialUserNumberEnd)
            {
                isTrialUser = true;
            }
            return (isTrialUser);
        }
    }

    /// <summary>
    /// 試用プロダクトキーを登録すると試用版として動作して有効期限切れの制限がない
    /// </summary>
    public bool IsNoLimitTrialUser
    {
        get
        {
            bool isNoLimitTrialUser = false;
            if (this.UserNumber >= _noLimitTrialUserNumberStart && this.UserNumber <= _noLimitTrialUserNumberEnd)
            {
                isNoLimitTrialUser = true;
            }
            return (isNoLimitTrialUser);
        }
    }


    /// <summary>
    /// ライセンスが有効か
    /// </summary>
    public bool IsLicense
    {
        // Set only by the TryActivate paths. It is cleared at the start of each TryActivate call,
        // and ReleaseLicense clears it for online licenses.
        get { return this._isLicense; }
    }


    /// <summary>
    /// 契約残り日数
    /// </summary>
    public int ContractRemainderDays
    {
        // -1 means no contract figure was obtained in the latest TryActivate. Otherwise the value
        // comes from the server reply, the saved registry value or GetContractRemainderDays.
        get { return this._contractRemainderDays; }
    }


    /// <summary>
    /// オンライン時：認証済み、サーバー接続障害モード
    /// ライセンスは認証されましたと見なし、通常使用を可能にする処置
    /// </summary>
    public bool IsServerConnectionDisorderMode
    {
        // True once an online check got an Ignore-type failure and a disorder end time was set.
        // ClearServerConnectionDisorderValues resets it.
        get { return this._isServerConnectionDisorderMode; }
    }

    /// <summary>
    /// エディション番号
    /// </summary>
    public int Edition
    {
        // Set on a successful USB check or from the online server reply. It is -1 when the USB
        // key's second block has no digit at the expected position.
        get { return this._edition; }
    }

    #endregion

    #region Method

    /// <summary>
    /// 初期化を行います。
    /// 常駐してる場合は、各起動時やタブ切替時に一度だけ呼び出して下さい。
    /// </summary>
    public void Initialize()
    {
        // A null or empty version string yields the default Version (0.0), which is then sent to
        // the server. A malformed string makes the Version constructor throw here.
        if (this.OnlineLicenseAppVersionNum != null && this.OnlineLicenseAppVersionNum.Length > 0)
        {
            this._onlineLicenseAppVersion = new Version(this.OnlineLicenseAppVersionNum);
        }
        else
        {
            this._onlineLicenseAppVersion = new Version();
        }

        // Example: company C, program P, version 3.2 and sub program D give
        // Software\C\P\3.2\D\License; without a sub program the D segment is left out. LoadData
        // reads from this path, so Initialize must run first.
        this._installedLicenseRegKeyPath = "Software\\" + this.RegProgramCompanyName + "\\" + this.RegProgramName + "\\" + this.RegAppMajorAndMinorVersion;
        if (this.RegSubProgramName != null && this.RegSubProgramName.Length > 0)
        {
            this._installedLicenseRegKeyPath += "\\" + this.RegSubProgramName;
        }
        this._installedLicenseRegKeyPath += "\\" + DspLicenseManager._licenseInfoRegistryKeyName;
    }


    /// <summary>
    /// ライセンスの各情報を読み込みます。
    /// 常駐してる場合は、各起動時やタブ切替時に一度呼び出して下さい。
    /// </summary>
    public void LoadData()
    {
        // Installed license details are read from HKEY_LOCAL_MACHINE. Values written during
        // activation go under HKEY_CURRENT_USER.
        RegistryKey appRegistryKey = Registry.LocalMachine;

        // インストールライセンス基本情報
        _ = Enum.TryParse(GetRegStringValue(appRegistryKey, this._installedLicenseRegKeyPath, "LicenseType", ""), out this._licenseType);
        // A missing LicenseType value gives an empty string, which fails to parse and leaves the
        // type at None. None then takes the default branch of the switch below.
        this._companyName = GetRegStringValue(appRegistryKey, this._installedLicenseRegKeyPath, "CompanyName", "");
        this._userName = GetRegStringValue(appRegistryKey, this._installedLicenseRegKeyPath, "UserName", "");
        this._productKey = GetRegStringValue(appRegistryKey, this._installedLicenseRegKeyPath, "ProductKey", "");

        this._installCode = GetRegStringValue(appRegistryKey, this._installedLicenseRegKeyPath, "InstallCode", "");

        // Computed even for an empty key; the trial checks in TryActivateOfOnline depend on this
        // number.
        this._userNumber = ProductManage.GetUserNumber(this._productKey);

        //プロキシの蘇生
        this._proxyOptionAgrs = new ProductManageArgs.ProxyOptionAgrs
        {
            ProxyUse = GetRegIntegerValue(appRegistryKey, this._installedLicenseRegKeyPath, "ProxyUse", 0) != 0,
            ProxyFromSystemProperty = GetRegIntegerValue(appRegistryKey, this._installedLicenseRegKeyPath, "ProxyFromSystemProperty", 0) != 0,
            ProxyAddress = GetRegStringValue(appRegistryKey, this._installedLicenseRegKeyPath, "ProxyAddress", ""),
            ProxyUserID = GetRegStringValue(appRegistryKey, this._installedLicenseRegKeyPath, "ProxyUserID", ""),
            ProxyUserPassWord = GetRegStringValue(appRegistryKey, this._installedLicenseRegKeyPath, "ProxyUserPassWord", "")
        };

        // The proxy flags read above are stored as integers, where any nonzero value means
        // enabled, and the settings are attached to every online request. This switch decides
        // IsProductKey: for USB, license ID and unknown types any non-empty key counts, while an
        // online key must also pass the format check.
        switch (this._licenseType)
        {
            case LicenseTypes.USB:
            case LicenseTypes.LicenseID:
            default:
                // USB, LicenseIDは、プロダクトキーの入力なし
                this._isProductKey = false;

                // Only presence is checked here, so any non-empty text sets the flag.
                if (this._productKey.Length > 0)
                {
                    this._isProductKey = true;
                }
                break;

            case LicenseTypes.Online:
                this._isProductKey = false;

                if (this._productKey.Length > 0)
                {
                    // 単純な書式チェック
                    try
                    {
                        // Any exception from the format check is swallowed and the key is treated
                        // as absent. That disables every online registry and mutex step guarded by
                        // _isProductKey.
                        if (ProductManage.IsProductKeyValid(this._productKey))
                        {
                            this._isProductKey = true;
                        }
                    }
                    catch
                    {
                    }
                }

                // The activation path and mutex names are built only for a valid key. They stay
                // null otherwise, which is why every later use first checks _isProductKey.
                if (this._isProductKey)
                {
                    // アクティベートの場所を取得
                    this._licenseActivateRegKeyPath = "Software\\" + this.RegProgramCompanyName + "\\" + this.RegProgramName + "\\" + this.RegAppMajorAndMinorVersion;
                    if (this.RegSubProgramName != null && this.RegSubProgramName.Length > 0)
                    {
                        this._licenseActivateRegKeyPath += "\\" + this.RegSubProgramName;
                    }
                    // Each product key gets its own subkey, such as ...\License\<key>, so
                    // activation codes and disorder times for different keys on one machine stay
                    // separate.
                    this._licenseActivateRegKeyPath += "\\" + DspLicenseManager._licenseInfoRegistryKeyName + "\\" + this._productKey;

                    // ミューテックス名の合成
                    this._licenseLockMutexName = this.RegProgramCompanyName + "." + this.RegSubProgramName + this.RegAppMajorAndMinorVersion + ".License.Lock." + this._productKey;
                    // Both mutex names embed the product key, so only processes using the same key
                    // contend. The sub program and version are joined without a separator: company
                    // C, sub program D and version 3.2 give C.D3.2.License.Lock.<key>.
                    this._licenseProcessMutexName = this.RegProgramCompanyName + "." + this.RegSubProgramName + this.RegAppMajorAndMinorVersion + ".License.Process." + this._productKey;
                }
                break;
        }
    }


    /// <summary>
    /// オンライン時：認証済み、認証サーバーに接続できないエラーによるサーバー接続障害モード時
    /// サーバー接続障害モードでの使用時間を計測するための情報を取得
    /// </summary>
    /// <returns>サーバー接続障害モードでの使用時間を計測するための情報</returns>
    public DateTime ReadServerConnectionDisorderProgressTime()
    {
        // Falls back to the current time when there is no valid key, no stored value, or text that
        // does not parse. With the fallback, the measured interval starts now.
        DateTime progressTime = DateTime.Now;
        if (this._isProductKey)
        {
            // Stored as the decimal text of DateTime.ToBinary, a 64-bit value that the int
            // registry helpers could not hold.
            string progressString = GetRegStringValue(Registry.CurrentUser, this._licenseActivateRegKeyPath, DspLicenseManager._scdProgressTimeRegValueName, null);

            if (progressString != null)
            {
                long binary = 0;
                if (long.TryParse(progressString, out binary))
                {
                    try
                    {
                        // FromBinary throws for out-of-range data; the catch keeps the
                        // current-time fallback.
                        progressTime = DateTime.FromBinary(binary);
                    }
                    catch (Exception)
                    {
                    }
                }
            }
        }
        return progressTime;
    }


    /// <summary>
    /// オンライン時：認証済み、認証サーバーに接続できないエラーによるサーバー接続障害モード時
    /// サーバー接続障害モードでの使用時間を計測するための情報を更新
    /// </summary>
    public void SaveServerConnectionDisorderNewProgressTime()
    {
        if (this._isProductKey)
        {
            // Each call overwrites the value with the current moment. TryActivateOfOnline
            // therefore reads the previous moment before calling this.
            DateTime newProgressTime = DateTime.Now;
            string progressString = newProgressTime.ToBinary().ToString();
            UpdateRegStringValue(Registry.CurrentUser, this._licenseActivateRegKeyPath, DspLicenseManager._scdProgressTimeRegValueName, progressString);
        }
    }


    /// <summary>
    /// オンライン時：認証済み、認証状態をリセット
    /// </summary>
    public void ClearServerConnectionDisorderValues()
    {
        // In-memory state is reset even without a valid key; only the stored end and progress
        // times need the key path.
        this._isServerConnectionDisorderMode = false;
        this._serverConnectionDisorderEndTime = DateTime.MinValue;
        this._serverConnectionDisorderUpMinutes = 0;

        if (this._isProductKey)
        {
            // 情報を削除
            DeleteRegValue(Registry.CurrentUser, this._licenseActivateRegKeyPath, DspLicenseManager._scdEndTimeRegValueName);
            // With the end time deleted, the next disorder episode gets a fresh 12-hour window
            // from CreateServerConnectionDisorderEndTime.
            DeleteRegValue(Registry.CurrentUser, this._licenseActivateRegKeyPath, DspLicenseManager._scdProgressTimeRegValueName);
        }
    }


    /// <summary>
    /// サーバー接続障害モードでの現在の動作継続時間を取得
    /// </summary>
    /// <param name="progressTime">基準日時</param>
    /// <param name="endTime">終了日時</param>
    /// <returns>残り時間(分単位、切り上げ)</returns>
    public int GetServerConnectionDisorderUpMinutes(DateTime progressTime, DateTime endTime)
    {
        // The result is the time left until endTime. It is counted only when now lies between
        // progressTime and endTime, both inclusive.
        TimeSpan upTime = TimeSpan.FromTicks(0);

        DateTime nowTime = DateTime.Now;
        // If the clock reads earlier than the saved progress time, for example after being set
        // back, or later than the end time, the remainder stays zero.
        if (nowTime.CompareTo(progressTime) >= 0 &&
            nowTime.CompareTo(endTime) <= 0)
        {
            upTime = endTime.Subtract(nowTime);
        }

        if (upTime.TotalMinutes < 0)
        {
            upTime = TimeSpan.FromTicks(0);
        }
        else
        {
            // Caps the remainder at _maxConnectionDisorderUpTime hours. A stored end time far in
            // the future still allows at most 12 hours, which is 720 minutes.
            if (upTime.TotalHours > DspLicenseManager._maxConnectionDisorderUpTime)
            {
                upTime = TimeSpan.FromHours(DspLicenseManager._maxConnectionDisorderUpTime);
            }
        }

        // Rounds up to whole minutes: 90 minutes and 1 second left gives 91. Any positive fraction
        // gives at least 1, which TryActivateOfOnline treats as licensed.
        int minutes = Convert.ToInt32(Math.Ceiling(upTime.TotalMinutes));

        return minutes;
    }
    #endregion

    #region オンライン時：認証済み

    #region アクティベート

    /// <summary>
    /// アクティベートを行います。(与えられた引数によって内容が変わります。)
    /// </summary>
    /// <param name="activatePointType">アクティベート確認を行うタイミング区分</param>
    public void TryActivate(ActivatePointTypes activatePointType)
    {
        // ライセンスの認証処理を実行する間だけは、
        // カルチャに依存しないようにInvariantCultureへ切り替えます。
        var currentculture = Thread.CurrentThread.CurrentCulture;
        // The previous culture is put back at the end of the method, so all three activation paths
        // run under the invariant culture.
        Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;

        // Results from the previous call are cleared first. A license type of None or unknown
        // therefore ends with no license, -1 days and no cause message.
        this._isLicense = false;
        this._contractRemainderDays = -1;
        this._networkJustCauseType = ProductManage.JustCauseTypes.None;
        this._networkJustCause = null;

        switch (this._licenseType)
        {
            case LicenseTypes.USB:
                this.TryActivateOfUSB(activatePointType);
                break;

            case LicenseTypes.LicenseID:
                this.TryActivateOfLicenseID(activatePointType);
                break;

            case LicenseTypes.Online:
                this.TryActivateOfOnline(activatePointType);
                break;
        }

        Thread.CurrentThread.CurrentCulture = currentculture;
    }


    /// <summary>
    /// USBライセンスでのライセンス認証作業
    /// </summary>
    /// <param name="activatePointType">アクティベート確認を行うタイミング区分</param>
    private void TryActivateOfUSB(ActivatePointTypes activatePointType)
    {
        // Any object left by an earlier check is released before new ones are created, so at most
        // one is held.
        if (this._classicLicense is not null)
        {
            this._classicLicense.Dispose();
            this._classicLicense = null;
        }

        string licenseMessage = null;

        // Always true when reached through TryActivate, which clears _isLicense beforehand.
        if (!this._isLicense)
        {
            // プロダクト番号
            this._classicLicense = new License(this.RegProgramCompanyName, this.RegProgramName, this.USBLicenseAppVersionNum, DspLicenseManager._licenseInfoRegistryKeyName, this.RegInstallFolderValueName, this.AppNumberOfInCompany, this.ProductKeyFirstBlockName, LicenseModes.USB);

            // The first attempt uses the in-company product number. GetLicenseTypeText later
            // recognizes this case by comparing ProductID with AppNumberOfInCompany.
            switch (this._classicLicense.GetLicenseState().Status)
            {
                case LicenseStatus.OK:
                    this._edition = this.GetUsbEditionNumber(this.ProductKey);
                    this._isLicense = true;
                    this._contractRemainderDays = GetContractRemainderDays(this._classicLicense);
                    break;

                // NoKey leaves licenseMessage untouched, so the generic USB text can apply below.
                // Other failure states keep the library's own message.
                case LicenseStatus.NoKey:
                    break;

                default:
                    licenseMessage = this._classicLicense.GetLicenseMessage();
                    break;
            }

            // A failed object is disposed at once, so only a successful check leaves
            // _classicLicense set. The status text methods rely on that.
            if (!this._isLicense)
            {
                this._classicLicense.Dispose();
                this._classicLicense = null;
            }
        }

        // The universal product number is tried only when the in-company attempt failed. A message
        // from this attempt replaces the earlier one, while NoKey here keeps the earlier message.
        if (!this._isLicense)
        {
            // プロダクト番号
            this._classicLicense = new License(this.RegProgramCompanyName, this.RegProgramName, this.USBLicenseAppVersionNum, DspLicenseManager._licenseInfoRegistryKeyName, this.RegInstallFolderValueName, this.AppNumberOfUniversal, this.ProductKeyFirstBlockName, LicenseModes.USB);

            switch (this._classicLicense.GetLicenseState().Status)
            {
                case LicenseStatus.OK:
                    this._edition = this.GetUsbEditionNumber(this.ProductKey);
                    this._isLicense = true;
                    this._contractRemainderDays = GetContractRemainderDays(this._classicLicense);
                    break;

                case LicenseStatus.NoKey:
                    break;

                default:
                    licenseMessage = this._classicLicense.GetLicenseMessage();
                    break;
            }

            if (!this._isLicense)
            {
                this._classicLicense.Dispose();
                this._classicLicense = null;
            }
        }

        // These cause fields are what ShowMessageNonActivate and ShowMessageNonActivateAfterSave
        // display.
        if (!this._isLicense)
        {
            // USBなのにUSBが認識されない理由
            this._networkJustCauseType = ProductManage.JustCauseTypes.ValidationFail;
            if (licenseMessage != null)
            {
                this._networkJustCause = licenseMessage;
            }
            else
            {
                this._networkJustCause = "USBが認識されません";
            }
        }
    }


    /// <summary>
    /// USBプロダクトキーからエディション番号を取得する
    /// </summary>
    /// <param name="productKey">プロダクトキー</param>
    /// <returns>お使いのプロダクトキーのエディション番号 (エラー時は-1)</returns>
    private int GetUsbEditionNumber(string productKey)
    {
        // -1 signals that no edition could be read; the key is not checked beyond the positions
        // used below.
        var result = -1;

        if (productKey is not null && productKey.Length > 0)
        {
            var pkInfo = productKey.Split('-');

            if (pkInfo.Length >= 2)
            {
                // Example: a key whose second dash-separated block is AB3CDEF (length 7) yields
                // edition 3 from its third character. A letter there, or a block shorter than 7,
                // leaves -1.
                var secondBlock = pkInfo[1];
                if (secondBlock is not null && secondBlock.Length >= 7)
                {
                    var edNoStr = secondBlock.Substring(2, 1);
                    int parsedEdition = -1;

                    if (int.TryParse(edNoStr, out parsedEdition))
                    {
                        result = parsedEdition;
                    }
                }
            }
        }

        return result;
    }


    /// <summary>
    /// ライセンスIDでのライセンス認証作業
    /// </summary>
    /// <param name="activatePointType">アクティベート確認を行うタイミング区分</param>
    private void TryActivateOfLicenseID(ActivatePointTypes activatePointType)
    {
        // Same cleanup as the USB path, so at most one classic license object is held.
        if (this._classicLicense is not null)
        {
            this._classicLicense.Dispose();
            this._classicLicense = null;
        }

        // アクティベートの状態を確認
        this._classicLicense = new License(this.RegProgramCompanyName, this.RegProgramName, this.RegAppMajorAndMinorVersion, DspLicenseManager._licenseInfoRegistryKeyName, this.RegInstallFolderValueName, this.AppNumberOfUniversal, this.ProductKeyFirstBlockName, LicenseModes.LicenseID);


        // プロダクトキーを入力する画面を表示しても良い場合

        if (!this._classicLicense.IsLicense() && activatePointType == ActivatePointTypes.起動時)
        {
            // ライセンスが無効ならライセンス登録画面を表示
            LicenseWizard lisenceFrm = new(this._classicLicense);
            // The registration wizard is shown modally only for a startup check whose license is
            // not valid. Its title is prefixed with the stored product key.
            lisenceFrm.Text = this.ProductKey + " - " + lisenceFrm.Text;
            _ = lisenceFrm.ShowDialog();
        }

        // The state is read after the wizard closes, from the same object the wizard was given.
        // Unlike the USB path, this check uses RegAppMajorAndMinorVersion as the version and only
        // the universal product number, and it never sets Edition.
        var status = this._classicLicense.GetLicenseState();

        string licenseMessage = null;

        switch (status.Status)
        {
            case LicenseStatus.OK:
                this._isLicense = true;
                this._contractRemainderDays = GetContractRemainderDays(this._classicLicense);
                break;

            case LicenseStatus.NoKey:
                break;

            default:
                licenseMessage = this._classicLicense.GetLicenseMessage();
                break;
        }


        if (!this._isLicense)
        {
            this._classicLicense.Dispose();
            this._classicLicense = null;
        }

        // The fallback text names the license ID scheme, unlike the USB path's text.
        if (!this._isLicense)
        {
            // ライセンスIDなのにライセンスIDが認識されない理由
            this._networkJustCauseType = ProductManage.JustCauseTypes.ValidationFail;
            if (licenseMessage != null)
            {
                this._networkJustCause = licenseMessage;
            }
            else
            {
                this._networkJustCause = "ライセンスIDが認識されません";
            }
        }
    }


    /// <summary>
    /// オンラインライセンスでのライセンス認証作業
    /// </summary>
    /// <param name="activatePointType">アクティベート確認を行うタイミング区分</param>
    private void TryActivateOfOnline(ActivatePointTypes activatePointType)
    {
        // A wait cursor covers the whole online exchange, including the lock wait, and is restored
        // at the end. Nothing else happens when the key failed its format check in LoadData.
        Cursor previousCursor = Mouse.OverrideCursor;
        Mouse.OverrideCursor = Cursors.Wait;

        if (this._isProductKey)
        {
            // If the lock is not obtained, for example because the user declined to retry, the
            // method ends unlicensed with no cause set.
            if (this.LockLicenseProcess())
            {
                // アクティベート
                string licenseActivateionCode = this.ReadActivateionCode();
                // The activation code saved from the last success goes with the request. The code
                // in args.ActivateCode after the call is compared with it below.
                ProductManageArgs args = new(this.ServerRootDir, this._productKey, this.AppNumberOfUniversal, this._onlineLicenseAppVersion, "", "", this._installCode, licenseActivateionCode);
                args.ProxyOption = this._proxyOptionAgrs;

                ProductManage prodMa = new();
                // The second argument is 1 for a startup check and 0 for a check after saving; the
                // third is always 1.
                prodMa.TryActivate(args, (activatePointType == ActivatePointTypes.起動時) ? 1 : 0, 1);

                this._edition = prodMa.Edition;
                this._networkJustCauseType = prodMa.JustCauseType;
                this._networkJustCause = prodMa.JustCause;

                // Communication and Ignore both mean no usable server answer. Any other cause type
                // is a real reply, so its contract days are stored and any disorder state is
                // cleared.
                if (this._networkJustCauseType != ProductManage.JustCauseTypes.Communication &&
                    this._networkJustCauseType != ProductManage.JustCauseTypes.Ignore)
                {
                    this._contractRemainderDays = prodMa.DaysLeftOfContract;

                    SaveContractRemainderDays(this._contractRemainderDays);
                    ClearServerConnectionDisorderValues();

                    if (prodMa.IsActivate)
                    {
                        this._isLicense = true;

                        // The registry is written only when the returned code differs from the
                        // stored one.
                        if (licenseActivateionCode != args.ActivateCode)
                        {
                            SaveActivateionCode(args.ActivateCode);
                        }
                    }
                }
                else
                {
                    // 通信エラーで取得できていない => 前回保存した情報を使用する
                    if (!this.IsTrialUser && !this.IsNoLimitTrialUser)
                    {
                        //オンライン時：認証済み、サーバー接続障害モード
                        //オンライン時：認証済み、ライセンスは認証されましたと見なし、通常使用を可能にする処置

                        this._contractRemainderDays = ReadContractRemainderDays();

                        // The offline fallback applies to paid keys only; trial keys stay
                        // unlicensed without the server. Under a subscription, a saved negative
                        // day count is reported as TermExpire. A missing saved value reads as 0
                        // and does not trigger this.
                        if ((this.ContractType == ContractTypes.サブスクリプション契約) && (this._contractRemainderDays < 0))
                        {
                            // サブスクリプション契約モードで正常な認証処理が出来なかったときかつ契約残り日数が現在の日付を越えたとき
                            // 契約終了期限切れ
                            this._networkJustCauseType = ProductManage.JustCauseTypes.TermExpire;
                            this._networkJustCause = ProductManage.GetErrorMessage(this._networkJustCauseType);
                        }
                        else
                        {
                            // A Communication-type failure never enters disorder mode and stays
                            // unlicensed; only Ignore starts or continues it.
                            if (this._networkJustCauseType == ProductManage.JustCauseTypes.Ignore)
                            {
                                // サーバー接続障害モードは最大12時間までライセンス認証を無視するモード
                                if (!this._isServerConnectionDisorderMode)
                                {
                                    // The end time is fetched or created once per instance. A
                                    // stored end from an earlier run is reused, so restarting the
                                    // program does not reset the 12-hour window.
                                    this._serverConnectionDisorderEndTime = this.CreateServerConnectionDisorderEndTime();
                                    this._isServerConnectionDisorderMode = true;
                                }

                                // Order matters: the previous progress time is read before the new
                                // one is saved, and the remainder is measured from that previous
                                // time. A clock set back before the last run therefore yields zero
                                // minutes.
                                DateTime prevTime = this.ReadServerConnectionDisorderProgressTime();
                                this.SaveServerConnectionDisorderNewProgressTime();
                                this._serverConnectionDisorderUpMinutes = this.GetServerConnectionDisorderUpMinutes(prevTime, this._serverConnectionDisorderEndTime);

                                // Example: with the end at 20:00 and the time now 18:30, 90
                                // minutes remain and the license is granted. Once now passes 20:00
                                // the result is 0 and the license is refused.
                                if (this._serverConnectionDisorderUpMinutes > 0)
                                {
                                    this._isLicense = true;
                                }
                            }
                        }
                    }
                }

                // Reached only after a successful lock, which keeps ReleaseMutex paired with an
                // owned mutex.
                this.UnlockLicenseProcess();
            }
        }

        Mouse.OverrideCursor = previousCursor;
    }


    /// <summary>
    /// 契約残り日数を算出する
    /// </summary>
    /// <param name="classicLicense">USB,ライセンスIDのライセンス検証クラス</param>
    /// <returns>契約残り日数</returns>
    private int GetContractRemainderDays(License classicLicense)
    {
        // A license with no time limit reports 365 days.
        int number = 365;

        var licenseState = classicLicense.GetLicenseState();
        if (!licenseState.LimitNothing)
        {
            try
            {
                // Whole days from today to the end date: an end 10 days away gives 10, an end
                // yesterday gives -1.
                number = licenseState.EndDate.Subtract(DateTime.Today).Days;
            }
            catch (Exception)
            {
                // 算出できない場合は既定値のまま
            }
        }

        return number;
    }
    #endregion

    #region ライセンス解除

    /// <summary>
    /// 解除を行います。
    /// </summary>
    public void ReleaseLicense()
    {
        // ライセンスの解除処理を実行する間だけは、
        // カルチャに依存しないようにInvariantCultureへ切り替えます。
        var currentculture = Thread.CurrentThread.CurrentCulture;
        Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;

        // オンラインライセンスの場合
        if (this._licenseType == LicenseTypes.Online)
        {
            // Only online licenses are returned to a server; for USB and license ID types this
            // method changes nothing.
            bool abort;
            do
            {
                //////////////
                //アクティベートの解除

                abort = false;

                // Each pass takes the cross-process lock. The loop repeats only when a release
                // failed with a communication-type cause and the user chose to retry.
                if (this.LockLicenseProcess())
                {
                    bool isLastProcess = false;
                    if (this._licenseProcessMutex is not null)
                    {
                        // This process closes its own marker first, so the check below finds only
                        // markers still held by other processes using the same key.
                        this._licenseProcessMutex.Close();
                        this._licenseProcessMutex.Dispose();
                        this._licenseProcessMutex = null;
                    }
                    try
                    {
                        // Mutex.OpenExisting throws when the named mutex no longer exists. That
                        // marks this process as the last one, and only the last one contacts the
                        // server.
                        _ = Mutex.OpenExisting(this._licenseProcessMutexName);
                    }
                    catch (Exception)
                    {
                        isLastProcess = true;
                    }

                    // If other processes remain, the license was not valid, or the key is invalid,
                    // the server is skipped. The loop still ends and the license flag is still
                    // cleared.
                    if ((this._isProductKey == true && this._isLicense == true) && isLastProcess)
                    {
                        // In disorder mode nothing is sent to the server; only the progress time
                        // is saved, so the next run measures from this moment.
                        if (this._isServerConnectionDisorderMode)
                        {
                            // サーバー接続障害モード中はライセンスサーバーとの接続を行わないため、
                            // 使用時間を計測する基準日時のみ更新する
                            this.SaveServerConnectionDisorderNewProgressTime();
                        }
                        else
                        {
                            // アクティベートコードを読み込む
                            string licenseActivateionCode = this.ReadActivateionCode();

                            // Onlineライセンスのライセンスを返却
                            ProductManageArgs args = new(this.ServerRootDir, this._productKey, this.AppNumberOfUniversal, this._onlineLicenseAppVersion, "", "", this._installCode, licenseActivateionCode);
                            args.ProxyOption = this._proxyOptionAgrs;


                            ProductManage prodMa = new();
                            prodMa.Release(args);

                            this._networkJustCauseType = prodMa.JustCauseType;
                            this._networkJustCause = prodMa.JustCause;
                            // On a real reply the saved activation code is deleted by saving an
                            // empty string, and the contract days are stored. Communication-type
                            // failures set abort so the user can retry.
                            if (this._networkJustCauseType != ProductManage.JustCauseTypes.Communication &&
                                this._networkJustCauseType != ProductManage.JustCauseTypes.Ignore)
                            {
                                this._contractRemainderDays = prodMa.DaysLeftOfContract;

                                // 初期化
                                this.SaveActivateionCode("");

                                this.SaveContractRemainderDays(this._contractRemainderDays);
                                this.ClearServerConnectionDisorderValues();
                            }
                            else
                            {
                                // 通信エラーで解除できなかったので再試行を確認する
                                abort = true;
                            }

                        }
                    }

                    this.UnlockLicenseProcess();
                }

                // Declining the retry leaves the loop without the server having recorded the
                // release.
                if (abort)
                {
                    // ループ処理
                    if (!(this.ShowMessageNonRelease()))
                    {
                        break;
                    }
                }
            }
            while (abort);

            // The lock mutex handle has stayed open since LockLicenseProcess and is closed only
            // here. A later lock attempt would create it again.
            if (this._licenseLockMutex is not null)
            {
                this._licenseLockMutex.Close();
                this._licenseLockMutex.Dispose();
                this._licenseLockMutex = null;
            }

            // Cleared even when the release never reached the server.
            this._isLicense = false;
        }

        Thread.CurrentThread.CurrentCulture = currentculture;
    }

    #endregion
    #endregion

    #region ActivateReleaseManager

    /// <summary>
    /// ライセンス認証をロックします
    /// </summary>
    /// <returns>ライセンス認証ロックが完了したらtrue</returns>
    private bool LockLicenseProcess()
    {
        bool isLock = false;

        if (this._isProductKey)
        {
            // The named mutex is created once, not initially owned, and kept afterwards. A
            // creation error leaves it null, so the lock fails.
            if (this._licenseLockMutex is null)
            {
                try
                {
                    this._licenseLockMutex = new Mutex(false, this._licenseLockMutexName);
                }
                catch (Exception)
                {
                }
            }
            if (this._licenseLockMutex is not null)
            {
                do
                {
                    // Waits up to 30 seconds per attempt. On timeout the user is asked whether to
                    // retry, and No ends the loop with no lock held.
                    if (this._licenseLockMutex.WaitOne(30000, false))
                    {
                        isLock = true;
                        break;
                    }

                    if (MessageBox.Show("他のプロセスがライセンス認証中です。リトライしますか?", this.RegProgramName, MessageBoxButton.YesNo, MessageBoxImage.Exclamation) != MessageBoxResult.Yes)
                    {
                        break;
                    }

                } while (true);
            }
        }

        // After locking, the process creates its marker mutex once. If another process created it
        // first, the constructor opens the existing one, so all processes share one named object;
        // ReleaseLicense checks it to find the last process.
        if (isLock && this._licenseProcessMutex is null)
        {
            this._licenseProcessMutex = new Mutex(false, this._licenseProcessMutexName);
        }

        return isLock;
    }


    /// <summary>
    /// ライセンス認証をアンロックします
    /// </summary>
    private void UnlockLicenseProcess()
    {
        if (this._isProductKey)
        {
            if (this._licenseLockMutex is not null)
            {
                // Valid only after LockLicenseProcess returned true, because ReleaseMutex requires
                // the calling thread to own the mutex.
                this._licenseLockMutex.ReleaseMutex();
            }
        }
    }


    /// <summary>
    /// 認証によって得られたアクティベートコードを保管します。
    /// 空文字の場合は保管しているアクティベートコードを削除します。
    /// </summary>
    /// <param name="activateionCode">アクティベートコード</param>
    private void SaveActivateionCode(string activateionCode)
    {
        if (this._isProductKey)
        {
            // An empty code deletes the stored value; ReleaseLicense uses this to forget the
            // activation.
            if (activateionCode.Length == 0)
            {
                DeleteRegValue(Registry.CurrentUser, this._licenseActivateRegKeyPath, DspLicenseManager._activateionCodeRegValueName);
            }
            else
            {
                UpdateRegStringValue(Registry.CurrentUser, this._licenseActivateRegKeyPath, DspLicenseManager._activateionCodeRegValueName, activateionCode);
            }
        }
    }

    /// <summary>
    /// 確認によって得られた情報の内の契約残り日数を保管します。
    /// 保管を行う理由はサーバー接続障害等でエラーになった場合に契約残り日数を用いて判定するためです。
    /// </summary>
    /// <param name="contractRemainderDays">契約残り日数</param>
    private void SaveContractRemainderDays(int contractRemainderDays)
    {
        if (this._isProductKey)
        {
            // Stored as a registry integer, so negative days survive for the subscription expiry
            // check in TryActivateOfOnline.
            UpdateRegIntegerValue(Registry.CurrentUser, this._licenseActivateRegKeyPath, DspLicenseManager._contractRemainderDaysRegValueName, contractRemainderDays);
        }
    }

    /// <summary>
    /// 確認によって得られた情報の１つであるアクティベートコードを取得します。
    /// </summary>
    /// <returns>アクティベートコード</returns>
    private string ReadActivateionCode()
    {
        string activateionCode = "";
        if (this._isProductKey)
        {
            // A missing value yields an empty string, which TryActivateOfOnline and ReleaseLicense
            // then send as the activation code.
            activateionCode = GetRegStringValue(Registry.CurrentUser, this._licenseActivateRegKeyPath, DspLicenseManager._activateionCodeRegValueName, "");
        }
        return activateionCode;
    }

    /// <summary>
    /// 確認によって得られた情報の１つである契約残り日数を取得します。
    /// </summary>
    /// <returns>契約残り日数</returns>
    private int ReadContractRemainderDays()
    {
        // Defaults to 0 when the value is absent; 0 counts as not expired in the subscription
        // check.
        int contractRemainderDays = 0;
        if (this._isProductKey)
        {
            contractRemainderDays = GetRegIntegerValue(Registry.CurrentUser, this._licenseActivateRegKeyPath, DspLicenseManager._contractRemainderDaysRegValueName, 0);
        }
        return contractRemainderDays;
    }

    /// <summary>
    /// 認証サーバーに接続できないエラーによるサーバー接続障害モード
    /// 新しい終了時間を生成して登録
    /// </summary>
    /// <returns>新しい終了時間</returns>
    private DateTime CreateServerConnectionDisorderEndTime()
    {
        DateTime nowTime = DateTime.Now;
        DateTime resultTime = nowTime;

        if (this._isProductKey)
        {
            string endTimeString = GetRegStringValue(Registry.CurrentUser, this._licenseActivateRegKeyPath, DspLicenseManager._scdEndTimeRegValueName, null);

            if (endTimeString == null)
            {
                // Seconds are dropped before 12 hours are added: a time of 09:15:42 gives an end
                // of 21:15:00.
                resultTime = new DateTime(nowTime.Year, nowTime.Month, nowTime.Day, nowTime.Hour, nowTime.Minute, 0);
                resultTime = resultTime.AddHours(12);

                endTimeString = resultTime.ToBinary().ToString();
                UpdateRegStringValue(Registry.CurrentUser, this._licenseActivateRegKeyPath, DspLicenseManager._scdEndTimeRegValueName, endTimeString);
                // Removing the old progress time makes ReadServerConnectionDisorderProgressTime
                // fall back to now, so the new window is measured from its start.
                DeleteRegValue(Registry.CurrentUser, this._licenseActivateRegKeyPath, DspLicenseManager._scdProgressTimeRegValueName);
            }
            else
            {
                long binary = 0;
                // Unparsable stored text leaves the result at the current time. The remaining time
                // computed from it is then zero.
                if (long.TryParse(endTimeString, out binary))
                {
                    try
                    {
                        resultTime = DateTime.FromBinary(binary);
                    }
                    catch (Exception)
                    {
                    }
                }
            }
        }

        return resultTime;
    }
    #endregion

    #region 確認画面表示

    /// <summary>
    /// ライセンス認証の確認が出来なかったことを知らせる画面を表示する
    /// </summary>
    public void ShowMessageNonActivate()
    {
        string message = "";
        message += "ライセンスは認証されませんでした。";
        message += "\r\n";
        message += "終了します。";

        // The cause is appended only when an activation path set one; a failed lock or an invalid
        // key leaves it null.
        if (this._networkJustCause != null)
        {
            message += "\r\n";
            message += "\r\n";
            message += "◆原因";
            message += "\r\n";
            message += this._networkJustCause;
        }

        MessageBox.Show(message, this.RegProgramName, MessageBoxButton.OK, MessageBoxImage.Exclamation);
    }

    /// <summary>
    /// 保存の確認を行った後、ライセンス認証の確認が出来なかったことを知らせる画面を表示する
    /// </summary>
    public void ShowMessageNonActivateAfterSave()
    {
        string message = "";
        message += "保存は完了しましたが、ライセンスは認証されませんでした。";
        message += "\r\n";
        message += "終了します。";

        if (this._networkJustCause != null)
        {
            message += "\r\n";
            message += "\r\n";
            message += "◆原因";
            message += "\r\n";
            message += this._networkJustCause;
        }

        MessageBox.Show(message, this.RegProgramName, MessageBoxButton.OK, MessageBoxImage.Exclamation);
    }

    /// <summary>
    /// ライセンス認証の解除ができなかったことを知らせる画面を表示する
    /// </summary>
    /// <returns>再試行するならtrue, しないならfalseを返す</returns>
    public bool ShowMessageNonRelease()
    {
        string message = "";
        message += "ライセンス認証の解除は行えませんでした。";
        message += "\r\n";
        message += "再試行しますか?";

        if (this._networkJustCause != null)
        {
            message += "\r\n";
            message += "\r\n";
            message += "◆原因";
            message += "\r\n";
            message += this._networkJustCause;
        }

        // Any answer other than Yes means no retry and ends the ReleaseLicense loop.
        bool retry = true;
        if (MessageBox.Show(message, this.RegProgramName, MessageBoxButton.YesNo, MessageBoxImage.Exclamation) != MessageBoxResult.Yes)
        {
            retry = false;
        }

        return retry;
    }

    /// <summary>
    /// 認証サーバーへの接続が復旧して、ライセンスは認証されましたことを知らせる確認画面を表示する
    /// </summary>
    public void ShowMessageConnectionRecoveryActivate()
    {
        // This notice and the next only display text and change no state; when to show them is up
        // to the caller.
        MessageBox.Show("認証サーバーへの接続が復旧し、ライセンスは認証されました。", this.RegProgramName, MessageBoxButton.OK, MessageBoxImage.Information);
    }

    /// <summary>
    /// 認証サーバーへの接続が障害によって、通常使用可能する処置の確認画面を表示する
    /// </summary>
    public void ShowMessageConnectionDisorderStarting()
    {
        MessageBox.Show("" +
                        "認証サーバー接続障害により、ライセンスは認証されませんでした。" + "\r\n" +
                        "\r\n" +
                        "認証サーバーへの接続が復旧するまで、通常使用可能にします。"
                        , this.RegProgramName, MessageBoxButton.OK, MessageBoxImage.Warning);
    }
    #endregion

    #region 情報表示

    /// <summary>
    /// ライセンスの方式を文字列に変換して取得
    /// </summary>
    /// <returns>文字列</returns>
    public string GetLicenseTypeText()
    {
        string result = "不明";
        switch (this.LicenseType)
        {
            case LicenseTypes.Online:
                result = "オンライン";
                break;
            case LicenseTypes.USB:
                result = "USB";
                // The in-company label is possible only while a successful USB check's object is
                // still held. After a failure or Dispose the text is plain USB.
                if (this._classicLicense is not null && this._classicLicense.ProductID == this.AppNumberOfInCompany)
                {
                    result += " (社内版)";
                }
                break;
            case LicenseTypes.LicenseID:
                result = "ライセンスID";
                break;
        }
        return result;
    }


    /// <summary>
    /// ライセンス状態を文字列に変換して取得
    /// </summary>
    /// <returns>文字列</returns>
    public string GetLicenseStatusText()
    {
        // ライセンス状態の取得中はカルチャに依存しないようにInvariantCultureへ切り替える
        var currentculture = Thread.CurrentThread.CurrentCulture;
        // Under the invariant culture, the '/' in the date format prints as a slash whatever the
        // user's date separator is.
        Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;

        string result = "無効";
        switch (this.LicenseType)
        {
            case LicenseTypes.Online:
                if (this.IsLicense)
                {
                    if (this.IsServerConnectionDisorderMode)
                    {
                        // Disorder mode is labelled provisional so it can be told apart from a
                        // server-confirmed license.
                        result = "有効 (仮認証)";
                    }
                    else
                    {
                        result = "有効";
                    }
                }
                break;
            case LicenseTypes.USB:
                if (this.IsLicense && this._classicLicense is not null)
                {
                    LicenseState licenseState = this._classicLicense.GetLicenseState();

                    result = "有効";
                    if (!licenseState.LimitNothing)
                    {
                        result += "  (期間: " + licenseState.StartDate.ToString("yyyy/M/d") + "～" + licenseState.EndDate.ToString("yyyy/M/d") + ")";
                    }
                }
                break;
            case LicenseTypes.LicenseID:
                if (this.IsLicense && this._classicLicense is not null)
                {
                    LicenseState licenseState = this._classicLicense.GetLicenseState();
                    result = "有効";
                    if (!licenseState.LimitNothing)
                    {
                        result += "  (期間: " + licenseState.StartDate.ToString("yyyy/M/d") + "～" + licenseState.EndDate.ToString("yyyy/M/d") + ")";
                    }
                }
                break;
            default:
                if (this.IsLicense)
                {
                    result = "有効";
                }
                break;
        }

        // カルチャ切り替え部分の後処理
        Thread.CurrentThread.CurrentCulture = currentculture;

        return result;
    }
    #endregion

    #region レジストリ関連

    /// <summary>
    /// レジストリの文字列を取得します(なければdefaultValueを返す)。
    /// </summary>
    /// <param name="parentKey">検索ベースキー (例: HKEY_CURRENT_USER / HKEY_LOCAL_MACHINE)</param>
    /// <param name="keyPath">キーパス</param>
    /// <param name="valueName">値の名前</param>
    /// <param name="defaultValue">デフォルト値</param>
    /// <returns>文字列</returns>
    public static string GetRegStringValue(RegistryKey parentKey, string keyPath, string valueName, string defaultValue)
    {
        // Never throws. It returns defaultValue on any failure, including a non-string value
        // stored under the name.
        return GetRegValue(parentKey, keyPath, valueName, defaultValue);
    }


    /// <summary>
    /// レジストリの整数を取得します(なければdefaultValueを返す)。
    /// </summary>
    /// <param name="parentKey">検索ベースキー (例: HKEY_CURRENT_USER / HKEY_LOCAL_MACHINE)</param>
    /// <param name="keyPath">キーパス</param>
    /// <param name="valueName">値の名前</param>
    /// <param name="defaultValue">デフォルト値</param>
    /// <returns>整数</returns>
    public static int GetRegIntegerValue(RegistryKey parentKey, string keyPath, string valueName, int defaultValue)
    {
        return GetRegValue(parentKey, keyPath, valueName, defaultValue);
    }


    /// <summary>
    /// レジストリの値を取得します(なければdefaultValueを返す)。
    /// </summary>
    /// <typeparam name="T">検索対象の値の型</typeparam>
    /// <param name="parentKey">検索ベースキー (例: HKEY_CURRENT_USER / HKEY_LOCAL_MACHINE)</param>
    /// <param name="keyPath">キーパス</param>
    /// <param name="valueName">値の名前</param>
    /// <param name="defaultValue">デフォルト値</param>
    /// <returns>レジストリの値</returns>
    public static T GetRegValue<T>(RegistryKey parentKey, string keyPath, string valueName, T defaultValue)
    {
        T result = defaultValue;

        RegistryKey registryKey = null;
        try
        {
            // Opened read-only. A missing key returns null and the default is kept.
            registryKey = parentKey.OpenSubKey(keyPath);

            if (registryKey is not null)
            {
                // GetValue supplies the default for a missing value. A stored value of another
                // type fails the cast, and the catch keeps the default.
                result = (T)registryKey.GetValue(valueName, defaultValue);
            }
        }
        catch
        {
            // 取得できない場合はデフォルト値を返す
        }

        if (registryKey is not null)
        {
            // Closed outside the try, so the handle is released on both success and failure.
            registryKey.Close();
        }

        return result;
    }


    /// <summary>
    /// レジストリの文字列を更新します。
    /// </summary>
    /// <param name="parentKey">検索ベースキー (例: HKEY_CURRENT_USER / HKEY_LOCAL_MACHINE)</param>
    /// <param name="keyPath">キーパス</param>
    /// <param name="valueName">値の名前</param>
    /// <param name="value">値</param>
    private void UpdateRegStringValue(RegistryKey parentKey, string keyPath, string valueName, string value)
    {
        UpdateRegValue(parentKey, keyPath, valueName, value);
    }


    /// <summary>
    /// レジストリの整数を更新します。
    /// </summary>
    /// <param name="parentKey">検索ベースキー (例: HKEY_CURRENT_USER / HKEY_LOCAL_MACHINE)</param>
    /// <param name="keyPath">キーパス</param>
    /// <param name="valueName">値の名前</param>
    /// <param name="value">値</param>
    private void UpdateRegIntegerValue(RegistryKey parentKey, string keyPath, string valueName, int value)
    {
        UpdateRegValue(parentKey, keyPath, valueName, value);
    }


    /// <summary>
    /// レジストリの値を更新します。
    /// </summary>
    /// <typeparam name="T">更新する値の型</typeparam>
    /// <param name="parentKey">検索ベースキー (例: HKEY_CURRENT_USER / HKEY_LOCAL_MACHINE)</param>
    /// <param name="keyPath">キーパス</param>
    /// <param name="valueName">値の名前</param>
    /// <param name="value">値</param>
    private void UpdateRegValue<T>(RegistryKey parentKey, string keyPath, string valueName, T value)
    {
        RegistryKey registryKey = null;
        try
        {
            // CreateSubKey opens the key for writing, or creates the whole path, so the first save
            // under a new product-key path needs no setup.
            registryKey = parentKey.CreateSubKey(keyPath);

            if (registryKey is not null)
            {
                // The registry kind follows the .NET type: a string is written as a string value,
                // an int as a DWORD.
                registryKey.SetValue(valueName, value);
            }
        }
        catch (Exception)
        {
            // 更新に失敗しても処理を続行する
        }

        if (registryKey is not null)
        {
            registryKey.Close();
        }
    }


    /// <summary>
    /// レジストリの値を削除します。
    /// </summary>
    /// <param name="parentKey">検索ベースキー (例: HKEY_CURRENT_USER / HKEY_LOCAL_MACHINE)</param>
    /// <param name="keyPath">キーパス</param>
    /// <param name="valueName">値の名前</param>
    private void DeleteRegValue(RegistryKey parentKey, string keyPath, string valueName)
    {
        RegistryKey registryKey = null;
        try
        {
            // Opened writable; a missing key simply means there is nothing to delete.
            registryKey = parentKey.OpenSubKey(keyPath, true);

            if (registryKey is not null)
            {
                // Passing false suppresses the exception for a missing value, so deleting a value
                // twice is harmless.
                registryKey.DeleteValue(valueName, false);
            }
        }
        catch (Exception)
        {
            // 削除に失敗しても処理を続行する
        }

        if (registryKey is not null)
        {
            registryKey.Close();
        }
    }

    #endregion
}
