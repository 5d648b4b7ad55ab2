/*
 * Runs a command-line round trip. It generates a key pair protected by the first argument and
 * encrypts the second argument with the public key, as the registry side would. It then prints the
 * text and the raw bytes recovered with the private key and passphrase, and finally the result of
 * Encrypt on the same input.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace Fenrobex.Tokinet.Common.TokiShikibetsuJoho.Example
{
    /// <summary>
    /// TokiShikibetsuJohoUtilの使用例
    /// </summary>
    internal static class Program
    {
        /// <summary>
        /// 鍵ペアを生成し、公開鍵で暗号化した登記識別情報を復号して表示する
        /// </summary>
        /// <param name="args">パスフレーズと登記識別情報</param>
        /// <returns>終了コード</returns>
        private static int Main(string[] args)
        {
            // Exactly two arguments are required; with any other count, usage goes to standard
            // error and the process exits with code 1.
            if (args.Length != 2)
            {
                Console.Error.WriteLine("使い方: dotnet run --project example -- <passPhrase> <登記識別情報>");
                return 1;
            }

            string passPhrase = args[0];
            TokiShikibetsuJohoUtil.KeyPair keyPair = TokiShikibetsuJohoUtil.GenerateKeyPair(passPhrase);

            // 登記所側として、公開鍵で登記識別情報を暗号化する
            RSACryptoServiceProvider rsaCryptoServiceProvider = new RSACryptoServiceProvider();
            // The public key is base64 of UTF-8 XML, so it is decoded twice before FromXmlString
            // can load it.
            rsaCryptoServiceProvider.FromXmlString(Encoding.UTF8.GetString(Convert.FromBase64String(keyPair.publicKey)));
            // Passing false selects PKCS#1 v1.5 padding instead of OAEP, and the whole input must
            // fit in one RSA block.
            string crypted = Convert.ToBase64String(rsaCryptoServiceProvider.Encrypt(Encoding.UTF8.GetBytes(args[1]), false));

            Console.WriteLine("Decrypt: " + TokiShikibetsuJohoUtil.Decrypt(keyPair.privateKey, passPhrase, crypted));
            // BitConverter.ToString prints hyphen-separated hex, so the bytes of "AB" appear as
            // 41-42.
            Console.WriteLine("DecryptBarcodeJoho: " + BitConverter.ToString(TokiShikibetsuJohoUtil.DecryptBarcodeJoho(keyPair.privateKey, passPhrase, crypted)));
            // Encrypt takes no key, so this output is not made with keyPair's public key and
            // cannot be checked against the decryptions above.
            Console.WriteLine("Encrypt: " + TokiShikibetsuJohoUtil.Encrypt(args[1]));
            return 0;
        }
    }
}
