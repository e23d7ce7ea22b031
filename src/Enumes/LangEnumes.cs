/*
 * The languages a user can speak or have captions translated into. Each member's number is the
 * index the settings store (RecordingSetting.Lang and TranslationLang) and the language lists use,
 * so members keep this order: the lists add one item per member in declaration order. The [Lang]
 * attribute gives the display name, the socket language name (also the resource key once its
 * first letter is upper-cased), the speech-to-text code, the alternative text for an image remark
 * and the flag shown before a translation.
 */
using ZalreLia.Models;

namespace ZalreLia.Enumes;

public enum LangEnumes
{
    [Lang("Japanese", "japanese", "ja-JP", "画像", "🇯🇵")] jp,
    [Lang("English", "english", "en-US", "Image", "🇺🇸")] en,
    [Lang("Chinese", "chinese", "zh-CN", "图片", "🇨🇳")] zh,
    [Lang("Vietnamese", "vietnam", "vi-VN", "Hình ảnh", "🇻🇳")] vi,
    [Lang("Portuguese", "portugal", "pt-PT", "Imagem", "🇵🇹")] pt,
    [Lang("Spanish", "spain", "es-ES", "Imagen", "🇪🇸")] es,
    [Lang("Korean", "korea", "ko-KR", "이미지", "🇰🇷")] kr,
    [Lang("English (UK)", "uk", "en-GB", "Image", "🇬🇧")] gb,
    [Lang("German", "germany", "de-DE", "Bild", "🇩🇪")] de,
    [Lang("French", "france", "fr-FR", "Image", "🇫🇷")] fr,
    [Lang("Italian", "italy", "it-IT", "Immagine", "🇮🇹")] it,
    [Lang("Ukrainian", "ukraine", "uk-UA", "Зображення", "🇺🇦")] ua,
    [Lang("Malay", "malaysia", "ms-MY", "Imej", "🇲🇾")] my,
    [Lang("Lao", "laos", "lo-LA", "ຮູບພາບ", "🇱🇦")] la,
    [Lang("Turkish", "toruko", "tr-TR", "Resim", "🇹🇷")] tr,
    [Lang("Filipino", "philippines", "fil-PH", "Larawan", "🇵🇭")] ph,
    [Lang("Nepali", "nepal", "ne-NP", "तस्बिर", "🇳🇵")] np,
    [Lang("Indonesian", "indonesia", "id-ID", "Gambar", "🇮🇩")] id,
    [Lang("Chinese (Taiwan)", "taiwan", "zh-TW", "圖片", "🇹🇼")] tw,
    [Lang("Portuguese (Brazil)", "brazil", "pt-BR", "Imagem", "🇧🇷")] br,
    [Lang("Thai", "tai", "th-TH", "รูปภาพ", "🇹🇭")] th,
    [Lang("Burmese", "burma", "my-MM", "ပုံ", "🇲🇲")] mm,
    [Lang("English (India)", "enindia", "en-IN", "Image", "🇮🇳")] ei,
    [Lang("Uzbek", "uzbek", "uz-UZ", "Rasm", "🇺🇿")] uz,
    [Lang("Sinhala", "sinhala", "si-LK", "රූපය", "🇱🇰")] si,
    [Lang("Khmer", "khmer", "km-KH", "រូបភាព", "🇰🇭")] km,
    [Lang("Cantonese", "cantonese", "yue-HK", "圖片", "🇭🇰")] hk,
    [Lang("Finnish", "finnish", "fi-FI", "Kuva", "🇫🇮")] fi,
    [Lang("Czech", "czech", "cs-CZ", "Obrázek", "🇨🇿")] cs,
    [Lang("Danish", "danish", "da-DK", "Billede", "🇩🇰")] da,
    [Lang("Russian", "russia", "ru-RU", "Изображение", "🇷🇺")] ru,
    [Lang("Arabic", "arabic", "ar-SA", "صورة", "🇸🇦")] ar,
    [Lang("Swedish", "swedish", "sv-SE", "Bild", "🇸🇪")] sv,
    [Lang("Polish", "polish", "pl-PL", "Obraz", "🇵🇱")] pl,
    [Lang("Hindi", "hindi", "hi-IN", "छवि", "🇮🇳")] hi,
    [Lang("Kannada", "kannada", "kn-IN", "ಚಿತ್ರ", "🇮🇳")] kn,
    [Lang("Urdu", "urdu", "ur-PK", "تصویر", "🇵🇰")] ur,
    [Lang("Mongolian", "mongolian", "mn-MN", "Зураг", "🇲🇳")] mn,
    [Lang("Persian", "persian", "fa-IR", "تصویر", "🇮🇷")] fa,
}
