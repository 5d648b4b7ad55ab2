/*
 * Builds the system's RSA provider from key XML kept in a file beside the executing assembly,
 * whose name comes from the publicKeyFile resource; every call reads the file again and returns a
 * new provider.
 */
using System.Security.Cryptography;
using System;
using System.Reflection;
using System.IO;
using System.Text;

namespace Fenrobex.Tokinet.Common.TokiShikibetsuJoho
{
    /// <summary>
    /// システムで使用する公開鍵を求める機能を提供
    /// </summary>
    internal static class SystemKey
    {
        #region publicメソッド

        /// <summary>
        /// システムで使用する公開鍵を取得
        /// </summary>
        /// <returns>RSAのCryptoServiceProvider</returns>
        /// <remarks>
        /// assembly公開鍵ファイルから公開鍵情報を取得して返す。
        /// </remarks>
        public static RSACryptoServiceProvider GetRSACryptoServiceProvider()
        {
            // assemblyの公開鍵ファイルを読み込む
            string directoryInfo = Path.GetDirectoryName(new Uri(Assembly.GetExecutingAssembly().EscapedCodeBase).LocalPath);
            // The whole file is read as UTF-8 text, and FromXmlString below throws if that text is
            // not valid RSA key XML.
            StreamReader sr = new StreamReader(Path.Combine(directoryInfo, Properties.Resources.publicKeyFile), Encoding.GetEncoding("utf-8"));
            string publicKeyXml = sr.ReadToEnd();
            sr.Close();

            RSACryptoServiceProvider rsaCryptoServiceProvider = new RSACryptoServiceProvider();
            rsaCryptoServiceProvider.FromXmlString(publicKeyXml);

            return rsaCryptoServiceProvider;
        }

        #endregion
    }
}
