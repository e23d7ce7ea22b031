/*
 * Finds which characters of a new string are not part of a longest common subsequence with an old
 * string. FindLCS builds the prefix-length table, and GetDiffIndexesInNewText walks it back from
 * (str1.Length, str2.Length) to list the new-text indexes that are inserted.
 */
using System;
using System.Collections.Generic;

namespace ZalreLia.Controls
{
    public class LCS
    {
        /// <summary>
        /// dp[i, j] holds the LCS length of the first i characters of str1 and the first j of str2;
        /// row and column 0 stay 0 as the empty-prefix base case.
        /// </summary>
        public int[,] FindLCS(string str1, string str2)
        {
            int m = str1.Length;
            int n = str2.Length;
            int[,] dp = new int[m + 1, n + 1];

            for (int i = 1; i <= m; i++)
            {
                for (int j = 1; j <= n; j++)
                {
                    if (str1[i - 1] == str2[j - 1])
                    {
                        dp[i, j] = dp[i - 1, j - 1] + 1;
                    }
                    else
                    {
                        dp[i, j] = Math.Max(dp[i - 1, j], dp[i, j - 1]);
                    }
                }
            }
            return dp;
        }

        /// <summary>
        /// Recurses once per step back, so depth grows up to i + j; indexes come out ascending
        /// because each is added after its recursive call. Example "abc" to "axc": the walk matches
        /// 'c', drops 'b', then reports index 1 for 'x', giving [1].
        /// </summary>
        public List<int> GetDiffIndexesInNewText(int[,] dp, string str1, string str2, int i, int j)
        {
            List<int> diffIndexes = new();

            if (j == 0)
            {
                return diffIndexes;
            }

            // With the old prefix used up, every remaining new character counts as inserted.
            if (i == 0)
            {
                for (int k = 0; k < j; k++)
                {
                    diffIndexes.Add(k);
                }
                return diffIndexes;
            }

            if (str1[i - 1] == str2[j - 1])
            {
                diffIndexes.AddRange(GetDiffIndexesInNewText(dp, str1, str2, i - 1, j - 1));
            }
            else if (dp[i - 1, j] >= dp[i, j - 1])
            {
                diffIndexes.AddRange(GetDiffIndexesInNewText(dp, str1, str2, i - 1, j));
            }
            else
            {
                diffIndexes.AddRange(GetDiffIndexesInNewText(dp, str1, str2, i, j - 1));
                diffIndexes.Add(j - 1);
            }

            return diffIndexes;
        }
    }
}
