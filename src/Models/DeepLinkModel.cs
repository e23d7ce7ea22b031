/*
 * Endpoints that create a meeting deep link and check one. The check reply carries the meeting's
 * identity, permission, start time, remark count and current participants, plus error fields, all
 * under their JSON key names.
 */
using System.Collections.Generic;

namespace ZalreLia.Models;
[ModelAtr("meetings", "caption", "get/deeplink", true, false)]
public class CreateDeepLinkModel
{
    public string? deep_link { get; set; }
    public string? token { get; set; }

    // エラー情報
    public string? error_code { get; set; }
    public string? error_discription { get; set; }
}

[ModelAtr("meetings", "caption", "check/deeplink", true, false)]
public class CheckDeepLinkModel
{
    public string? id { get; set; }
    public string? name { get; set; }
    public bool permission { get; set; }
    public string? place_id { get; set; }
    public string? user_code { get; set; }
    /// <summary>
    /// 参加者一覧表示画面に表示が必要な情報
    /// </summary>
    public string? group_id { get; set; }
    /// <summary>
    /// started_at stays a raw string; nothing here parses it as a date.
    /// </summary>
    public string? started_at { get; set; }
    public int remarks_count { get; set; }
    public List<string>? current_participants { get; set; }

    // GUI直挿し対応のため追加
    public int created_by { get; set; }
    public bool exists_password { get; set; }

    // エラー情報
    public string? error_code { get; set; }
    public string? error_discription { get; set; }
}
