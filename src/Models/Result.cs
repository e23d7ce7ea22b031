/*
 * Wraps one call result with its HTTP status, message and typed Data; Success starts true until
 * the caller clears it.
 */
using System.Net;

namespace ZalreLia.Models
{
    public class Result<T>
    {
        public HttpStatusCode StatusCode { get; set; }
        public bool Success { get; set; }
        public string Message { get; set; }
        public T Data { get; set; }

        public Result()
        {
            Success = true;
        }
    }
}
