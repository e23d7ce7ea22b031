/*
 * Numeric speaking-status codes, from 0 to 4, for user status updates carried over the socket.
 */
namespace ZalreLia.Contanst;

public class SocketDataConstant
{
    public static class UpdateStatusUser
    {
        public static class StatusSpeak
        {
            public const int mute = 0;
            public const int unmute = 1;
            public const int recog = 2;
            public const int typingText = 3;
            public const int fixedPrase = 4;
        }
    }
}
