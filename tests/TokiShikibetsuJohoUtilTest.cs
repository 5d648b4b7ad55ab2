/*
 * Checks TokiShikibetsuJohoUtil through round trips. Keys from GenerateKeyPair go to
 * EncryptWithPublicKey, which encrypts as a caller would, and Decrypt or DecryptBarcodeJoho must
 * return the original input. Encrypt's output must decrypt with the fixed private key and
 * passphrase constants. Bad keys, passphrases or data must raise specific exceptions. The tests
 * share only those two constants, and the round-trip tests generate fresh keys on each run.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using Xunit;

namespace Fenrobex.Tokinet.Common.TokiShikibetsuJoho.Tests
{
    /// <summary>
    /// TokiShikibetsuJohoUtilのテスト
    /// </summary>
    public class TokiShikibetsuJohoUtilTest
    {
        #region テストデータ

        /// <summary>
        /// 代替のシステム公開鍵(publicKey.xml)と対になる秘密鍵(GenerateKeyPairの戻り値のまま)
        /// </summary>
        private const string STAND_IN_PRIVATE_KEY = "Fp0xlBEOTokypejAVkfd08HKcoPjoN913fDpCtO6SMpicS3J/9B/KPM+dGx8GsAj0zOeK/SoFEbJDknJ2kLx3ATDdNj2sSsMGc7y3vcSeK3Xb1EXNOyHRuDLRvJ7w9qx6n1VVGQZSamZ5KbUVluJ4kbWqG/vxLMHsjcvzBAJ98tEIkDIX/2HSTLbPFsVPeeIPn6cnxboqgnvrK598+unOd3PefLi1f1p284gTVBsPE8ia/GIgAf+2BDNIYSZ8Tth6uFH8yYtRpiC6KWlbdWUGvTY2XD5NZ1uhA31aQudRAguaKtVUdq+vV1mGu5JsfYTZTFzYkBUWTDJ3pSKHa/59vlF9GUqN3IHV57EMcEijRbiHiEA4a6AmGHyZldi1EdM3+b8k+LJH7oVqko87stpmJmVvjYZmsDtN/7YZ1JymnI1CMzmknRBzk2EQerzRBYtpfTHfWRdziSdHd0Nj0w0p73sv/TBvSyxTEWivoqWgc79OvIPlk+If+kEoxDOrUprzQ1eTAQ5hvUmpk5HHwwvxbJ99rGkwODrA9TmoJeufkyMJKKYphAJBr3IKd51C2WKH9t30nb5PGUATj5rFch6JRksonks2VSvyTQsuJscOtGt0NAuZJW8aSWHSSUBdLXxbniI8pPU3tD0kEnD+YjMe4EJBQxi6UhfvJXYJBnsEAPB9HldSj6BS6juX2fJNGvWP/C6EMVs8nlUxj8vgRhliS72BEUjTSP0EgHV69Rs8EJTA04ZdciRJWgA0nZEKgQ8/XVq/HdUFPb2ZFXgGVqibkUFvuduBx0XJ+D0WJuJzF1ttekEp5qFfKUJ6CSv2wLWbWJtpxIkSZjBgMJdq9o6mB2ZvHfSb7jj0cP1mEYFenFBJfmm33bK11yNHmyUvVXWPeF+921h/mmGrS5dgCUilMYtM4HQNpEDncwOZsYHBd/pplOSub4CFWEvEkKx5f7w2SemQTAqGndydkw5ulBp5qUOL40PDDoVy1y3xdKoKp0GHr+/8gscWWQlccyvkuS3ReLoxmG9gPhgbAQwOi0K+fLLsviiaaWKOEIEq1cpXoegOco6ZFnYFNccDhLIQeG2yrm1IXub3ym0b+TMzksngdx1q8aKMw+X5fxJ/73XHNSY+wXr2YArpApVBmqUg1Hfr80JoTwFF4KjBlGQMkbUiZM4M2rGNgc7Li6v9NG6JrUdDLJhChBJ0lLhoC1wJNpYiWgEgE01fNucfPhtsgBSYb7rrqvjzOl1G0JwREvDfBpjOBMLkEiawcpt/9Cb7GAr3iN2vaJJHr5D6uOwanGYypKDZpJp7yCnHIlgx+vSjJGsBmM7daZgsdUTmVgyMvpxzvqONOLgPFLwK/fxHSPBnv1/L6IdH5L4BSs2zolv305VEGbHAb2isGMru/8itJvQV75ar8minnDTVRF3e1PQjGV6FpK7MHD73GmEyt+tdXKB84mFTQDu6if+vIw3oU0g5Zuik1XkowcbF3rdXl4QYJv0t/tMGrnayAb4hyl/k0LgJ8loamTI0bQ2odmn+PyXxnfhZ66xp/7feFU8N0z2yMVBcQ/S1M8Ncez7GvxcO2Lus6Q6Extk6bdakt9Ws4v8XbgUaHqy78osg+0JTaKheYpMyRvJb/s1HQnFdYs3miuVBr74cVnUyjxNJyXMVRwishF1vZP5BZGRgJe11D2vAfJwSpRhGDCN1QIuGd077nNXOWUb2ZIlgGp3c5fsAU0k6dSUUez+m7ATNNswMuTlfC6XIfQoCH6bTfJOSYQkPxq2iUeABPVcPWnVjKdhekEXQls8Axea5ndSmbilmz9FNrPZmEo0YK0rAljEBAqOVf1Ym5fiQkynkPpXD0B/QEGv/5lmlh2ePnE5eYlneJy3lzsraHR/412Dal8uQZS8UbwrMArgzJG8GR5D2Mw4SIXzGOYJScRZXvSnBsm0IdT/K/F0J45sr50jdTvHwhrjyERaSWd0CdDuZ09zH27QmXfvlR/5D4YC7KrpqNKKPveDroEoB2fSGPcGzbpvlcMgpIZ+K6dAvtct/xNLo4eoCOb1nGLt1FpIQJf451drzKInCGXSVGO52/8DUUlV5wYLn+MAVDPrJusqQc3P5X5bXwb1onakMZLpPGg5XYP4cgHTq9txE5vVFw+8u8s6x7Qvhkp2wYhBLFUaptuOpoxiElJ6o4bx/Sq50MmJ1gpm7olBaDsvcNXgKpOJdHAxinWjANhbUbie/cRq0Q4B6KLbHoitSd2UhWFacclOJ0DZ47a0oc/2RRJ1Nxer";

        /// <summary>
        /// STAND_IN_PRIVATE_KEYのパスフレーズ
        /// </summary>
        private const string STAND_IN_PASS_PHRASE = "shikibetsu-test";

        #endregion

        #region テスト

        /// <summary>
        /// 生成した公開鍵で暗号化した登記識別情報を秘密鍵とパスフレーズで復号できる
        /// </summary>
        [Fact]
        public void DecryptReturnsTextEncryptedWithGeneratedPublicKey()
        {
            TokiShikibetsuJohoUtil.KeyPair keyPair = TokiShikibetsuJohoUtil.GenerateKeyPair("パスフレーズ");
            // Both the passphrase and the text contain non-ASCII characters, so the round trip
            // also checks that UTF-8 encoding matches on both sides.
            string crypted = EncryptWithPublicKey(keyPair.publicKey, Encoding.UTF8.GetBytes("ABC123-登記識別情報"));

            Assert.Equal("ABC123-登記識別情報", TokiShikibetsuJohoUtil.Decrypt(keyPair.privateKey, "パスフレーズ", crypted));
        }

        /// <summary>
        /// 生成した公開鍵で暗号化したバーコード情報をバイト列のまま復号できる
        /// </summary>
        [Fact]
        public void DecryptBarcodeJohoReturnsBytesEncryptedWithGeneratedPublicKey()
        {
            // 0x00, 0xFF and 0x80 cannot survive a UTF-8 text round trip, so an exact byte match
            // shows that DecryptBarcodeJoho returns the decrypted bytes without converting them to
            // a string.
            byte[] barcodeJoho = { 0x00, 0xFF, 0x80, 0x1B, 0x7F };
            TokiShikibetsuJohoUtil.KeyPair keyPair = TokiShikibetsuJohoUtil.GenerateKeyPair("pass");

            Assert.Equal(barcodeJoho, TokiShikibetsuJohoUtil.DecryptBarcodeJoho(keyPair.privateKey, "pass", EncryptWithPublicKey(keyPair.publicKey, barcodeJoho)));
        }

        /// <summary>
        /// システム公開鍵で暗号化した登記識別情報を対になる秘密鍵で復号できる
        /// </summary>
        [Fact]
        public void EncryptUsesSystemPublicKey()
        {
            // Encrypt is given no key, so this passes only if its built-in public key pairs with
            // STAND_IN_PRIVATE_KEY under STAND_IN_PASS_PHRASE.
            string crypted = TokiShikibetsuJohoUtil.Encrypt("XYZ789-登記識別情報");

            Assert.Equal("XYZ789-登記識別情報", TokiShikibetsuJohoUtil.Decrypt(STAND_IN_PRIVATE_KEY, STAND_IN_PASS_PHRASE, crypted));
        }

        /// <summary>
        /// 秘密鍵が短い、パスフレーズが違う（パディングが合う場合も）、復号できないデータの各場合に決められた例外を投げる
        /// </summary>
        [Fact]
        public void DecryptThrowsOnBadPrivateKeyPassPhraseOrData()
        {
            // Both method groups convert to a delegate returning object because string and byte[]
            // are reference types, so one loop runs the same failure checks on each method.
            Func<string, string, string, object>[] decrypts =
            {
                TokiShikibetsuJohoUtil.Decrypt,
                TokiShikibetsuJohoUtil.DecryptBarcodeJoho,
            };
            // This is well-formed base64 of 256 bytes, so any failure comes from decryption rather
            // than from base64 parsing.
            string undecryptable = Convert.ToBase64String(new byte[256]);
            foreach (Func<string, string, string, object> decrypt in decrypts)
            {
                // All key checks use data that cannot be decrypted, so they pass only if the key
                // error is raised before the data step; a 23-byte key must be rejected at that
                // stage.
                Assert.Throws<DecryptedPrivateKeyException>(() => decrypt(Convert.ToBase64String(new byte[23]), STAND_IN_PASS_PHRASE, undecryptable));
                Assert.Throws<DecryptedPrivateKeyException>(() => decrypt(STAND_IN_PRIVATE_KEY, "wrong-passphrase", undecryptable));
                // 違うパスフレーズでも秘密鍵のパディングがたまたま合う場合
                Assert.Throws<DecryptedPrivateKeyException>(() => decrypt(STAND_IN_PRIVATE_KEY, "wrong516", undecryptable));
                // Only with the correct key and passphrase does the failure move to the data step
                // and turn into the other exception type.
                Assert.Throws<DecryptedTokiShikibetsuJohoException>(() => decrypt(STAND_IN_PRIVATE_KEY, STAND_IN_PASS_PHRASE, undecryptable));
            }
        }

        #endregion

        #region privateメソッド

        /// <summary>
        /// 呼び出し側として、GenerateKeyPairが返した公開鍵でデータを暗号化する
        /// </summary>
        /// <param name="publicKey">公開鍵（XMLのbase64文字列）</param>
        /// <param name="data">暗号化するデータ</param>
        /// <returns>暗号化されたデータ（base64文字列）</returns>
        private static string EncryptWithPublicKey(string publicKey, byte[] data)
        {
            // Performs the same base64, then UTF-8, then XML decoding of the public key that
            // Program uses before encrypting.
            RSACryptoServiceProvider rsaCryptoServiceProvider = new RSACryptoServiceProvider();
            rsaCryptoServiceProvider.FromXmlString(Encoding.UTF8.GetString(Convert.FromBase64String(publicKey)));

            // Encrypting with false, and so with PKCS#1 v1.5 padding, means the round-trip tests
            // require Decrypt to accept that padding; the base64 result is passed unchanged as
            // crypted.
            return Convert.ToBase64String(rsaCryptoServiceProvider.Encrypt(data, false));
        }

        #endregion
    }
}
