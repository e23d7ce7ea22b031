/*
 * The values MainWindow.appState takes: 1 while no board is open, 2 while a board is open with the
 * microphone off (recordable), 3 while recognition runs (talking).
 */
namespace ZalreLia;

public static class AppState
{
    public const int Talking = 3;
}

public static class StateType
{
    public const int Recordable = 2;
}
