/*
 * Creates passphrase-protected RSA key pairs, uses such a private key to decrypt
 * TokiShikibetsuJoho text and barcode payloads, and encrypts text with the key supplied by
 * SystemKey. GenerateKeyPair encrypts the RSA private key XML with Rijndael under a key derived
 * from the passphrase and a random salt, then stores salt, IV and ciphertext together as one
 * base64 blob. Decrypt and DecryptBarcodeJoho split that blob in the same order, derive the same
 * Rijndael key, rebuild the RSA key and RSA-decrypt the payload with PKCS#1 v1.5 padding. Encrypt
 * uses the SystemKey key, not a generated pair. The only state shared between calls is the two
 * size fields.
 */
using System;
using System.Security.Cryptography;
using System.IO;
using System.Text;

namespace Fenrobex.Tokinet.Common.TokiShikibetsuJoho
{
    /// <summary>
    /// 登記識別情報用のユーティリティークラス
    /// </summary>
    public class TokiShikibetsuJohoUtil
    {
        #region 構造体

        /// <summary>
        /// 公開鍵と秘密鍵の文字列の対
        /// </summary>
        public struct KeyPair
        {
            /// <summary>
            /// 暗号化された公開鍵(バイナリ列のbase64文字列)
            /// </summary>
            public string publicKey;

            /// <summary>
            /// 暗号化された秘密鍵(バイナリ列のbase64文字列)
            /// </summary>
            public string privateKey;

            /// <summary>
            /// 公開鍵/秘密鍵ペアを初期化
            /// </summary>
            /// <param name="publicKey">公開鍵</param>
            /// <param name="privateKey">秘密鍵</param>
            public KeyPair(string publicKey, string privateKey)
            {
                // GenerateKeyPair fills publicKey with base64 of the UTF-8 public key XML, with no
                // encryption applied, and fills privateKey with base64 of salt, IV and Rijndael
                // ciphertext.
                this.publicKey = publicKey;
                this.privateKey = privateKey;
            }
        }

        #endregion

        #region Saltの初期化ベクトルのサイズ定義

        /// <summary>
        /// Saltのサイズ
        /// </summary>
        private static int SALT_LENGTH = 8;

        /// <summary>
        /// 初期化ベクトルのサイズ
        /// </summary>
        private static int IV_LENGTH = 16;

        #endregion

        #region publicメソッド

        /// <summary>
        /// 登記活用情報の閲覧処理で暗号化された登記識別情報を復号化する
        /// </summary>
        /// <param name="privateKey">秘密鍵（バイナリ列のbase64文字列）</param>
        /// <param name="passPhrase">共通鍵生成のためのパスフレーズ</param>
        /// <param name="cryptedTokiShikibetsuJoho">暗号化された登記識別情報（バイナリ列のbase64文字列）</param>
        /// <returns>復号化された登記識別情報</returns>
        public static string Decrypt(string privateKey, string passPhrase, string cryptedTokiShikibetsuJoho)
        {

            // The blob layout is fixed: bytes 0–7 are the salt, bytes 8–23 the IV, and the rest is
            // ciphertext. IV_LENGTH 16 matches the 128-bit block of RijndaelManaged's default.
            byte[] saltBytes = new byte[SALT_LENGTH];
            byte[] ivBytes = new byte[IV_LENGTH];

            // 秘密鍵を分解
            byte[] cryptedPrivateKeyBytes = Convert.FromBase64String(privateKey);
            // For example, a 1,736-byte blob leaves 1,712 ciphertext bytes. Blobs under 24 bytes
            // are rejected here. Invalid base64 throws FormatException above, and that exception
            // is not mapped to this method's exceptions.
            int cryptedPrivateKeyLength = cryptedPrivateKeyBytes.Length - SALT_LENGTH - IV_LENGTH;
            if (cryptedPrivateKeyLength < 0)
            {
                // 秘密鍵の値がおかしい場合
                throw new DecryptedPrivateKeyException();
            }

            byte[] desCryptedPrivateKeyBytes = new byte[cryptedPrivateKeyLength];

            System.Array.Copy(cryptedPrivateKeyBytes, saltBytes, SALT_LENGTH);
            System.Array.Copy(cryptedPrivateKeyBytes, SALT_LENGTH, ivBytes, 0, IV_LENGTH);
            System.Array.Copy(cryptedPrivateKeyBytes, SALT_LENGTH + IV_LENGTH, desCryptedPrivateKeyBytes, 0, cryptedPrivateKeyLength);

            // 共通鍵暗号化アルゴリズムの初期化。
            RijndaelManaged rijndaelManaged = new RijndaelManaged();

            // パスフレーズから暗号化と復号に使うキーとIVを作る
            PasswordDeriveBytes passwordDeriveBytes = new PasswordDeriveBytes(passPhrase, saltBytes);
            // With default settings KeySize is 256, so 32 key bytes are derived. Only the key
            // comes from the passphrase; the IV is the one read from the blob. The same passphrase
            // and salt always give the same key, which is what lets this reverse GenerateKeyPair's
            // encryption.
            rijndaelManaged.Key = passwordDeriveBytes.GetBytes(rijndaelManaged.KeySize / 8);

            MemoryStream memStreamPrivateKey = new MemoryStream();

            // Closing the CryptoStream flushes the last block and removes its PKCS7 padding, so
            // the plaintext is complete only after Close. ToArray below still works on the closed
            // MemoryStream.
            try
            {
                // キーとIVから、復号に使うデータを生成
                CryptoStream ctStreamPrivateKeykey = new CryptoStream(memStreamPrivateKey, rijndaelManaged.CreateDecryptor(rijndaelManaged.Key, ivBytes), CryptoStreamMode.Write);

                // 暗号化された秘密鍵を復号
                ctStreamPrivateKeykey.Write(desCryptedPrivateKeyBytes, 0, cryptedPrivateKeyLength);

                // 終了処理
                ctStreamPrivateKeykey.Close();
                memStreamPrivateKey.Close();
            }
            catch (CryptographicException)
            {
                // パスワードが違う場合などは復号に失敗するがこれは想定内と扱う
                throw new DecryptedPrivateKeyException();
            }

            // xmlフォーマットの復号された秘密鍵
            string decryptedPrivateKeyXmlFormat = Encoding.UTF8.GetString(memStreamPrivateKey.ToArray());


            RSACryptoServiceProvider rsaCryptoServiceProvider = new RSACryptoServiceProvider();
            try
            {
                // The XML must contain the private parameters written by ToXmlString(true);
                // otherwise the RSA Decrypt below fails.
                rsaCryptoServiceProvider.FromXmlString(decryptedPrivateKeyXmlFormat);
            }
            catch (CryptographicException)
            {
                // パスワードが違っても稀にパディングが合って復号できてしまうので、ここも想定内と扱う
                throw new DecryptedPrivateKeyException();
            }

            // 登記識別情報をデコード
            byte[] decryptedTokiShikibetsuJohoBytes;

            try
            {
                // Passing false selects PKCS#1 v1.5 padding, the same mode Encrypt uses. A payload
                // for another key, or a corrupted one, throws CryptographicException, which is
                // reported as a payload failure rather than a key failure.
                decryptedTokiShikibetsuJohoBytes = rsaCryptoServiceProvider.Decrypt(Convert.FromBase64String(cryptedTokiShikibetsuJoho), false);
            }
            catch (CryptographicException)
            {
                throw new DecryptedTokiShikibetsuJohoException();
            }

            // The bytes are read back as UTF-8, the encoding Encrypt uses for its input.
            return Encoding.UTF8.GetString(decryptedTokiShikibetsuJohoBytes);
        }

        /// <summary>
        /// 登記識別情報の閲覧処理で暗号化されたバーコード情報を復号化する
        /// </summary>
        /// <param name="privateKey">秘密鍵（バイナリ列のbase64文字列）</param>
        /// <param name="passPhrase">共通鍵生成のためのパスフレーズ</param>
        /// <param name="cryptedBarcodeJoho">暗号化されたバーコード情報（バイナリ列のbase64文字列）</param>
        /// <returns>復号化されたバーコード情報</returns>
        public static byte[] DecryptBarcodeJoho(string privateKey, string passPhrase, string cryptedBarcodeJoho)
        {

            // Key recovery here repeats Decrypt step for step: the same blob layout, key
            // derivation and exception mapping. A change to the blob format therefore has to be
            // made in both methods and in GenerateKeyPair.
            byte[] saltBytes = new byte[SALT_LENGTH];
            byte[] ivBytes = new byte[IV_LENGTH];

            // 秘密鍵を分解
            byte[] cryptedPrivateKeyBytes = Convert.FromBase64String(privateKey);
            int cryptedPrivateKeyLength = cryptedPrivateKeyBytes.Length - SALT_LENGTH - IV_LENGTH;
            if (cryptedPrivateKeyLength < 0)
            {
                // 秘密鍵の値がおかしい場合
                throw new DecryptedPrivateKeyException();
            }

            byte[] desCryptedPrivateKeyBytes = new byte[cryptedPrivateKeyLength];

            System.Array.Copy(cryptedPrivateKeyBytes, saltBytes, SALT_LENGTH);
            System.Array.Copy(cryptedPrivateKeyBytes, SALT_LENGTH, ivBytes, 0, IV_LENGTH);
            System.Array.Copy(cryptedPrivateKeyBytes, SALT_LENGTH + IV_LENGTH, desCryptedPrivateKeyBytes, 0, cryptedPrivateKeyLength);

            // 共通鍵暗号化アルゴリズムの初期化。
            RijndaelManaged rijndaelManaged = new RijndaelManaged();

            // パスフレーズから暗号化と復号に使うキーとIVを作る
            PasswordDeriveBytes passwordDeriveBytes = new PasswordDeriveBytes(passPhrase, saltBytes);
            rijndaelManaged.Key = passwordDeriveBytes.GetBytes(rijndaelManaged.KeySize / 8);

            MemoryStream memStreamPrivateKey = new MemoryStream();

            try
            {
                // キーとIVから、復号に使うデータを生成
                CryptoStream ctStreamPrivateKeykey = new CryptoStream(memStreamPrivateKey, rijndaelManaged.CreateDecryptor(rijndaelManaged.Key, ivBytes), CryptoStreamMode.Write);

                // 暗号化された秘密鍵を復号
                ctStreamPrivateKeykey.Write(desCryptedPrivateKeyBytes, 0, cryptedPrivateKeyLength);

                // 終了処理
                ctStreamPrivateKeykey.Close();
                memStreamPrivateKey.Close();
            }
            catch (CryptographicException)
            {
                // パスワードが違う場合などは復号に失敗するがこれは想定内と扱う
                throw new DecryptedPrivateKeyException();
            }

            // xmlフォーマットの復号された秘密鍵
            string decryptedPrivateKeyXmlFormat = Encoding.UTF8.GetString(memStreamPrivateKey.ToArray());


            RSACryptoServiceProvider rsaCryptoServiceProvider = new RSACryptoServiceProvider();
            try
            {
                rsaCryptoServiceProvider.FromXmlString(decryptedPrivateKeyXmlFormat);
            }
            catch (CryptographicException)
            {
                // パスワードが違っても稀にパディングが合って復号できてしまうので、ここも想定内と扱う
                throw new DecryptedPrivateKeyException();
            }

            // バーコード情報をデコード
            byte[] decryptedBarcodeJohoBytes;

            try
            {
                // A failed barcode decryption raises the same DecryptedTokiShikibetsuJohoException
                // as Decrypt does, so the exception type does not tell the two apart.
                decryptedBarcodeJohoBytes = rsaCryptoServiceProvider.Decrypt(Convert.FromBase64String(cryptedBarcodeJoho), false);
            }
            catch (CryptographicException)
            {
                throw new DecryptedTokiShikibetsuJohoException();
            }

            // Raw bytes are returned with no text decoding, unlike Decrypt.
            return decryptedBarcodeJohoBytes;
        }

        /// <summary>
        /// 登記活用情報の登録処理で登記識別情報を暗号化する
        /// </summary>
        /// <param name="tokiShikibetsuJoho">登記識別情報</param>
        /// <returns>暗号化された登記識別情報（バイナリ列のbase64文字列）</returns>
        public static string Encrypt(string tokiShikibetsuJoho)
        {
            // システムの公開鍵を取得
            RSACryptoServiceProvider rsaCryptoServiceProvider = SystemKey.GetRSACryptoServiceProvider();

            byte[] tokiShikibetsuJohoBytes = Encoding.UTF8.GetBytes(tokiShikibetsuJoho);

            // With PKCS#1 v1.5 padding the input can be at most the modulus size minus 11 bytes,
            // for example 245 UTF-8 bytes for a 2048-bit key; longer text throws
            // CryptographicException. The padding is random, so the same text gives different
            // output on each call.
            return Convert.ToBase64String(rsaCryptoServiceProvider.Encrypt(tokiShikibetsuJohoBytes, false));
        }

        /// <summary>
        /// 暗号化に使用する公開鍵情報と秘密鍵情報のペアを生成
        /// </summary>
        /// <param name="passPhrase">共通鍵を生成するためのパスフレーズ</param>
        /// <returns>公開鍵/秘密鍵ペアのKeyPairオブジェクト</returns>
        public static KeyPair GenerateKeyPair(string passPhrase)
        {
            // A new 2048-bit pair is made on every call. Only the private half is protected by the
            // passphrase.
            RSACryptoServiceProvider rsaCryptoServiceProvider = new RSACryptoServiceProvider(2048);

            // 公開鍵問題なし
            string publicKey = Convert.ToBase64String(Encoding.UTF8.GetBytes(rsaCryptoServiceProvider.ToXmlString(false)));

            // 登記所で復号するためのパスワードを生成
            // SALTのサイズは8バイトとする
            // http://www.atmarkit.co.jp/fdotnet/dotnettips/749pwdbytes/pwdbytes.html
            byte[] saltBytes = new byte[SALT_LENGTH];

            // http://www.atmarkit.co.jp/fdotnet/securitydotnet/31pbepwd/31pbepwd_05.html
            // http://msdn.microsoft.com/ja-jp/library/system.security.cryptography.rngcryptoserviceprovider(v=VS.100).aspx
            RNGCryptoServiceProvider rngCsp = new RNGCryptoServiceProvider();
            // The random salt gives two pairs made with the same passphrase different Rijndael
            // keys. The salt is stored in the blob so that the decrypt methods can derive the key
            // again.
            rngCsp.GetBytes(saltBytes);

            // パスフレーズからキーとIVを作る
            PasswordDeriveBytes pwdBytes = new PasswordDeriveBytes(passPhrase, saltBytes);

            // 共通鍵暗号化アルゴリズムの初期化。
            RijndaelManaged rMRijndael = new RijndaelManaged();
            // The IV is random and is not derived from the passphrase, so it has to be stored with
            // the salt. Under the defaults it is 16 bytes, the size the decrypt methods read with
            // IV_LENGTH.
            rMRijndael.GenerateIV();
            rMRijndael.Key = pwdBytes.GetBytes(rMRijndael.KeySize / 8);

            MemoryStream encMemStream = new MemoryStream();

            byte[] privateKeyBytes = Encoding.UTF8.GetBytes(rsaCryptoServiceProvider.ToXmlString(true));


            // キーとIVから、暗号化データを生成
            CryptoStream encCTStream = new CryptoStream(encMemStream, rMRijndael.CreateEncryptor(rMRijndael.Key, rMRijndael.IV), CryptoStreamMode.Write);

            // 秘密鍵を暗号化
            encCTStream.Write(privateKeyBytes, 0, privateKeyBytes.Length);

            // Closing the CryptoStream writes the final padded block; reading encMemStream before
            // this would lose that block.
            encCTStream.Close();
            encMemStream.Close();

            // 暗号化された秘密鍵
            byte[] cryptedPrivateKeyBytes = encMemStream.ToArray();

            // 暗号、復号しないと分からない分にするためにSALT(8バイト)と初期化ベクトル（16バイト固定）を暗号化権Byte配列に付加
            byte[] privateKeyJoho = new byte[saltBytes.Length + rMRijndael.IV.Length + cryptedPrivateKeyBytes.Length];
            System.Array.Copy(saltBytes, privateKeyJoho, saltBytes.Length);
            System.Array.Copy(rMRijndael.IV, 0, privateKeyJoho, saltBytes.Length, rMRijndael.IV.Length);
            // Example: a 1,700-byte private key XML pads to 1,712 ciphertext bytes, so the blob is
            // 8 + 16 + 1,712 = 1,736 bytes. This is the same order in which Decrypt splits it.
            System.Array.Copy(cryptedPrivateKeyBytes, 0, privateKeyJoho, saltBytes.Length + rMRijndael.IV.Length, cryptedPrivateKeyBytes.Length);

            // 復号を可能とするために、indexファイルの一部として登記所に提出する
            string privateKey = Convert.ToBase64String(privateKeyJoho);

            return new KeyPair(publicKey, privateKey);
        }

        #endregion
    }
}
