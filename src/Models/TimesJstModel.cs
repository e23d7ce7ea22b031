/*
 * Holds the server clock reply, with time_jst read as a DateTime.
 */
using System;

namespace ZalreLia.Models
{
    [ModelAtr("times", "jst", "", true, false)]
    public class TimesJstModel
    {
        public DateTime time_jst { get; set; }
 
    }

 
}
