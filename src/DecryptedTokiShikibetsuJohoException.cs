using System;

namespace Fenrobex.Tokinet.Common.TokiShikibetsuJoho
{
    /// <summary>
    /// 登記識別情報の復号化時に発生する例外
    /// </summary>
    public class DecryptedTokiShikibetsuJohoException : ApplicationException
    {
        #region コンストラクタ

        /// <summary>
        /// DecryptedTokiShikibetsuJohoExceptionクラスのインスタンスを初期化
        /// </summary>
        public DecryptedTokiShikibetsuJohoException()
            : base("登記識別情報の復号中にエラーが発生しました")
        {
        }

        #endregion
    }
}
