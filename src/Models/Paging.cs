/*
 * Page state for the list screens' pagers: page size, total count and pages, the current page
 * and the offset of its first item. GetPageNumbers lays out the five numbered buttons.
 */
namespace ZalreLia.Models;

public class Paging
{
    public Paging(int offset, int limit)
    {
        Offset = offset;
        Limit = limit;
    }

    public int Offset { get; set; }
    public int Limit { get; set; }
    public int TotalData { get; set; }
    public int TotalPage { get; set; }
    public int CurrentPage { get; set; } = 1;

    /// <summary>
    /// Moves to the page, kept within 1 and TotalPage, and sets Offset to its first item: page 3
    /// with Limit 10 gives Offset 20.
    /// </summary>
    public void CallPage(int page)
    {
        CurrentPage = Math.Max(1, Math.Min(page, Math.Max(1, TotalPage)));
        Offset = (CurrentPage - 1) * Limit;
    }

    /// <summary>
    /// A 3-by-5 table for the five number buttons: row 0 the page numbers, a window of five pages
    /// that keeps the current page in the middle where it can; row 1 holds 1 for a button that can
    /// be clicked (every shown page but the current one); row 2 holds 1 for a button to hide
    /// because its page is past the last page. With 12 pages on page 6 the numbers are 4 to 8.
    /// </summary>
    public int[,] GetPageNumbers()
    {
        var numbers = new int[3, 5];
        var first = Math.Max(1, Math.Min(CurrentPage - 2, TotalPage - 4));
        for (var slot = 0; slot < 5; slot++)
        {
            var page = first + slot;
            var hidden = page > Math.Max(1, TotalPage);
            numbers[0, slot] = page;
            numbers[1, slot] = !hidden && page != CurrentPage ? 1 : 0;
            numbers[2, slot] = hidden ? 1 : 0;
        }
        return numbers;
    }
}
