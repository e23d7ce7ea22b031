/*
 * Defines the data-contract record for a user-registered avatar icon and a method that checks and
 * copies a stored catalogue. CloneCatalog rejects the whole list with InvalidDataException if it
 * has more than 128 entries, or if any entry is null, uses the reserved "none" ID, has a blank ID,
 * an ID longer than 128 or one not made of ASCII letters, digits, '-' and '_', or has PNG data
 * that is missing, empty or over the size limit.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;

namespace ZalreLia.Speech.AlternativeText;

/// <summary>
/// ユーザー登録アイコンの保存用契約。
/// 描画用のPNGデータを保存して、起動後も画像セットだけで描画できるようにする。
/// </summary>
[DataContract]
public sealed class ScriptAvatarAsset
{
    /// <summary>
    /// 口パクなしの特別なアイコンID。予約IDを実ファイルとして保存しないようにする。
    /// </summary>
    public const string NoneId = "none";

    internal const int MaximumAssets = 128;

    /// <summary>
    /// 1 MiB, or 1,048,576 bytes; data of exactly this length is accepted.
    /// </summary>
    internal const int MaximumImageBytes = 1024 * 1024;

    /// <summary>
    /// ユーザーアイコンの安定した識別子。
    /// </summary>
    [DataMember(Order = 1)]
    public string Id { get; set; }

    /// <summary>
    /// ファイル名やユーザー入力から作った表示名。パスとして扱わない。
    /// </summary>
    [DataMember(Order = 2)]
    public string Name { get; set; }

    /// <summary>
    /// 保存時に生成し、再起動後の描画で利用するPNGデータ。
    /// </summary>
    [DataMember(Order = 3)]
    public byte[]? PngData { get; set; }

    internal static List<ScriptAvatarAsset> CloneCatalog(IReadOnlyList<ScriptAvatarAsset>? assets)
    {
        var result = new List<ScriptAvatarAsset>();
        // A null catalogue gives an empty list, not an exception.
        if (assets == null)
        {
            return result;
        }
        if (assets.Count > MaximumAssets)
        {
            throw new InvalidDataException("ユーザーアイコンの登録数が上限を超えています。");
        }
        foreach (var asset in assets)
        {
            if (asset == null || string.IsNullOrWhiteSpace(asset.Id) || asset.Id == NoneId ||
                asset.Id.Length > 128 ||
                asset.Id.Any(c => !char.IsAsciiLetterOrDigit(c) && c != '-' && c != '_') ||
                asset.PngData == null || asset.PngData.Length == 0 || asset.PngData.Length > MaximumImageBytes)
            {
                throw new InvalidDataException("ユーザーアイコンの保存データが不正です。");
            }
            // A repeated ID is accepted only when its bytes match the first copy, which is kept
            // while later copies are skipped; differing bytes reject the whole catalogue.
            var existing = result.FirstOrDefault(item => item.Id == asset.Id);
            if (existing != null)
            {
                if (!existing.PngData!.SequenceEqual(asset.PngData))
                {
                    throw new InvalidDataException("ユーザーアイコンのIDが重複しています。");
                }
                continue;
            }
            // The PNG array is cloned, so the result shares no buffers with the input. A blank
            // name becomes the default label and any other name is trimmed.
            result.Add(new ScriptAvatarAsset
            {
                Id = asset.Id,
                Name = string.IsNullOrWhiteSpace(asset.Name) ? "ユーザーアイコン" : asset.Name.Trim(),
                PngData = (byte[])asset.PngData.Clone()
            });
        }
        return result;
    }
}
