using System;
using System.Security.Cryptography;

namespace ZalreLia.Infrastructure.Security;

/// <summary>
/// 暗号学的に安全なパスワードを生成します。
///
/// 記録可: パスワードの長さと利用した文字集合の概数。記録禁止: 生成されたパスワード本体。
/// </summary>
internal static class CryptographicPasswordGenerator
{
    /// <summary>
    /// 指定された文字集合から、暗号学的に安全な乱数でパスワードを生成します。
    /// </summary>
    /// <param name="length">生成するパスワードの文字数。0 以上の値を指定します。</param>
    /// <param name="alphabet">利用する文字集合。空文字列は指定できません。</param>
    /// <returns>指定した文字数のパスワード文字列。</returns>
    /// <exception cref="ArgumentOutOfRangeException"><paramref name="length"/> が 0 未満です。</exception>
    /// <exception cref="ArgumentException"><paramref name="alphabet"/> が null または空文字列です。</exception>
    public static string Generate(int length, string alphabet)
    {
        if (length < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(length));
        }

        if (string.IsNullOrEmpty(alphabet))
        {
            throw new ArgumentException("An alphabet is required.", nameof(alphabet));
        }

        var password = new char[length];
        for (var index = 0; index < password.Length; index++)
        {
            password[index] = alphabet[RandomNumberGenerator.GetInt32(alphabet.Length)];
        }

        return new(password);
    }
}
