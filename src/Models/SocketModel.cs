/*
 * Marker type: its attribute argument is what SocketDataSet formats into its base URL.
 */
namespace ZalreLia.Models;

[ModelAtrF("cable")]
public class SocketModel
{
    public string? SocketUrl { get; set; }
}
