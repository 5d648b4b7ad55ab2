using System;

namespace Fenrobex.Tokinet.Common.TokiShikibetsuJoho
{
    /// <summary>
    /// 秘密鍵を復号化時に発生する例外
    /// </summary>
    public class DecryptedPrivateKeyException : ApplicationException
    {
        #region コンストラクタ

        /// <summary>
        /// DecryptedPrivateKeyExceptionクラスのインスタンスを初期化
        /// </summary>
        public DecryptedPrivateKeyException()
            : base("秘密鍵を復号化中にエラーが発生しました。")
        {
        }

        #endregion
    }
}
