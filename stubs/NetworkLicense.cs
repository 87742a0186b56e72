// スタンドイン: メーカーのライブラリ Belnedex.NetworkLicense (オンライン認証) の代わり。
// DspLicenseManager が呼ぶメンバーだけを持ちます。ライセンスサーバーは入手できないため、認証と解除は常に拒否します。
// プロダクトキーの書式 (このスタンドインのもの): '-' で区切った3つ以上のブロック。
// 2番目のブロックは7文字以上で3文字目がエディション番号の数字、3番目のブロックは6桁のユーザー番号です。
using System;

namespace Belnedex.NetworkLicense
{
    /// <summary>
    /// オンラインライセンスの認証・解除
    /// </summary>
    public class ProductManage
    {
        /// <summary>
        /// 認証確認時のエラー要因
        /// </summary>
        public enum JustCauseTypes
        {
            None,
            Communication,
            Ignore,
            ValidationFail,
            TermExpire,
        }

        /// <summary>
        /// 認証されたか
        /// </summary>
        public bool IsActivate { get; private set; }

        /// <summary>
        /// エディション番号
        /// </summary>
        public int Edition { get; private set; } = -1;

        /// <summary>
        /// 契約残り日数
        /// </summary>
        public int DaysLeftOfContract { get; private set; } = -1;

        /// <summary>
        /// エラー要因
        /// </summary>
        public JustCauseTypes JustCauseType { get; private set; }

        /// <summary>
        /// エラー要因の詳細
        /// </summary>
        public string JustCause { get; private set; }

        /// <summary>
        /// プロダクトキーの書式が正しいか
        /// </summary>
        /// <param name="productKey">プロダクトキー</param>
        public static bool IsProductKeyValid(string productKey)
        {
            string[] blocks = productKey.Split('-');
            return blocks.Length >= 3
                && blocks[1].Length >= 7 && ProductManage.IsDigits(blocks[1].Substring(2, 1))
                && blocks[2].Length == 6 && ProductManage.IsDigits(blocks[2]);
        }

        /// <summary>
        /// プロダクトキーからユーザー番号を取得します。
        /// </summary>
        /// <param name="productKey">プロダクトキー</param>
        /// <returns>ユーザー番号 (書式が正しくない場合は0)</returns>
        public static int GetUserNumber(string productKey)
        {
            int userNumber = 0;
            if (ProductManage.IsProductKeyValid(productKey))
            {
                userNumber = int.Parse(productKey.Split('-')[2]);
            }
            return userNumber;
        }

        /// <summary>
        /// エラー要因を説明する文字列を取得します。
        /// </summary>
        public static string GetErrorMessage(JustCauseTypes justCauseType)
        {
            string message = "";
            switch (justCauseType)
            {
                case JustCauseTypes.Communication:
                    message = "認証サーバーに接続できません。";
                    break;
                case JustCauseTypes.Ignore:
                    message = "認証サーバーの障害により認証を確認できません。";
                    break;
                case JustCauseTypes.ValidationFail:
                    message = "ライセンスは認証されませんでした。";
                    break;
                case JustCauseTypes.TermExpire:
                    message = "契約期間が終了しています。";
                    break;
            }
            return message;
        }

        /// <summary>
        /// 認証を行います。ライセンスサーバーは無いため常に拒否します。
        /// </summary>
        public void TryActivate(ProductManageArgs args, int startUp, int retry)
        {
            this.Refuse();
        }

        /// <summary>
        /// 認証の解除を行います。ライセンスサーバーは無いため常に拒否します。
        /// </summary>
        public void Release(ProductManageArgs args)
        {
            this.Refuse();
        }

        private void Refuse()
        {
            this.IsActivate = false;
            this.JustCauseType = JustCauseTypes.ValidationFail;
            this.JustCause = ProductManage.GetErrorMessage(this.JustCauseType);
        }

        private static bool IsDigits(string text)
        {
            foreach (char c in text)
            {
                if (c < '0' || c > '9')
                {
                    return false;
                }
            }
            return true;
        }
    }

    /// <summary>
    /// 認証・解除でサーバーへ送る情報
    /// </summary>
    public class ProductManageArgs
    {
        public ProductManageArgs(string serverRootDir, string productKey, int appNumber, Version appVersion, string companyName, string userName, string installCode, string activateCode)
        {
            this.ActivateCode = activateCode;
        }

        /// <summary>
        /// アクティベートコード (サーバーが新しいコードを返すと置き換わる)
        /// </summary>
        public string ActivateCode { get; set; }

        /// <summary>
        /// プロキシ設定
        /// </summary>
        public ProxyOptionAgrs ProxyOption { get; set; }

        /// <summary>
        /// プロキシ設定
        /// </summary>
        public class ProxyOptionAgrs
        {
            public bool ProxyUse { get; set; }

            public bool ProxyFromSystemProperty { get; set; }

            public string ProxyAddress { get; set; }

            public string ProxyUserID { get; set; }

            public string ProxyUserPassWord { get; set; }
        }
    }
}
