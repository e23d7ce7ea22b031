/*
 * Reply of the PIN-creation endpoint. pin_code_data is null when the key is absent, and
 * time_create_pin_code must parse as a date or the whole result fails.
 */
using System;
namespace ZalreLia.Models;
[ModelAtr("meetings", "caption", "create_pin_code", true, false)]
public class Pincode
{
    public PinCodeData? pin_code_data { get; set; }
    public string? token { get; set; }

    // エラー情報
    public string? error_code { get; set; }
    public string? error_discription { get; set; }

    public class PinCodeData
    {
        public int id { get; set; }
        public string? pin_code { get; set; }
        public int time_expires { get; set; }
        public DateTime time_create_pin_code { get; set; }
    }
}
