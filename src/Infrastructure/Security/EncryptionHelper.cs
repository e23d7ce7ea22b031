/*
 * Encrypts and decrypts credential strings in several formats. Encrypt always writes a prefixed
 * DPAPI blob bound to the current Windows user. Decrypt reads that blob, or sends unprefixed input
 * to an older AES path whose key and IV come from PBKDF2 over constant inputs. encrypt2 and
 * decrypt2 write and read the OpenSSL salted layout, using getOpenSSLKey, which hands back key and
 * IV through two thread-static fields that each caller reads right after the call. The password
 * overload of Decrypt derives key and IV through GenerateKIV, and EncryptSimple only
 * Base64-encodes ASCII bytes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace ZalreLia.Infrastructure.Security
{
    /// <summary>
    /// 認証情報の暗号化・復号化を行うヘルパークラス
    /// 記録可: 暗号化方式の分類。記録禁止: 暗号化鍵、初期化ベクトル、認証トークン。
    /// </summary>
    public class EncryptionHelper
    {
        /// <summary>
        /// v2(DPAPI) 暗号化形式の識別プレフィックス
        /// </summary>
        private const string DpapiPrefix = "dpapi:v1:";

        /// <summary>
        /// v1(固定salt + PBKDF2) で使用していた反復回数 (1000 回)。秘密鍵を保護する強度としては弱い。
        /// 後方互換のための復号パス (DecryptLegacy) でのみ使用する。
        /// </summary>
        private const int LegacyPbkdf2Iterations = 1000;

        /// <summary>
        /// v1(固定salt + PBKDF2) 用の salt 値。
        /// </summary>
        private static readonly byte[] LegacySalt =
        [
            0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
            0x00, 0x00, 0x00, 0x00,
        ];

        /// <summary>
        /// These fields carry key and IV out of getOpenSSLKey; ThreadStatic gives each thread its
        /// own pair, so a derivation on one thread cannot overwrite values another thread is about
        /// to read.
        /// </summary>
        [ThreadStatic]
        private static byte[]? _baKey;
        [ThreadStatic]
        private static byte[]? _baIv;

        /// <summary>
        /// 平文の文字列をDPAPI (CurrentUser スコープ) で暗号化します。
        /// データは現在のWindowsアカウントにバインドされるため、アカウント認証情報と同等以上の保護となる。
        /// 戻り値は <c>dpapi:v1:&lt;Base64&gt;</c> 形式 (記録可: 形式プレフィックス)。
        /// 記録禁止: 平文・暗号化後のトークン値・DPAPI 保護された秘密鍵素材。
        /// </summary>
        /// <param name="clearText">平文のトークン文字列</param>
        /// <returns>プレフィックス付きの暗号化文字列。null/空文字は空文字列として暗号化する。</returns>
        public static string Encrypt(string clearText)
        {
            // Null is mapped to "" so that UTF8.GetBytes receives a string rather than null.
            clearText = string.IsNullOrEmpty(clearText) ? "" : clearText;

            byte[] dataToEncrypt = Encoding.UTF8.GetBytes(clearText);
            // No optional entropy is passed, so Unprotect in Decrypt must also pass null;
            // CurrentUser scope ties the blob to this Windows user profile.
            byte[] encrypted = ProtectedData.Protect(dataToEncrypt, null, DataProtectionScope.CurrentUser);
            // Decrypt uses this prefix to choose the DPAPI path; a value without it would be sent
            // to the legacy decoder.
            return DpapiPrefix + Convert.ToBase64String(encrypted);
        }

        /// <summary>
        /// 暗号化された文字列を復号化する。<c>dpapi:v1:</c> 形式は DPAPI で復号し、
        /// 旧形式 (v1 = 固定salt + PBKDF2 1000反復) は後方互換のため既存の実装で復号する。
        /// 記録禁止: 平文トークン・復号後の認証用文字列・DPAPI 復号後の素材。
        /// </summary>
        /// <param name="cipherText">暗号化トークン文字列</param>
        /// <returns>復号されたトークン文字列</returns>
        public static string Decrypt(string cipherText)
        {
            // プレフィックス付きの値は DPAPI 経路で、プレフィックスを持たない旧版データは
            // レガシー実装 (固定salt + PBKDF2) で復号する。
            if (cipherText != null && cipherText.StartsWith(DpapiPrefix, StringComparison.Ordinal))
            {
                // Only the text after the nine-character prefix is Base64; a malformed tail throws
                // FormatException.
                byte[] encryptedBytes = Convert.FromBase64String(cipherText[DpapiPrefix.Length..]);
                byte[] decryptedBytes = ProtectedData.Unprotect(
                    encryptedBytes,
                    optionalEntropy: null,
                    scope: DataProtectionScope.CurrentUser);
                // UTF-8 mirrors Encrypt, whereas the legacy path decodes UTF-16.
                return Encoding.UTF8.GetString(decryptedBytes);
            }

            // Any value without the exact, case-sensitive prefix is treated as the older format.
            return DecryptLegacy(cipherText);
        }

        /// <summary>
        /// v1(固定salt + PBKDF2 1000反復) 形式の文字列を復号する。
        /// 記録禁止: 平文トークン・salt・IV/キー素材。
        /// </summary>
        private static string DecryptLegacy(string cipherText)
        {
            // Spaces are restored to '+' before Base64 decoding, so "ab c=" is decoded as "ab+c=".
            cipherText = cipherText.Replace(" ", "+");
            byte[] cipherBytes = Convert.FromBase64String(cipherText);

            using Aes aes = Aes.Create();
            // Key and IV are drawn from one PBKDF2-SHA1 stream built from a constant passphrase,
            // salt and iteration count.
            using var pbkdf2 = new Rfc2898DeriveBytes(
                "LEGACY_PASSPHRASE_PLACEHOLDER",
                LegacySalt,
                LegacyPbkdf2Iterations,
                HashAlgorithmName.SHA1);
            // GetBytes continues the same stream, so the 32 key bytes must be read before the 16
            // IV bytes; swapping the two calls changes both values.
            aes.Key = pbkdf2.GetBytes(32);
            aes.IV = pbkdf2.GetBytes(16);

            using var msDecrypt = new MemoryStream();
            using var decryptor = aes.CreateDecryptor();
            // Write mode pushes ciphertext through the decryptor into msDecrypt; FlushFinalBlock
            // handles the last block and removes padding, throwing CryptographicException on bad
            // padding.
            using var csDecrypt = new CryptoStream(msDecrypt, decryptor, CryptoStreamMode.Write);
            csDecrypt.Write(cipherBytes, 0, cipherBytes.Length);
            csDecrypt.FlushFinalBlock();

            // Plaintext is read as UTF-16 (Encoding.Unicode), unlike the UTF-8 of the DPAPI path.
            return Encoding.Unicode.GetString(msDecrypt.ToArray());
        }

        /// <summary>
        /// 暗号化された文字列を復号化する (AES-256-CBC/PKCS7)。
        /// </summary>
        /// <param name="encryptedString">暗号化された文字列</param>
        /// <param name="password">パスワード</param>
        /// <returns>復号された文字列。失敗時は空文字列</returns>
        public static string Decrypt(string encryptedString, string password)
        {
            // The layout read here is an 8-byte header, an 8-byte salt at offsets 8 to 15, then
            // ciphertext from offset 16.
            byte[] encryptedBytes = Convert.FromBase64String(encryptedString);
            // 48 bytes are requested from one iteration and split below into 32 key bytes (offsets
            // 0 to 31) and 16 IV bytes (offsets 32 to 47).
            var ret_KV = GenerateKIV(encryptedBytes.Skip(8).Take(8).ToArray(), password, HashAlgorithmName.MD5, 1, 48).ToList();

            using Aes aes = Aes.Create();

            aes.KeySize = 256;
            aes.BlockSize = 128;
            aes.Mode = CipherMode.CBC;
            aes.Padding = PaddingMode.PKCS7;

            aes.Key = ret_KV.GetRange(0, 32).ToArray();
            aes.IV = ret_KV.GetRange(32, 16).ToArray();

            using var decryptor = aes.CreateDecryptor();
            using var ms = new MemoryStream(encryptedBytes.Skip(16).ToArray());
            using var cs = new CryptoStream(ms, decryptor, CryptoStreamMode.Read);
            using var output = new MemoryStream();
            // Only errors raised while streaming, such as bad padding from a wrong password, are
            // caught here; Base64 and derivation errors above propagate to the caller.
            try
            {
                cs.CopyTo(output);
                cs.Close();
                // Plaintext is decoded as UTF-16.
                return Encoding.Unicode.GetString(output.ToArray());
            }
            catch (Exception)
            {
                return "";
            }
        }

        /// <summary>
        /// decrypt2 の逆: OpenSSL形式 (AES-256-CBC, "Salted__" と8バイトのソルト) で UTF-8 の平文を暗号化し、
        /// Base64で返す。
        /// </summary>
        public static string encrypt2(string strPlain, string strKey)
        {
            // A fresh random salt on each call means encrypting the same text twice gives
            // different output.
            byte[] baSalt = RandomNumberGenerator.GetBytes(8);
            // getOpenSSLKey writes the thread-static key and IV that the next lines read on this
            // same thread; it returns false only when its derivation throws.
            if (!getOpenSSLKey(Encoding.UTF8.GetBytes(strKey), baSalt, 256))
            {
                throw new CryptographicException("OpenSSL key derivation failed.");
            }
            using Aes aes = Aes.Create();
            aes.KeySize = 256;
            aes.Key = _baKey!;
            // Null plaintext is encrypted as an empty string.
            byte[] cipher = aes.EncryptCbc(Encoding.UTF8.GetBytes(strPlain ?? ""), _baIv!, PaddingMode.PKCS7);
            // The output is "Salted__" (8 bytes), then the salt (8 bytes), then the ciphertext,
            // which is the layout decrypt2 splits at offsets 8 and 16; 5 plaintext bytes pad to
            // 16, giving 32 bytes before Base64.
            return Convert.ToBase64String([.. Encoding.ASCII.GetBytes("Salted__"), .. baSalt, .. cipher]);
        }

        /// <summary>
        /// キーを生成
        /// </summary>
        /// <param name="salt">ソルト</param>
        /// <param name="password">パスワード</param>
        /// <param name="hashAlgorithm">ハッシュアルゴリズム</param>
        /// <param name="iterationCount">繰り返し回数</param>
        /// <param name="size">サイズ</param>
        /// <returns>派生したバイト列</returns>
        private static byte[] GenerateKIV(byte[] salt, string password, HashAlgorithmName hashAlgorithm, int iterationCount, int size)
        {
            // The password is UTF-8 encoded, and the result is the first size bytes of the PBKDF2
            // output.
            using var pbkdf2 = new Rfc2898DeriveBytes(
                Encoding.UTF8.GetBytes(password),
                salt,
                iterationCount,
                hashAlgorithm);
            return pbkdf2.GetBytes(size);
        }

        /// <summary>
        /// 平文文字列をBase64に変換する
        /// </summary>
        /// <param name="strEncrypted">平文文字列</param>
        /// <returns>Base64形式の文字列</returns>
        public static string EncryptSimple(string strEncrypted)
        {
            // No key is involved; non-ASCII characters become '?' before encoding, so they do not
            // survive a round trip.
            byte[] encode = Encoding.ASCII.GetBytes(strEncrypted);
            return Convert.ToBase64String(encode);
        }

        /// <summary>
        /// OpenSSLのキーを取得
        /// </summary>
        /// <param name="baKey">キー</param>
        /// <param name="baSalt">ソルト</param>
        /// <param name="intKeySize">キーサイズ</param>
        private static bool getOpenSSLKey(byte[] baKey, byte[] baSalt, int intKeySize)
        {
            bool bolRet = true;
            MD5 md5 = MD5.Create();
            byte[] ba_byte_1 = new byte[16];
            byte[] ba_byte_23 = new byte[16];
            byte[] ba_byte_1_n = new byte[baKey.Length + baSalt.Length];
            // Both buffers hold a 16-byte digest followed by password then salt.
            byte[] ba_byte_123 = new byte[16 + ba_byte_1_n.Length];
            byte[] ba_byte_23_n = new byte[16 + ba_byte_1_n.Length];

            try
            {
                Buffer.BlockCopy(baKey, 0, ba_byte_1_n, 0, baKey.Length);
                Buffer.BlockCopy(baSalt, 0, ba_byte_1_n, baKey.Length, baSalt.Length);

                // With D1 = MD5(password‖salt), a 128-bit request sets key = D1; any other size
                // sets D2 = MD5(D1‖password‖salt) and key = D1‖D2 (32 bytes).
                if (128 == intKeySize)
                {
                    _baKey = md5.ComputeHash(ba_byte_1_n);
                }
                else
                {
                    ba_byte_1 = md5.ComputeHash(ba_byte_1_n);
                    Buffer.BlockCopy(ba_byte_1, 0, ba_byte_23_n, 0, ba_byte_1.Length);
                    Buffer.BlockCopy(ba_byte_1_n, 0, ba_byte_23_n, ba_byte_1.Length, ba_byte_1_n.Length);
                    ba_byte_23 = md5.ComputeHash(ba_byte_23_n);

                    _baKey = new byte[32];
                    Buffer.BlockCopy(ba_byte_1, 0, _baKey, 0, ba_byte_1.Length);
                    Buffer.BlockCopy(ba_byte_23, 0, _baKey, ba_byte_1.Length, ba_byte_23.Length);
                }

                if (128 == intKeySize)
                {
                    Buffer.BlockCopy(_baKey, 0, ba_byte_123, 0, _baKey.Length);
                    Buffer.BlockCopy(ba_byte_1_n, 0, ba_byte_123, _baKey.Length, ba_byte_1_n.Length);
                }
                else
                {
                    Buffer.BlockCopy(ba_byte_23, 0, ba_byte_123, 0, ba_byte_23.Length);
                    Buffer.BlockCopy(ba_byte_1_n, 0, ba_byte_123, ba_byte_23.Length, ba_byte_1_n.Length);

                }
                // The IV is MD5 over the last digest followed by password‖salt, so the key step
                // must run first to fill ba_byte_123's source.
                _baIv = md5.ComputeHash(ba_byte_123);
            }
            catch (Exception)
            {
                // On an exception, _baKey may already hold this call's value while _baIv does not.
                bolRet = false;
            }
            finally
            {
                // The MD5 instance is cleared on success and failure alike.
                md5.Clear();
                md5 = null!;
            }
            return bolRet;
        }


        /// <summary>
        /// OpenSSL形式 (AES-256-CBC) で暗号化された文字列を復号する。
        /// </summary>
        /// <param name="strBase64Enc">base64した文字列</param>
        /// <param name="strKey">パスワード</param>
        /// <returns>復号された文字列。失敗時は空文字列</returns>
        public static string decrypt2(string strBase64Enc, string strKey)
        {
            byte[] baSalt = new byte[8];
            try
            {
                byte[] baBase64EncBytes;
                //UTF8文字エンコード変換
                byte[] baKey = Encoding.UTF8.GetBytes(strKey);
                baBase64EncBytes = Convert.FromBase64String(strBase64Enc);

                // Bytes 0 to 7 are skipped without being compared to "Salted__"; bytes 8 to 15 are
                // the salt.
                for (int i = 0; i < 8; i++)
                {
                    //salt=8バイト
                    //先頭から余分なデータ分(8byte)を外して取得する
                    baSalt[i] = baBase64EncBytes[8 + i];
                }
                // Ciphertext is everything from offset 16; input shorter than 16 bytes has already
                // thrown in the salt loop and ends in the catch below.
                byte[] baBase64EncBytes2 = new byte[baBase64EncBytes.Length - 16];
                for (int i = 0; i < baBase64EncBytes.Length - 16; i++)
                {
                    //先頭から余分なデータ分(16byte)を外して取得する
                    baBase64EncBytes2[i] = baBase64EncBytes[16 + i];
                }

                //キー作成(OpenSSL固有、MD5使用）
                bool bolRet = getOpenSSLKey(baKey, baSalt, 256);
                if (!bolRet)
                {
                    return "";
                }
                using Aes aes = Aes.Create();
                aes.Mode = CipherMode.CBC;
                aes.Padding = PaddingMode.PKCS7;
                aes.KeySize = 256;
                aes.BlockSize = 128;
                // Key and IV come from the thread-static fields that getOpenSSLKey just wrote on
                // this thread.
                aes.Key = _baKey!;
                aes.IV = _baIv!;

                byte[] baResult;

                using (var memStrm = new MemoryStream())
                {
                    using (var cst = new CryptoStream(memStrm, aes.CreateDecryptor(), CryptoStreamMode.Write))
                    {
                        cst.Write(baBase64EncBytes2, 0, baBase64EncBytes2.Length);
                        cst.FlushFinalBlock();

                        // ToArray runs after FlushFinalBlock, so the last block, with padding
                        // removed, is included.
                        baResult = memStrm.ToArray();
                    }
                }
                // Plaintext is UTF-8, matching encrypt2.
                return Encoding.UTF8.GetString(baResult);
            }
            catch (Exception)
            {
                // Any failure, including bad Base64 or a padding error from a wrong password,
                // returns "" rather than throwing.
                return "";
            }
        }
    }
}
