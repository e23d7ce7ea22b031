/*
 * Gives each reception board design a fixed stored value. The value 2 is skipped, so casting 2
 * gives an unnamed value.
 */
namespace ZalreLia.Models;

/// <summary>
/// 受付ボードのデザインを表す。
/// </summary>
public enum ReceptionDesign
{
    Simple = 0,
    Classic = 1,
    Navigation = 3
}
