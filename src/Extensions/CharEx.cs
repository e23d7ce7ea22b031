/*
 * Builds a string by repeating one character a given number of times.
 */
namespace ZalreLia.Extensions
{
    public static class CharEx
    {
        /// <summary>
        /// 文字列生存関数
        /// </summary>
        /// <param name="c">文字</param>
        /// <param name="amount">生存数</param>
        /// <returns></returns>
        public static string GenerateStr(this char c, int amount)
        {
            // An amount of zero or less skips the loop and returns an empty string.
            string result = "";

            for (int i = 0; i < amount; i++)
            {
                result += c;
            }

            return result;
        }
    }
}
