/*
 * Sets the search scope, AdjacentOnly (0) or Global (1), with both values fixed explicitly.
 */
namespace ZalreLia.Speech.AlternativeText;

public enum ALTTextSearchType
{
    AdjacentOnly = 0,
    Global = 1
}
