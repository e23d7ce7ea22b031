/*
 * Drives the account part of the settings screen: it fills the profile fields from the signed-in
 * user and handles renaming, password change, account deletion and avatar changes. The name,
 * password and delete handlers all check the network and then the session token before opening a
 * dialog hosted in the main window's content dialog host. Avatar changes run in order: pick a
 * file, decode it, crop it to a centre square, scale it to 150×150, PNG-encode it, Base64 it and
 * post it. A lettered default image stands in whenever the user has no avatar or removes it.
 * Shared state is the current user in AppContext and a flag that blocks overlapping avatar
 * uploads.
 */
using Google.Protobuf;
using GRPC.Caption.Common;
using GRPC.Caption.Grpc;
using GRPC.Caption.Interface;
using Microsoft.CognitiveServices.Speech;
using Microsoft.Win32;

using NAudio.CoreAudioApi;
using NAudio.Wave;
using Newtonsoft.Json;
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using Grpc.Core;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.TextFormatting;
using Binding = System.Windows.Data.Binding;
using ClipboardTarget = ZalreLia.ClipboardUtil.ClipboardTarget;
using Color = System.Windows.Media.Color;
using ColorConverter = System.Windows.Media.ColorConverter;
using ComboBox = System.Windows.Controls.ComboBox;
using ComboBoxItem = System.Windows.Controls.ComboBoxItem;
using Point = System.Windows.Point;
using ZalreLia.Extensions;
using ZalreLia.Properties;
using ZalreLia.Helpers;
using ZalreLia.Infrastructure.Logging;
using ZalreLia.MenuItems;
using ZalreLia.Models;
using ZalreLia.Models.API;
using ZalreLia.Models.Background;
using ZalreLia.Models.DBModels;
using ZalreLia.Models.Resource;
using ZalreLia.Models.Speeches;
using ZalreLia.Services.Authentication;
using ZalreLia.Services.History;
using ZalreLia.UI.Board.Windows;
using ZalreLia.UI.Main.Messages;
using ZalreLia.UI.Settings;
using ZalreLia.UI.Shared;
using ZalreLia.UI.Shared.History;
using ZalreLia.UI.Shared.Controls;
using ZalreLia.Windows;
using Result2 = ZalreLia.Models.Result;
using Color1 = System.Drawing.Color;
using Utility = ZalreLia.UI.Settings.SettingsOrchestration;
using ZalreLia.Contanst;
using ZalreLia.Enumes;
using System.Windows.Data;
using System.Net;
using ZalreLia.Infrastructure.Configuration;
using ZalreLia.Infrastructure.AppEvents;
using ZalreLia.Infrastructure.Download.Drive;
using ZalreLia.Infrastructure.Download.S3;
using ZalreLia.Models.Repositories;
using ZalreLia.Services.Auth;
using ZalreLia.Services.Captions;
using ZalreLia.Services.Rooms;
using ZalreLia.UI.Overlays.Timeline;
using NAudio.Utils;
using Newtonsoft.Json.Linq;
using WebRtcVadSharp;
using static Grpc.Core.Metadata;
using System.Reflection.Emit;
using ZalreLia.UI.Main.Credits;
using ZalreLia.ViewModels.Main;
using System.Windows.Media.Effects;
using ZalreLia.UI.Board.Renderers;
using System.Windows.Documents;
using System.Windows.Threading;
using ZalreLia.Services.Captions.Processing.Cleanup;
using ZalreLia.UI.Settings.Controls;
using ZalreLia.UI.Settings.Controls.ProxySettings;
using ZalreLia.UI.Settings.Dialogs;
using Wpf.Ui.Controls;
using ZalreLia.UI.Settings.Models;
using ZalreLia.UI.Settings.Pages;
using ZalreLia.UI.Settings.Services;
using System.Speech.Synthesis;
using ZalreLia.Services.Media;
using ZalreLia.Services.Text;
using ZalreLia.Services.Text.Vocabulary;
using static System.Net.Mime.MediaTypeNames;
using Text = ZalreLia.Services.Text;

namespace ZalreLia
{
    public partial class UserControlSetting : UserControl
    {
        /// <summary>
        /// Re-entry guard for SaveUserAvatarAsync. It is set before the upload starts and cleared
        /// in its finally block, so a second choose or remove click is ignored while a post is
        /// still pending.
        /// </summary>
        bool avatarUpdateInProgress;
        bool initFontCompleted;
        bool initTranslateFontCompleted;
        const string DefaultSsmlRate = "medium";
        const string ConfigKeyVoiceSpeedRate = "VoiceSpeed";
        bool updatingReceptionDesignSelection;
        int windowsStartupRequestVersion;
        WaveInEvent waveIn;

        SelectionChangedEventHandler _selMicHandler;
        SelectionChangedEventHandler _selSystemHandler;
        System.Threading.CancellationTokenSource watchdogToken;
        int _audioOptionsRefreshQueued;
        int _audioOptionsClosed;
        int _audioLifecycleVersion;

        bool _isLoading;

        const string UnknownDeviceName = "Unknown device";
        const double MicPreviewMinDbfs = -60.0;
        const double MicPreviewRecommendedMinDbfs = -30.0;
        const double MicPreviewRecommendedMaxDbfs = -10.0;
        const double MicPreviewMaxDbfs = 0.0;

        bool loadingBackgroundSettings;
        long backgroundSelectionVersion;
        ContextMenu boardMediaHistoryMenu;
        Task clockFontsLoading;

        const string ImageFileFilter = "画像|*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.tif;*.tiff";
        const string VideoFileFilter = "動画|*.mp4;*.wmv;*.avi;*.mov;*.m4v";
        const string MediaFileFilter = "画像・動画|*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.tif;*.tiff;*.mp4;*.wmv;*.avi;*.mov;*.m4v|画像|*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.tif;*.tiff|動画|*.mp4;*.wmv;*.avi;*.mov;*.m4v";

        SettingsCategory selectedSettingsCategory = SettingsCategory.AppSettings;
        bool commonSettingsInitialized;
        const double DefaultSectionNavigationWidth = 180.0;
        const double CollapsedSectionNavigationWidth = 0.0;
        const double CollapsedSectionNavigationHandleWidth = 10.0;
        const double SectionNavigationCollapseThreshold = 96.0;
        SettingsSectionKey? selectedSettingsSection;
        ConnectionTestDialogCoordinator connectionTestRunner;
        bool isRefreshingProxySettings;
        bool proxySettingsLoaded;

        bool isRefreshingTranslationLanguages;

        const string DefaultModelEndpoint = "0";
        PromptSetting promptSetting;
        System.Windows.Threading.DispatcherTimer systemOutputLevelTimer;

        /// <summary>
        /// Encodes the bitmap as a single-frame PNG in memory and returns the bytes as Base64. This
        /// is the form SaveUserAvatarAsync posts, and it later decodes that same string to get the
        /// bytes it stores.
        /// </summary>
        private string BitmapToBase64String(System.Windows.Media.Imaging.BitmapSource bitmap)
        {
            using (var stream = new MemoryStream())
            {
                System.Windows.Media.Imaging.PngBitmapEncoder encoder = new();
                encoder.Frames.Add(BitmapFrame.Create(bitmap));
                encoder.Save(stream);
                return Convert.ToBase64String(stream.ToArray());
            }
        }

        private void GetUserInfo()
        {
            // A null user leaves every field as it is. Otherwise the fields are filled, and a
            // missing avatar is generated once and written back to the user, so later calls reuse
            // those bytes.
            if (AppContext.User != null)
            {
                // Lite schema accounts have no group row to show, so it is collapsed for them and
                // shown for every other version.
                GroupInfoRow.Visibility = AppContext.User.Version == SchemaVersionEnum.Lite ? Visibility.Collapsed : Visibility.Visible;

                ProfileGroupName.Text = AppContext.User.GroupName;
                UserName.Text = AppContext.User.UserName;
                Email.Text = AppContext.User.Email;
                // Shows the group name followed by the masked group code in parentheses, e.g.
                // "Sales (" + MaskCode(code) + ")"; the raw code is never put on screen here.
                GroupId.Text = AppContext.User.GroupName + " (" + MaskCode(AppContext.User.GroupCode) + ")";

                if (AppContext.User.Avatar == null)
                {
                    AppContext.User.Avatar = CreateDefaultUserAvatar(AppContext.User);
                }
                SetAvatarImageSource(AppContext.User.Avatar);
                // Runs only when a user is present, so the proxy settings refresh together with
                // the profile.
                RefreshProxySettingsFromAppContext();
            }
        }

        static byte[] CreateDefaultUserAvatar(UserInfo user)
        {
            // Draws the first character of the user name, or "?" when the name is null or empty,
            // in white 70-size Arial on a 150×150 image. The background comes from the user's
            // CodeColor, or mid-grey (0x88,0x88,0x88) if that is missing or unreadable. Example:
            // UserName "abc" with CodeColor "#3366CC" gives a white "a" on that blue.
            return ImageEx.ConvertTextToImage(
                string.IsNullOrEmpty(user.UserName) ? "?" : user.UserName[0].ToString(),
                "Arial",
                70,
                ParseColorOrDefault(user.CodeColor, Color.FromRgb(0x88, 0x88, 0x88)),
                Colors.White,
                150,
                150);
        }

        static string MaskCode(string code)
        {
            return AccountDisplayFormatter.MaskUserCode(code);
        }

        private async void ChangeUserNameClick(object sender, RoutedEventArgs e)
        {
            try
            {
                //-- ネットが繋がっているか確認する
                if (NetworkInterface.GetIsNetworkAvailable() == false)
                {
                    //-- 回線が接続されていない場合はメッセージ
                    PopupHelper.ShowMessage(MessageDefault.NetworkDisconnect);
                    return;
                }

                //-- トークンが切れてないか確認する
                if (TokenEx.HasSessionToken() == false)
                {
                    //-- セッション切れが発生したとき用の処理
                    mainWindow.OpenAlertTimeout();
                    return;
                }
                var dialog = new Controls.CChangeUserName(mainWindow.RootContentDialogHost, mainWindow);
                // Whatever the rename dialog returns is written straight into the UserName field.
                // Any exception from the checks or the dialog is only logged, and the user sees
                // nothing.
                UserName.Text = await dialog.ShowSettingAsync(AppContext.User.UserName);
            }
            catch (Exception ex)
            {
                ClsLog.Error(ex);
            }
        }

        private async void PasswordChangeClick(object sender, RoutedEventArgs e)
        {
            try
            {
                //-- ネットが繋がっているか確認する
                if (NetworkInterface.GetIsNetworkAvailable() == false)
                {
                    //-- 回線が接続されていない場合はメッセージ
                    PopupHelper.ShowMessage(MessageDefault.NetworkDisconnect);
                    return;
                }

                //-- トークンが切れてないか確認する
                if (TokenEx.HasSessionToken() == false)
                {
                    //-- セッション切れが発生したとき用の処理
                    mainWindow.OpenAlertTimeout();
                    return;
                }

                // Same guard order as the rename handler. Nothing in the handler reads the
                // dialog's result, and failures are only logged.
                var dialog = new Controls.CChangePassword(mainWindow.RootContentDialogHost, mainWindow);

                await dialog.ShowSettingAsync();
            }
            catch (Exception ex)
            {
                ClsLog.Error(ex);
            }
        }

        /// <summary>
        /// Resource strings exposed as static properties, so the avatar menu text follows the app's
        /// localized resources.
        /// </summary>
        public static string AvatarChooseFileText => Properties.Resources.AvatarChooseFile;

        public static string AvatarRemoveText => Properties.Resources.AvatarRemove;

        private void AvatarMenuClick(object sender, RoutedEventArgs e)
        {
            // Opens the button's own context menu anchored to the button, so the choose and remove
            // items appear next to the avatar on a normal click.
            var contextMenu = ProfileAvatarMenuButton.ContextMenu;
            contextMenu.PlacementTarget = ProfileAvatarMenuButton;
            contextMenu.IsOpen = true;
        }

        private async void IconChangeClick(object sender, RoutedEventArgs e)
        {
            try
            {
                // Returns null when the user cancels, or picks a missing file or an unsupported
                // extension, and in that case nothing is uploaded.
                System.Windows.Media.Imaging.BitmapSource image = ImageFileOpen();
                if (image != null)
                {
                    // The square crop is done before scaling to 150×150 so that stretching to the
                    // target size cannot distort the picture. 150×150 is also the size of the
                    // generated default avatar.
                    await SaveUserAvatarAsync(ResizeBitmap(CropToSquare(image), 150, 150));
                }
            }
            catch (Exception ex)
            {
                // Unlike the other handlers here, a failure while decoding or uploading is both
                // logged and shown to the user.
                ClsLog.Error(ex);
                PopupHelper.ShowMessage(ex.Message);
            }
        }

        private async void IconRemoveClick(object sender, RoutedEventArgs e)
        {
            // Passing null does not clear the avatar on the server. CreateUserAvatarPayload
            // replaces it with the generated lettered image, so removing an avatar uploads and
            // stores the default.
            await SaveUserAvatarAsync(null);
        }

        string CreateUserAvatarPayload(System.Windows.Media.Imaging.BitmapSource bitmap, UserInfo user)
        {
            // A null bitmap means "remove", which the payload builder turns into the default image
            // for this user.
            if (bitmap != null)
            {
                return BitmapToBase64String(bitmap);
            }

            return Convert.ToBase64String(CreateDefaultUserAvatar(user));
        }

        async Task SaveUserAvatarAsync(System.Windows.Media.Imaging.BitmapSource bitmap)
        {
            // The user is captured before the await so the result can later be matched against
            // whoever is signed in by then.
            var user = AppContext.User;
            if (user == null || avatarUpdateInProgress)
            {
                return;
            }

            // Only the session is checked here; when it has expired the timeout alert opens and no
            // upload is tried.
            if (TokenEx.HasSessionToken() == false)
            {
                mainWindow.OpenAlertTimeout();
                return;
            }

            avatarUpdateInProgress = true;
            // The menu button stays disabled for the whole post, and the finally block turns it
            // back on on every path, including the early return for a changed user.
            ProfileAvatarMenuButton.IsEnabled = false;
            try
            {
                var base64 = CreateUserAvatarPayload(bitmap, user);
                var headers = AuthenticatedRequestHeaders.Create(user);
                var updateUserIconApi = MainWindow.Instance.ApiContext.UpdateUserIcon;
                // The HTTP post runs on a thread pool thread so the UI stays responsive. The
                // Base64 string is put into the JSON fragment through the "{0}" placeholder of the
                // given format.
                var response = await Task.Run(() => updateUserIconApi.PostWithHeaderCall(
                    headers,
                    "\"face_image\":\"{0}\"",
                    base64));

                // If the signed-in user changed during the upload, the response is dropped without
                // touching that other user's data or showing any message.
                if (!ReferenceEquals(user, AppContext.User))
                {
                    return;
                }

                if (response.StatusCode == HttpStatusCode.OK)
                {
                    // The stored avatar is decoded from the exact Base64 that was sent, so the
                    // local bytes always match what the server accepted.
                    user.Avatar = Convert.FromBase64String(base64);
                    // Popups and image updates happen only while the control is loaded. If it was
                    // unloaded, only user.Avatar changes and the next GetUserInfo shows it.
                    if (IsLoaded)
                    {
                        SetAvatarImageSource(user.Avatar);
                        PopupHelper.ShowMessage(Properties.Resources.IconChanged);
                    }
                    return;
                }

                // A 407 status gets its own proxy authentication message instead of the generic
                // error text.
                if (IsLoaded && response.StatusCode == HttpStatusCode.ProxyAuthenticationRequired)
                {
                    PopupHelper.ShowProxyAuthenticationRequiredMessage();
                    return;
                }

                if (IsLoaded)
                {
                    // Shows error_discription from the JSON error body, or the raw message when
                    // that field is null. A body that is not valid JSON makes DeserializeObject
                    // throw, and the catch below then shows the exception text.
                    PopupHelper.ShowMessage(JsonConvert.DeserializeObject<APIErrResponse>(response.Message)?.error_discription ?? response.Message);
                }
            }
            catch (Exception ex)
            {
                ClsLog.Error(ex);
                // As with success, the error is shown only if the control is loaded and the same
                // user is still signed in. It is always logged.
                if (IsLoaded && ReferenceEquals(user, AppContext.User))
                {
                    PopupHelper.ShowMessage(ex.Message);
                }
            }
            finally
            {
                avatarUpdateInProgress = false;
                ProfileAvatarMenuButton.IsEnabled = true;
            }
        }

        private System.Windows.Media.Imaging.BitmapSource ImageFileOpen()
        {
            System.Windows.Forms.OpenFileDialog ofd = new System.Windows.Forms.OpenFileDialog();
            // The filter lists only bmp, jpg, png and tif, which matches the extension check in
            // the overload below.
            ofd.Filter = "Image File(*.bmp,*.jpg,*.png,*.tif)|*.bmp;*.jpg;*.png;*.tif|Bitmap(*.bmp)|*.bmp|Jpeg(*.jpg)|*.jpg|PNG(*.png)|*.png";

            // Only Cancel is treated as "no choice"; any other dialog result goes on to open
            // ofd.FileName.
            if (ofd.ShowDialog() == System.Windows.Forms.DialogResult.Cancel)
            {
                return null;
            }

            return ImageFileOpen(ofd.FileName);
        }

        private System.Windows.Media.Imaging.BitmapSource ImageFileOpen(string fileName)
        {
            if (File.Exists(fileName) == false)
            {
                return null;
            }

            // The extension is lowercased first, so "photo.PNG" is accepted. ".jpeg" and ".tiff"
            // are still rejected and return null.
            var ext = Path.GetExtension(fileName).ToLower();
            if (ext != ".bmp" && ext != ".jpg" && ext != ".png" && ext != ".tif")
            {
                return null;
            }

            using (var stream = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                // OnLoad reads all pixels before the stream is disposed, and only the first frame
                // is kept, so a multi-page TIFF gives its first page. Freeze makes the frame
                // immutable and lets the async path pass it on safely.
                var frame = BitmapDecoder.Create(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad).Frames.FirstOrDefault();
                frame?.Freeze();
                return frame;
            }
        }

        void SetAvatarImageSource(byte[] avatarBytes)
        {
            // Null or empty bytes clear the displayed image instead of trying to decode nothing.
            if (avatarBytes == null || avatarBytes.Length == 0)
            {
                Avatar.ImageSource = null;
                return;
            }

            using (var ms = new MemoryStream(avatarBytes))
            {
                // OnLoad is required because the MemoryStream is disposed at the end of the using
                // block; with a delayed cache option the frame would lose its source.
                var frame = BitmapFrame.Create(ms, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
                frame.Freeze();
                Avatar.ImageSource = frame;
            }
        }

        private System.Windows.Media.Imaging.BitmapSource CropToSquare(System.Windows.Media.Imaging.BitmapSource original)
        {
            // Takes the largest centred square. Example: 400×300 gives size 300, x = (400−300)/2 =
            // 50 and y = 0, so 50 pixels are cut from each side.
            int size = Math.Min(original.PixelWidth, original.PixelHeight);
            int x = (original.PixelWidth - size) / 2;
            int y = (original.PixelHeight - size) / 2;
            var cropped = new CroppedBitmap(original, new Int32Rect(x, y, size, size));
            cropped.Freeze();
            return cropped;
        }

        /// <summary>
        /// 指定されたBitmapSourceを指定した幅と高さにリサイズします
        /// </summary>
        /// <param name="original">リサイズ元のBitmapSource</param>
        /// <param name="width">目標の幅</param>
        /// <param name="height">目標の高さ</param>
        /// <returns>リサイズされたBitmapSource</returns>
        private System.Windows.Media.Imaging.BitmapSource ResizeBitmap(System.Windows.Media.Imaging.BitmapSource original, int width, int height)
        {
            // リサイズ用の変換を作成
            var drawingVisual = new DrawingVisual();
            // Nearest-neighbour scaling copies whole source pixels rather than blending them. The
            // target rectangle ignores aspect ratio, which is why callers crop to a square first.
            System.Windows.Media.RenderOptions.SetBitmapScalingMode(drawingVisual, BitmapScalingMode.NearestNeighbor);

            using (var dc = drawingVisual.RenderOpen())
            {
                // 背景を透明で塗りつぶす
                dc.DrawRectangle(Brushes.Transparent, null, new Rect(0, 0, width, height));

                // 元の画像を新しいサイズで描画
                dc.DrawImage(original, new Rect(0, 0, width, height));
            }

            // 新しいビットマップを作成
            var resizedBitmap = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
            resizedBitmap.Render(drawingVisual);
            resizedBitmap.Freeze(); // スレッド間での共有を可能にする

            return resizedBitmap;
        }

        private static Color ParseColorOrDefault(string colorText, Color fallback)
        {
            // Null, empty or whitespace text uses the fallback without logging.
            if (string.IsNullOrWhiteSpace(colorText))
            {
                return fallback;
            }

            try
            {
                // Accepts any string WPF's ColorConverter understands, such as "#FF3366CC" or a
                // named color. Text it rejects throws, and the catch logs it and returns the
                // fallback.
                return (Color)ColorConverter.ConvertFromString(colorText);
            }
            catch (Exception ex)
            {
                ClsLog.Error(ex);
                return fallback;
            }
        }

        private async void DeleteAccountClick(object sender, RoutedEventArgs e)
        {
            try
            {
                //-- ネットが繋がっているか確認する
                if (NetworkInterface.GetIsNetworkAvailable() == false)
                {
                    //-- 回線が接続されていない場合はメッセージ
                    PopupHelper.ShowMessage(MessageDefault.NetworkDisconnect);
                    return;
                }

                //-- トークンが切れてないか確認する
                if (TokenEx.HasSessionToken() == false)
                {
                    //-- セッション切れが発生したとき用の処理
                    mainWindow.OpenAlertTimeout();
                    return;
                }

                var dialog = new Controls.CDeleteAccount(mainWindow.RootContentDialogHost, mainWindow);

                await dialog.ShowSettingAsync();
            }
            catch (Exception ex)
            {
                ClsLog.Error(ex);
            }
        }

        /// <summary>
        /// True only when reception mode is active now or enabled in the settings, and the user's
        /// group code matches one of two hard-coded codes, ignoring case. A null user gives null
        /// codes, so the result is false.
        /// </summary>
        bool IsReceptionDesignSelectionAvailable =>
            (IsReceptionModeActive || AppContext.Settings.TransparentConversation.IsReceptionModeEnabled) &&
            (string.Equals(AppContext.User?.GroupCode, "BDP_76494", StringComparison.OrdinalIgnoreCase) ||
             string.Equals(AppContext.User?.GroupCode, "EQU_75167", StringComparison.OrdinalIgnoreCase));
        /// <summary>
        /// The account handlers use this for the dialog host and for the session timeout alert, so
        /// it must be set before any of them run.
        /// </summary>
        MainWindow mainWindow;
        bool initCompleted = false;

        bool audioOptionsInitialized;
        RecordingSettingChangeObserver recordingSettingChangeObserver;
        bool isApplyingRecordingSettingChange;

    }
}
