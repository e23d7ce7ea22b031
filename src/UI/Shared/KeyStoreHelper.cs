/*
 * Keeps the set of keys held down in a window, so a key handler can ask for an exact combination:
 * IsPressedKey(Up) is true only while Up alone is held, IsPressedKey(Up, LeftCtrl) only for that
 * pair.
 */
using System.Windows.Input;

namespace ZalreLia.UI.Shared;

internal sealed class KeyStoreHelper
{
    private readonly HashSet<Key> pressed = new();

    public void RegisterPressedKey(Key key) => pressed.Add(key);

    public void UnregisterPressedKey(Key key) => pressed.Remove(key);

    public void ClearPressedKey() => pressed.Clear();

    public bool IsPressedKey(params Key[] keys) => pressed.SetEquals(keys);
}
