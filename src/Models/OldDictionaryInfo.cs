/*
 * The enabled flag a previously downloaded dictionary file had, kept by file name so a fresh
 * download can carry the flag over.
 */
namespace ZalreLia.Models;

public class OldDictionaryInfo
{
    public string fileName { get; set; } = "";
    public bool isEnabled { get; set; }
}
