/*
 * The mode the application starts in: the standard caption board, the reception (transparent
 * conversation) board, or the mixer. The settings file keeps the chosen value.
 */
namespace ZalreLia.Models;

public enum ApplicationStartupMode
{
    Standard,
    Reception,
    Mixer,
}
