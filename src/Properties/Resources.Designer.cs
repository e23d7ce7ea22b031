namespace ZalreLia.Properties {
    
    
    /// <summary>
    ///   Strongly-typed and parameterized string resources.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "18.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    public class Resources {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal Resources() {
        }
        
        /// <summary>
        ///   Gets the cached ResourceManager instance used by this class.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("ZalreLia.Properties.Resources", typeof(Resources).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        /// <summary>
        ///   Overrides the current thread's CurrentUICulture property for all
        ///   resource lookups using this strongly typed resource class.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Abbreviation.
        /// </summary>
        public static string Abbreviation {
            get {
                return ResourceManager.GetString("Abbreviation", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Accept and delete user&apos;s read.
        /// </summary>
        public static string Accept {
            get {
                return ResourceManager.GetString("Accept", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Error: Access blocked due to network issue..
        /// </summary>
        public static string AccessBlockedNetworkIssue {
            get {
                return ResourceManager.GetString("AccessBlockedNetworkIssue", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Account.
        /// </summary>
        public static string Account {
            get {
                return ResourceManager.GetString("Account", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Address.
        /// </summary>
        public static string Address {
            get {
                return ResourceManager.GetString("Address", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Add window.
        /// </summary>
        public static string AddWindow {
            get {
                return ResourceManager.GetString("AddWindow", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Adjustable fluidity.
        /// </summary>
        public static string AdjustableSpeechLength {
            get {
                return ResourceManager.GetString("AdjustableSpeechLength", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to I have read and accept.
        /// </summary>
        public static string Agree {
            get {
                return ResourceManager.GetString("Agree", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Proceed to YY Caption.
        /// </summary>
        public static string AgreeContinue {
            get {
                return ResourceManager.GetString("AgreeContinue", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to AI Assistant.
        /// </summary>
        public static string AIAssistant {
            get {
                return ResourceManager.GetString("AIAssistant", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to ({0} left today, {1} left this month).
        /// </summary>
        public static string AIAssistantDays {
            get {
                return ResourceManager.GetString("AIAssistantDays", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Corrects recognition errors and punctuation (compatible with 11 languages).
        /// </summary>
        public static string AIAutoCorrectionDesc {
            get {
                return ResourceManager.GetString("AIAutoCorrectionDesc", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to AI Auto-Correction.
        /// </summary>
        public static string AIAutoSpeechCorrection {
            get {
                return ResourceManager.GetString("AIAutoSpeechCorrection", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to AI Correction.
        /// </summary>
        public static string AICorrection {
            get {
                return ResourceManager.GetString("AICorrection", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to AI Meeting Minutes.
        /// </summary>
        public static string AIMinutes {
            get {
                return ResourceManager.GetString("AIMinutes", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Edit Prompt.
        /// </summary>
        public static string AIMinutesPromptEdit {
            get {
                return ResourceManager.GetString("AIMinutesPromptEdit", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to AI File Editing.
        /// </summary>
        public static string AIPreview {
            get {
                return ResourceManager.GetString("AIPreview", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to AI Summary.
        /// </summary>
        public static string AISummary {
            get {
                return ResourceManager.GetString("AISummary", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Display a summary generated by AI.
        /// </summary>
        public static string AISummaryDesc {
            get {
                return ResourceManager.GetString("AISummaryDesc", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Display On Board Only.
        /// </summary>
        public static string AISummaryDisplayOnBoardOnly {
            get {
                return ResourceManager.GetString("AISummaryDisplayOnBoardOnly", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Display in a separate window.
        /// </summary>
        public static string AISummaryDisplaySeparateWindow {
            get {
                return ResourceManager.GetString("AISummaryDisplaySeparateWindow", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Extraction of AI Summary.
        /// </summary>
        public static string AISummaryExtraction {
            get {
                return ResourceManager.GetString("AISummaryExtraction", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Allow Keyboard Input.
        /// </summary>
        public static string AllowKeyboardInput {
            get {
                return ResourceManager.GetString("AllowKeyboardInput", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Allow whiteboard rendering.
        /// </summary>
        public static string AllowWhiteBoard {
            get {
                return ResourceManager.GetString("AllowWhiteBoard", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to In headphone mode, headphone whiteboard rendering is allowed.
        /// </summary>
        public static string AllowWhiteBoardHint {
            get {
                return ResourceManager.GetString("AllowWhiteBoardHint", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Already registered.
        /// </summary>
        public static string AlreadyRegisteredReading {
            get {
                return ResourceManager.GetString("AlreadyRegisteredReading", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Alt Text.
        /// </summary>
        public static string AlternativeText {
            get {
                return ResourceManager.GetString("AlternativeText", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Alt text has been created.
        /// </summary>
        public static string AltTextCreated {
            get {
                return ResourceManager.GetString("AltTextCreated", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Please enter English for Title and Content.
        /// </summary>
        public static string AltTextInputCompleteHint {
            get {
                return ResourceManager.GetString("AltTextInputCompleteHint", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to The latest data could not be retrieved..
        /// </summary>
        public static string AltTextLoadFailed {
            get {
                return ResourceManager.GetString("AltTextLoadFailed", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Alt Text Registration.
        /// </summary>
        public static string AltTextRegistration {
            get {
                return ResourceManager.GetString("AltTextRegistration", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Translation Content.
        /// </summary>
        public static string AmountOfInformation {
            get {
                return ResourceManager.GetString("AmountOfInformation", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Announcement Mode.
        /// </summary>
        public static string AnnouncementMode {
            get {
                return ResourceManager.GetString("AnnouncementMode", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to When using an external display or teleprompter, hide the PC window to init cancellation.
        /// </summary>
        public static string AnnouncementModeDesc {
            get {
                return ResourceManager.GetString("AnnouncementModeDesc", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to To get an accurate display of UI, please disable Announcement Mode.
        /// </summary>
        public static string AnnouncementTooltip {
            get {
                return ResourceManager.GetString("AnnouncementTooltip", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Operation timed out because another user is editing.
        /// </summary>
        public static string AnotherUserEditing {
            get {
                return ResourceManager.GetString("AnotherUserEditing", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Are you sure you want to exit the application?.
        /// </summary>
        public static string AppExitConfirm {
            get {
                return ResourceManager.GetString("AppExitConfirm", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to The application has been closed..
        /// </summary>
        public static string ApplicationClosed {
            get {
                return ResourceManager.GetString("ApplicationClosed", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Arabic.
        /// </summary>
        public static string Arabic {
            get {
                return ResourceManager.GetString("Arabic", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Authentication failed..
        /// </summary>
        public static string AuthenticationFailed {
            get {
                return ResourceManager.GetString("AuthenticationFailed", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Automatic authentication for Speech Services failed..
        /// </summary>
        public static string AuthenticationFailedSpeechService {
            get {
                return ResourceManager.GetString("AuthenticationFailedSpeechService", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Automatically follow OS settings.
        /// </summary>
        public static string AutoFollowOSAudioSettings {
            get {
                return ResourceManager.GetString("AutoFollowOSAudioSettings", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Audio ducking enabled when headphones are used.
        /// </summary>
        public static string AutoFollowOSAudioSettingsDesc {
            get {
                return ResourceManager.GetString("AutoFollowOSAudioSettingsDesc", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Battery Save Mode.
        /// </summary>
        public static string BatterySaveMode {
            get {
                return ResourceManager.GetString("BatterySaveMode", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Stops recognition when the screen is locked to avoid unexpected usage.
        /// </summary>
        public static string BatterySaveModeDesc {
            get {
                return ResourceManager.GetString("BatterySaveModeDesc", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Auto-follow OS keyboard layout.
        /// </summary>
        public static string AutoLanguageSwitch {
            get {
                return ResourceManager.GetString("AutoLanguageSwitch", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to 
        ///Syntax and file format are 
        ///automatically switched depending 
        ///on the OSs input language.
        /// </summary>
        public static string AutoLanguageSwitchDesc {
            get {
                return ResourceManager.GetString("AutoLanguageSwitchDesc", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Automatic.
        /// </summary>
        public static string Automatic {
            get {
                return ResourceManager.GetString("Automatic", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Automatically extracts speaker only if sound is detected..
        /// </summary>
        public static string AutomaticallyIdentifyHumanVoice {
            get {
                return ResourceManager.GetString("AutomaticallyIdentifyHumanVoice", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Auto scroll enable/disable.
        /// </summary>
        public static string AutoScrollOnOff {
            get {
                return ResourceManager.GetString("AutoScrollOnOff", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Auto scroll on/off.
        /// </summary>
        public static string AutoScrollToggle {
            get {
                return ResourceManager.GetString("AutoScrollToggle", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Background color.
        /// </summary>
        public static string BackgroundTheme {
            get {
                return ResourceManager.GetString("BackgroundTheme", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to BgColor.
        /// </summary>
        public static string BgColor {
            get {
                return ResourceManager.GetString("BgColor", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to BgTransparency.
        /// </summary>
        public static string BgTransparency {
            get {
                return ResourceManager.GetString("BgTransparency", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to BorderColor.
        /// </summary>
        public static string BorderColor {
            get {
                return ResourceManager.GetString("BorderColor", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Borderless Mode.
        /// </summary>
        public static string BorderMode {
            get {
                return ResourceManager.GetString("BorderMode", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to In borderless mode, resizing, moving, and minimizing the window by mouse operations are disabled.
        /// </summary>
        public static string BorderModeOn {
            get {
                return ResourceManager.GetString("BorderModeOn", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Brazil.
        /// </summary>
        public static string Brazil {
            get {
                return ResourceManager.GetString("Brazil", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Error retrieving web browser. Adobe Reader PDF Viewer is required for AI Minutes features. (It was not opened because the PDF file is password-protected by the system.).
        /// </summary>
        public static string BrowserInitializationFailed {
            get {
                return ResourceManager.GetString("BrowserInitializationFailed", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Bulk Edit Speaker Names.
        /// </summary>
        public static string BulkEditSpeakerNames {
            get {
                return ResourceManager.GetString("BulkEditSpeakerNames", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Malay.
        /// </summary>
        public static string Burma {
            get {
                return ResourceManager.GetString("Burma", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Cancel.
        /// </summary>
        public static string Cancel {
            get {
                return ResourceManager.GetString("Cancel", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Voice recognition failed. Please try again.
        ///
        ///If the issue persists, we recommend using a YY Editor on your PC to save the subtitles..
        /// </summary>
        public static string CannotStartVoiceRecognition {
            get {
                return ResourceManager.GetString("CannotStartVoiceRecognition", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Hongkong.
        /// </summary>
        public static string Cantonese {
            get {
                return ResourceManager.GetString("Cantonese", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Change.
        /// </summary>
        public static string Change {
            get {
                return ResourceManager.GetString("Change", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Change the content and prompt the task of AI Meeting Minutes..
        /// </summary>
        public static string ChangeAIMeetingPrompt {
            get {
                return ResourceManager.GetString("ChangeAIMeetingPrompt", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to * It does not affect past content..
        /// </summary>
        public static string ChangeColorHint {
            get {
                return ResourceManager.GetString("ChangeColorHint", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Select the icons used on the panel..
        /// </summary>
        public static string ChangeIcon {
            get {
                return ResourceManager.GetString("ChangeIcon", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Change the displayed meeting name..
        /// </summary>
        public static string ChangeMeetingName {
            get {
                return ResourceManager.GetString("ChangeMeetingName", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Error: Failed to change session name..
        /// </summary>
        public static string ChangeMeetingNameFailed {
            get {
                return ResourceManager.GetString("ChangeMeetingNameFailed", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Change Meeting Participants.
        /// </summary>
        public static string ChangeMeetingParticipants {
            get {
                return ResourceManager.GetString("ChangeMeetingParticipants", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Change.
        /// </summary>
        public static string ChangeParticipant {
            get {
                return ResourceManager.GetString("ChangeParticipant", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Change Password.
        /// </summary>
        public static string ChangePassword {
            get {
                return ResourceManager.GetString("ChangePassword", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Please enter your new password..
        /// </summary>
        public static string ChangePasswordInstruction {
            get {
                return ResourceManager.GetString("ChangePasswordInstruction", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Are you sure you want to change the settings?.
        /// </summary>
        public static string ChangeSettingsPrompt {
            get {
                return ResourceManager.GetString("ChangeSettingsPrompt", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Change Display Name.
        /// </summary>
        public static string ChangeUserName {
            get {
                return ResourceManager.GetString("ChangeUserName", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Checked.
        /// </summary>
        public static string CheckboxChecked {
            get {
                return ResourceManager.GetString("CheckboxChecked", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Check Network.
        /// </summary>
        public static string CheckNetwork {
            get {
                return ResourceManager.GetString("CheckNetwork", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Check network requirements.
        /// </summary>
        public static string CheckNetworkRequirements {
            get {
                return ResourceManager.GetString("CheckNetworkRequirements", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Check Terms of Service &amp; Privacy Policy.
        /// </summary>
        public static string CheckNewTerms {
            get {
                return ResourceManager.GetString("CheckNewTerms", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Terms or privacy policy have been updated..
        /// </summary>
        public static string CheckNewTermsMessage {
            get {
                return ResourceManager.GetString("CheckNewTermsMessage", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Check Participants.
        /// </summary>
        public static string CheckParticipants {
            get {
                return ResourceManager.GetString("CheckParticipants", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Chinese.
        /// </summary>
        public static string Chinese {
            get {
                return ResourceManager.GetString("Chinese", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to (Warning) Clear all messages.
        /// </summary>
        public static string ClearAllMessagesConfirm {
            get {
                return ResourceManager.GetString("ClearAllMessagesConfirm", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Clear display.
        /// </summary>
        public static string ClearDisplay {
            get {
                return ResourceManager.GetString("ClearDisplay", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Password copy failed.
        /// </summary>
        public static string ClipboardCopyFailed {
            get {
                return ResourceManager.GetString("ClipboardCopyFailed", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Expand/Collapse.
        /// </summary>
        public static string CollapseAndExpand {
            get {
                return ResourceManager.GetString("CollapseAndExpand", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Color.
        /// </summary>
        public static string Color {
            get {
                return ResourceManager.GetString("Color", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Color-coded messages.
        /// </summary>
        public static string ColorCodingMessages {
            get {
                return ResourceManager.GetString("ColorCodingMessages", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Color messages by user.
        /// </summary>
        public static string ColorCodingMessagesByUser {
            get {
                return ResourceManager.GetString("ColorCodingMessagesByUser", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Color messages by user, up to 6 different colors. Assigned by order logged in.
        ///If more users log in, the 6 colors will be repeated.
        /// </summary>
        public static string ColorCodingNote {
            get {
                return ResourceManager.GetString("ColorCodingNote", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Common settings.
        /// </summary>
        public static string Common {
            get {
                return ResourceManager.GetString("Common", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Must not contain sensitive information such as personal or client details..
        /// </summary>
        public static string ConfidentialInfoRestriction {
            get {
                return ResourceManager.GetString("ConfidentialInfoRestriction", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Delete &quot;{0}&quot;?.
        /// </summary>
        public static string ConfirmDeleteAltText {
            get {
                return ResourceManager.GetString("ConfirmDeleteAltText", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Confirm password.
        /// </summary>
        public static string ConfirmNewPassword {
            get {
                return ResourceManager.GetString("ConfirmNewPassword", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Save Changes?.
        /// </summary>
        public static string ConfirmSaveAfterEdit {
            get {
                return ResourceManager.GetString("ConfirmSaveAfterEdit", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Connect.
        /// </summary>
        public static string Connect {
            get {
                return ResourceManager.GetString("Connect", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Connection Check.
        /// </summary>
        public static string ConnectionCheck {
            get {
                return ResourceManager.GetString("ConnectionCheck", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Content.
        /// </summary>
        public static string Content {
            get {
                return ResourceManager.GetString("Content", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Copied to the clipboard.
        /// </summary>
        public static string CopiedToClipboard {
            get {
                return ResourceManager.GetString("CopiedToClipboard", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Copy to clipboard.
        /// </summary>
        public static string CopyToClipboard {
            get {
                return ResourceManager.GetString("CopyToClipboard", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Create Account.
        /// </summary>
        public static string CreateAccount {
            get {
                return ResourceManager.GetString("CreateAccount", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Create AI Graphic Recorder.
        /// </summary>
        public static string CreateAIGraphicRecorder {
            get {
                return ResourceManager.GetString("CreateAIGraphicRecorder", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to URL Invitation Generate.
        /// </summary>
        public static string CreateInvitationURL {
            get {
                return ResourceManager.GetString("CreateInvitationURL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Create Lite User.
        /// </summary>
        public static string CreateLiteUser {
            get {
                return ResourceManager.GetString("CreateLiteUser", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Create meeting minutes with AI.
        /// </summary>
        public static string CreateMeetingMinutes {
            get {
                return ResourceManager.GetString("CreateMeetingMinutes", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Create session with password.
        /// </summary>
        public static string CreateRestrictedMeeting {
            get {
                return ResourceManager.GetString("CreateRestrictedMeeting", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Error: CreatingAccountNotAllowed.
        /// </summary>
        public static string CreatingAccountNotAllowed {
            get {
                return ResourceManager.GetString("CreatingAccountNotAllowed", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Current session password: {0}.
        /// </summary>
        public static string CurrentMeetingPassword {
            get {
                return ResourceManager.GetString("CurrentMeetingPassword", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Current password.
        /// </summary>
        public static string CurrentPassword {
            get {
                return ResourceManager.GetString("CurrentPassword", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Current password is incorrect..
        /// </summary>
        public static string CurrentPasswordIncorrect {
            get {
                return ResourceManager.GetString("CurrentPasswordIncorrect", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Czech.
        /// </summary>
        public static string Czech {
            get {
                return ResourceManager.GetString("Czech", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to You have reached the AI usage limit for today. You can use the AI again after the daily limit resets..
        /// </summary>
        public static string DailyAIUsageLimitReached {
            get {
                return ResourceManager.GetString("DailyAIUsageLimitReached", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to The maximum available voice recognition usage for today has been exceeded. You can resume using voice recognition after the daily reset..
        /// </summary>
        public static string DailyVoiceRecognitionLimitExceeded {
            get {
                return ResourceManager.GetString("DailyVoiceRecognitionLimitExceeded", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Danish.
        /// </summary>
        public static string Danish {
            get {
                return ResourceManager.GetString("Danish", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Dark.
        /// </summary>
        public static string Dark {
            get {
                return ResourceManager.GetString("Dark", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to yyyy/MM/dd.
        /// </summary>
        public static string DateFormat {
            get {
                return ResourceManager.GetString("DateFormat", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Date.
        /// </summary>
        public static string DateTime {
            get {
                return ResourceManager.GetString("DateTime", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Delete.
        /// </summary>
        public static string Delete {
            get {
                return ResourceManager.GetString("Delete", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Delete account.
        /// </summary>
        public static string DeleteAccount {
            get {
                return ResourceManager.GetString("DeleteAccount", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Deleting your account will permanently remove all saved data that is available under this account. Are you sure you want to delete this account?.
        /// </summary>
        public static string DeleteAccountMessage {
            get {
                return ResourceManager.GetString("DeleteAccountMessage", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Initialize to default value.
        /// </summary>
        public static string DeleteColor {
            get {
                return ResourceManager.GetString("DeleteColor", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Deletion Completed!.
        /// </summary>
        public static string DeleteCompleted {
            get {
                return ResourceManager.GetString("DeleteCompleted", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Are you sure you want to delete?.
        /// </summary>
        public static string DeleteConfirm {
            get {
                return ResourceManager.GetString("DeleteConfirm", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Deletion failed!.
        /// </summary>
        public static string DeleteFailed {
            get {
                return ResourceManager.GetString("DeleteFailed", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Delete Message.
        /// </summary>
        public static string DeleteMessage {
            get {
                return ResourceManager.GetString("DeleteMessage", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Delete selected meeting.
        /// </summary>
        public static string DeleteSelectedMeetings {
            get {
                return ResourceManager.GetString("DeleteSelectedMeetings", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Delete Summary.
        /// </summary>
        public static string DeleteSummary {
            get {
                return ResourceManager.GetString("DeleteSummary", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Delete Participants.
        /// </summary>
        public static string DeleteTarget {
            get {
                return ResourceManager.GetString("DeleteTarget", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Delete User.
        /// </summary>
        public static string DeleteUser {
            get {
                return ResourceManager.GetString("DeleteUser", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Client Settings.
        /// </summary>
        public static string DesktopSubtitleSettings {
            get {
                return ResourceManager.GetString("DesktopSubtitleSettings", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Microphone: {0} / System output: {1}.
        /// </summary>
        public static string DeviceInfo {
            get {
                return ResourceManager.GetString("DeviceInfo", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Diarization Content.
        /// </summary>
        public static string DiarizationContent {
            get {
                return ResourceManager.GetString("DiarizationContent", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Failed to retrieve background dictionary!.
        /// </summary>
        public static string DictionaryDownloadFailure {
            get {
                return ResourceManager.GetString("DictionaryDownloadFailure", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Successfully retrieved background dictionary!.
        /// </summary>
        public static string DictionaryDownloadSuccess {
            get {
                return ResourceManager.GetString("DictionaryDownloadSuccess", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Failed to import dictionary file!.
        /// </summary>
        public static string DictionaryImportFailure {
            get {
                return ResourceManager.GetString("DictionaryImportFailure", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Successfully imported dictionary file!.
        /// </summary>
        public static string DictionaryImportSuccess {
            get {
                return ResourceManager.GetString("DictionaryImportSuccess", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to User Dictionary List.
        /// </summary>
        public static string DictionaryList {
            get {
                return ResourceManager.GetString("DictionaryList", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to No compatible dictionary files found in Captioning folder!.
        /// </summary>
        public static string DictionaryNo {
            get {
                return ResourceManager.GetString("DictionaryNo", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Used in Announcement Mode.
        /// </summary>
        public static string DictionaryTooltip {
            get {
                return ResourceManager.GetString("DictionaryTooltip", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Dictionary update.
        /// </summary>
        public static string DictionaryUpdate {
            get {
                return ResourceManager.GetString("DictionaryUpdate", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Failed to upload dictionary file!.
        /// </summary>
        public static string DictionaryUploadFailure {
            get {
                return ResourceManager.GetString("DictionaryUploadFailure", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Successfully uploaded dictionary file!.
        /// </summary>
        public static string DictionaryUploadSuccess {
            get {
                return ResourceManager.GetString("DictionaryUploadSuccess", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Disable Speech Recognition.
        /// </summary>
        public static string DisableSpeechRecognition {
            get {
                return ResourceManager.GetString("DisableSpeechRecognition", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Display Margins.
        /// </summary>
        public static string DisplayMargins {
            get {
                return ResourceManager.GetString("DisplayMargins", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Display name.
        /// </summary>
        public static string DisplayName {
            get {
                return ResourceManager.GetString("DisplayName", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Display on top.
        /// </summary>
        public static string DisplayOnTop {
            get {
                return ResourceManager.GetString("DisplayOnTop", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Clear.
        /// </summary>
        public static string DoClear {
            get {
                return ResourceManager.GetString("DoClear", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Close.
        /// </summary>
        public static string DoClose {
            get {
                return ResourceManager.GetString("DoClose", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Delete.
        /// </summary>
        public static string DoDelete {
            get {
                return ResourceManager.GetString("DoDelete", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Exit.
        /// </summary>
        public static string DoExit {
            get {
                return ResourceManager.GetString("DoExit", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to I&apos;ll do it later.
        /// </summary>
        public static string DoItLater {
            get {
                return ResourceManager.GetString("DoItLater", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Logout.
        /// </summary>
        public static string DoLogout {
            get {
                return ResourceManager.GetString("DoLogout", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Use.
        /// </summary>
        public static string DoUse {
            get {
                return ResourceManager.GetString("DoUse", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Download.
        /// </summary>
        public static string Download {
            get {
                return ResourceManager.GetString("Download", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Dictionary Download.
        /// </summary>
        public static string DownloadDictionary {
            get {
                return ResourceManager.GetString("DownloadDictionary", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Retrieve a background dictionary with a reading pronunciation registered..
        /// </summary>
        public static string DownloadUserDictionary {
            get {
                return ResourceManager.GetString("DownloadUserDictionary", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to There is already an instance of this application running on this device. Please only use one instance of the application per device alongside YY Editor on your PC only..
        /// </summary>
        public static string DuplicateAppNotification {
            get {
                return ResourceManager.GetString("DuplicateAppNotification", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Edit.
        /// </summary>
        public static string Edit {
            get {
                return ResourceManager.GetString("Edit", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Edit User Dictionary.
        /// </summary>
        public static string EditDictionary {
            get {
                return ResourceManager.GetString("EditDictionary", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Note:Edited.
        /// </summary>
        public static string EditedRemarks {
            get {
                return ResourceManager.GetString("EditedRemarks", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to (Test) Acceptance Test is currently in progress and the editing function has been suspended..
        /// </summary>
        public static string EditMessage {
            get {
                return ResourceManager.GetString("EditMessage", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Edit Proxy.
        /// </summary>
        public static string EditProxy {
            get {
                return ResourceManager.GetString("EditProxy", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Edit Speaker Name .
        /// </summary>
        public static string EditSpeakerName {
            get {
                return ResourceManager.GetString("EditSpeakerName", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Email Address.
        /// </summary>
        public static string EmailAddress {
            get {
                return ResourceManager.GetString("EmailAddress", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Email has been sent, please check.
        /// </summary>
        public static string EmailSent {
            get {
                return ResourceManager.GetString("EmailSent", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Enable.
        /// </summary>
        public static string Enable {
            get {
                return ResourceManager.GetString("Enable", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Enable this feature.
        /// </summary>
        public static string EnableFeature {
            get {
                return ResourceManager.GetString("EnableFeature", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Enable Speech Recognition.
        /// </summary>
        public static string EnableSpeechRecognition {
            get {
                return ResourceManager.GetString("EnableSpeechRecognition", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to End Session.
        /// </summary>
        public static string EndMeeting {
            get {
                return ResourceManager.GetString("EndMeeting", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Are you sure you want to end this session?.
        /// </summary>
        public static string EndMeetingConfirm {
            get {
                return ResourceManager.GetString("EndMeetingConfirm", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Are you sure you want to end the session?.
        /// </summary>
        public static string EndMeetingPrompt {
            get {
                return ResourceManager.GetString("EndMeetingPrompt", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to English.
        /// </summary>
        public static string English {
            get {
                return ResourceManager.GetString("English", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Indian.
        /// </summary>
        public static string Enindia {
            get {
                return ResourceManager.GetString("Enindia", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Enter any value.
        /// </summary>
        public static string EnterAnyValue {
            get {
                return ResourceManager.GetString("EnterAnyValue", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Entered.
        /// </summary>
        public static string Entered {
            get {
                return ResourceManager.GetString("Entered", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Enter your email.
        /// </summary>
        public static string EnterEmail {
            get {
                return ResourceManager.GetString("EnterEmail", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Enter font size (The set value will be reduced in the event of overflow).
        /// </summary>
        public static string EnterFontSize {
            get {
                return ResourceManager.GetString("EnterFontSize", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Enter group ID.
        /// </summary>
        public static string EnterGroupID {
            get {
                return ResourceManager.GetString("EnterGroupID", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Enter session name..
        /// </summary>
        public static string EnterMeetingName {
            get {
                return ResourceManager.GetString("EnterMeetingName", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Enter session password..
        /// </summary>
        public static string EnterMeetingPassword {
            get {
                return ResourceManager.GetString("EnterMeetingPassword", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Enter Session Room Number.
        /// </summary>
        public static string EnterMeetingRoom {
            get {
                return ResourceManager.GetString("EnterMeetingRoom", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Enter password.
        /// </summary>
        public static string EnterPassword {
            get {
                return ResourceManager.GetString("EnterPassword", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Enter password confirmation.
        /// </summary>
        public static string EnterPasswordConfirmation {
            get {
                return ResourceManager.GetString("EnterPasswordConfirmation", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Enter your name.
        /// </summary>
        public static string EnterUserName {
            get {
                return ResourceManager.GetString("EnterUserName", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Error.
        /// </summary>
        public static string Error {
            get {
                return ResourceManager.GetString("Error", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to The maximum available voice recognition usage for today has been exceeded..
        /// </summary>
        public static string ExceededDailyVoiceRecognition {
            get {
                return ResourceManager.GetString("ExceededDailyVoiceRecognition", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to The maximum available voice recognition usage for this month has been exceeded..
        /// </summary>
        public static string ExceededMonthlyVoiceRecognition {
            get {
                return ResourceManager.GetString("ExceededMonthlyVoiceRecognition", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Leave Meeting.
        /// </summary>
        public static string ExitMeeting {
            get {
                return ResourceManager.GetString("ExitMeeting", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Export.
        /// </summary>
        public static string Export {
            get {
                return ResourceManager.GetString("Export", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Outputs the content of the current session to a CSV file..
        /// </summary>
        public static string ExportMeetingContents {
            get {
                return ResourceManager.GetString("ExportMeetingContents", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Export Form Setting.
        /// </summary>
        public static string ExportSetting {
            get {
                return ResourceManager.GetString("ExportSetting", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Extraction of AI Summary.
        /// </summary>
        public static string ExtractionofAISummary {
            get {
                return ResourceManager.GetString("ExtractionofAISummary", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Failed to open..
        /// </summary>
        public static string FailedToOpen {
            get {
                return ResourceManager.GetString("FailedToOpen", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Failed to Regist.
        /// </summary>
        public static string FailedToRegist {
            get {
                return ResourceManager.GetString("FailedToRegist", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Failed to retrieve participants..
        /// </summary>
        public static string FailedToRetrieveParticipants {
            get {
                return ResourceManager.GetString("FailedToRetrieveParticipants", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Fast.
        /// </summary>
        public static string Fast {
            get {
                return ResourceManager.GetString("Fast", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to File is not valid.
        /// </summary>
        public static string FileNotValid {
            get {
                return ResourceManager.GetString("FileNotValid", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Finnish.
        /// </summary>
        public static string Finnish {
            get {
                return ResourceManager.GetString("Finnish", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Fix bottom.
        /// </summary>
        public static string FixImageBottom {
            get {
                return ResourceManager.GetString("FixImageBottom", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Fix left.
        /// </summary>
        public static string FixImageLeft {
            get {
                return ResourceManager.GetString("FixImageLeft", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Fix right.
        /// </summary>
        public static string FixImageRight {
            get {
                return ResourceManager.GetString("FixImageRight", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Fix top.
        /// </summary>
        public static string FixImageTop {
            get {
                return ResourceManager.GetString("FixImageTop", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Obey operational rules.
        /// </summary>
        public static string FollowOperationalRules {
            get {
                return ResourceManager.GetString("FollowOperationalRules", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Font Color.
        /// </summary>
        public static string FontColor {
            get {
                return ResourceManager.GetString("FontColor", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Font size.
        /// </summary>
        public static string FontSize {
            get {
                return ResourceManager.GetString("FontSize", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Forgot your password?.
        /// </summary>
        public static string ForgotPassword {
            get {
                return ResourceManager.GetString("ForgotPassword", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to France.
        /// </summary>
        public static string France {
            get {
                return ResourceManager.GetString("France", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Graphical Recording.
        /// </summary>
        public static string GenerateAIGrareco {
            get {
                return ResourceManager.GetString("GenerateAIGrareco", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Hourly AI Graphic Recorder.
        /// </summary>
        public static string GenerateAIGrarecoPeriodically {
            get {
                return ResourceManager.GetString("GenerateAIGrarecoPeriodically", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to (Beta) Generate search data.
        /// </summary>
        public static string GenerateSearchData {
            get {
                return ResourceManager.GetString("GenerateSearchData", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Generating.
        /// </summary>
        public static string Generating {
            get {
                return ResourceManager.GetString("Generating", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Generating AI Graphic Recorder.
        /// </summary>
        public static string GeneratingAIGrareco {
            get {
                return ResourceManager.GetString("GeneratingAIGrareco", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to generating graphic recording..
        /// </summary>
        public static string GeneratingAIGrarecoTips {
            get {
                return ResourceManager.GetString("GeneratingAIGrarecoTips", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to generation failed!.
        /// </summary>
        public static string GenerationFailed {
            get {
                return ResourceManager.GetString("GenerationFailed", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to It may take several minutes until it is completed..
        /// </summary>
        public static string GenerationHint1 {
            get {
                return ResourceManager.GetString("GenerationHint1", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Number of Retries (Max 5).
        /// </summary>
        public static string GenerationHint2 {
            get {
                return ResourceManager.GetString("GenerationHint2", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Generation Settings.
        /// </summary>
        public static string GenerationSettings {
            get {
                return ResourceManager.GetString("GenerationSettings", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Germany.
        /// </summary>
        public static string Germany {
            get {
                return ResourceManager.GetString("Germany", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Group ID.
        /// </summary>
        public static string GroupID {
            get {
                return ResourceManager.GetString("GroupID", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Unable to create session: invalid group ID.
        /// </summary>
        public static string GroupIDDoesNotExist {
            get {
                return ResourceManager.GetString("GroupIDDoesNotExist", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Server group id is not same..
        /// </summary>
        public static string GroupIDDoesNotMatch {
            get {
                return ResourceManager.GetString("GroupIDDoesNotMatch", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Create a session that uses a group ID. The session can only be joined by users with the same group ID..
        /// </summary>
        public static string GroupIDMeetingOnlyDesc {
            get {
                return ResourceManager.GetString("GroupIDMeetingOnlyDesc", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Group Name.
        /// </summary>
        public static string GroupName {
            get {
                return ResourceManager.GetString("GroupName", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to has.
        /// </summary>
        public static string Has {
            get {
                return ResourceManager.GetString("Has", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Hide All Past Messages.
        /// </summary>
        public static string HideAllMessages {
            get {
                return ResourceManager.GetString("HideAllMessages", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Feel free to freely draw lines and figures on the screen. 
        ///
        ///It is displayed only on this device..
        /// </summary>
        public static string HideImage {
            get {
                return ResourceManager.GetString("HideImage", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Hide Summary.
        /// </summary>
        public static string HideSummary {
            get {
                return ResourceManager.GetString("HideSummary", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to (Warning) CPU load is high.
        /// </summary>
        public static string HighCPULoad {
            get {
                return ResourceManager.GetString("HighCPULoad", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to (Caution) Memory load is high.
        /// </summary>
        public static string HighMemoryLoad {
            get {
                return ResourceManager.GetString("HighMemoryLoad", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Hindi.
        /// </summary>
        public static string Hindi {
            get {
                return ResourceManager.GetString("Hindi", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Host.
        /// </summary>
        public static string Host {
            get {
                return ResourceManager.GetString("Host", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Host and Join Session.
        /// </summary>
        public static string HostAndJoinMeeting {
            get {
                return ResourceManager.GetString("HostAndJoinMeeting", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Host a New Session.
        /// </summary>
        public static string HostingNewMeetingDesc {
            get {
                return ResourceManager.GetString("HostingNewMeetingDesc", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Host a new session and join the session..
        /// </summary>
        public static string HostingNewMeetingDesc2 {
            get {
                return ResourceManager.GetString("HostingNewMeetingDesc2", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Host Session.
        /// </summary>
        public static string HostMeeting {
            get {
                return ResourceManager.GetString("HostMeeting", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Host a New Session.
        /// </summary>
        public static string HostNewMeeting {
            get {
                return ResourceManager.GetString("HostNewMeeting", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Host a new session or join an ongoing session..
        /// </summary>
        public static string HostNewOrRejoinMeetingHosted {
            get {
                return ResourceManager.GetString("HostNewOrRejoinMeetingHosted", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Host Output.
        /// </summary>
        public static string HostOutput {
            get {
                return ResourceManager.GetString("HostOutput", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to hour.
        /// </summary>
        public static string Hour {
            get {
                return ResourceManager.GetString("Hour", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to hours.
        /// </summary>
        public static string Hours {
            get {
                return ResourceManager.GetString("Hours", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Icon changed.
        /// </summary>
        public static string IconChanged {
            get {
                return ResourceManager.GetString("IconChanged", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Speaker identification.
        /// </summary>
        public static string IdentifiedSpeaker {
            get {
                return ResourceManager.GetString("IdentifiedSpeaker", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Foreign Words.
        /// </summary>
        public static string Idioms {
            get {
                return ResourceManager.GetString("Idioms", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Import.
        /// </summary>
        public static string Import {
            get {
                return ResourceManager.GetString("Import", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Import User Dictionary.
        /// </summary>
        public static string ImportDictionary {
            get {
                return ResourceManager.GetString("ImportDictionary", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Dictionary file has been imported..
        /// </summary>
        public static string ImportedDictionary {
            get {
                return ResourceManager.GetString("ImportedDictionary", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Import File.
        /// </summary>
        public static string ImportFile {
            get {
                return ResourceManager.GetString("ImportFile", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Incorrect password.
        /// </summary>
        public static string IncorrectPassword {
            get {
                return ResourceManager.GetString("IncorrectPassword", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Indonesia.
        /// </summary>
        public static string Indonesia {
            get {
                return ResourceManager.GetString("Indonesia", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Please inform participants before starting recording.
        /// </summary>
        public static string InformParticipantsBeforeRecording {
            get {
                return ResourceManager.GetString("InformParticipantsBeforeRecording", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Initialize Panel.
        /// </summary>
        public static string InitializePanel {
            get {
                return ResourceManager.GetString("InitializePanel", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Initialize Panel Settings.
        /// </summary>
        public static string InitializePanelSettings {
            get {
                return ResourceManager.GetString("InitializePanelSettings", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Initialize Settings.
        /// </summary>
        public static string InitializeSettings {
            get {
                return ResourceManager.GetString("InitializeSettings", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Enter a new word (input can be either kanji or hiragana)..
        /// </summary>
        public static string InputWord {
            get {
                return ResourceManager.GetString("InputWord", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Please enter the reading in hiragana..
        /// </summary>
        public static string InputWordReading {
            get {
                return ResourceManager.GetString("InputWordReading", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to An internal server error occurred. Please try again later..
        /// </summary>
        public static string InternalServerProblem {
            get {
                return ResourceManager.GetString("InternalServerProblem", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Interval for generation.
        /// </summary>
        public static string IntervalForGeneration {
            get {
                return ResourceManager.GetString("IntervalForGeneration", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Invalid address.
        /// </summary>
        public static string InvalidAddress {
            get {
                return ResourceManager.GetString("InvalidAddress", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Invalid email format, please enter correct email.
        /// </summary>
        public static string InvalidEmailFormat {
            get {
                return ResourceManager.GetString("InvalidEmailFormat", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Invalid ID.
        /// </summary>
        public static string InvalidID {
            get {
                return ResourceManager.GetString("InvalidID", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Invalid code..
        /// </summary>
        public static string InvalidMeetingCode {
            get {
                return ResourceManager.GetString("InvalidMeetingCode", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Invalid proxy address or port number.
        /// </summary>
        public static string InvalidProxyFormat {
            get {
                return ResourceManager.GetString("InvalidProxyFormat", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Generate Invitation Code.
        /// </summary>
        public static string InviteWithMeetingCode {
            get {
                return ResourceManager.GetString("InviteWithMeetingCode", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Access blocked. This IP address is not allowed to be used..
        /// </summary>
        public static string IPAddressNotAllowed {
            get {
                return ResourceManager.GetString("IPAddressNotAllowed", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Italy.
        /// </summary>
        public static string Italy {
            get {
                return ResourceManager.GetString("Italy", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Japanese.
        /// </summary>
        public static string Japanese {
            get {
                return ResourceManager.GetString("Japanese", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Join Session.
        /// </summary>
        public static string JoinMeeting {
            get {
                return ResourceManager.GetString("JoinMeeting", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Please scan the QR code displayed on the custom display or other device..
        /// </summary>
        public static string JoinMeetingInstruction {
            get {
                return ResourceManager.GetString("JoinMeetingInstruction", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Enter the session most recently hosted by you..
        /// </summary>
        public static string JoinMeetingTooltip {
            get {
                return ResourceManager.GetString("JoinMeetingTooltip", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Join Ongoing Session.
        /// </summary>
        public static string JoinOngoingMeeting {
            get {
                return ResourceManager.GetString("JoinOngoingMeeting", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Kannada.
        /// </summary>
        public static string Kannada {
            get {
                return ResourceManager.GetString("Kannada", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Khmer.
        /// </summary>
        public static string Khmer {
            get {
                return ResourceManager.GetString("Khmer", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Korea.
        /// </summary>
        public static string Korea {
            get {
                return ResourceManager.GetString("Korea", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Landscape.
        /// </summary>
        public static string Landscape {
            get {
                return ResourceManager.GetString("Landscape", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Language.
        /// </summary>
        public static string Language {
            get {
                return ResourceManager.GetString("Language", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Laos.
        /// </summary>
        public static string Laos {
            get {
                return ResourceManager.GetString("Laos", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Launch YY Editor.
        /// </summary>
        public static string LaunchYYEditor {
            get {
                return ResourceManager.GetString("LaunchYYEditor", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Layout Direction.
        /// </summary>
        public static string LayoutDirection {
            get {
                return ResourceManager.GetString("LayoutDirection", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Leave Session.
        /// </summary>
        public static string LeaveMeeting {
            get {
                return ResourceManager.GetString("LeaveMeeting", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Left.
        /// </summary>
        public static string Left {
            get {
                return ResourceManager.GetString("Left", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to License.
        /// </summary>
        public static string License {
            get {
                return ResourceManager.GetString("License", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Light.
        /// </summary>
        public static string Light {
            get {
                return ResourceManager.GetString("Light", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Log In.
        /// </summary>
        public static string Login {
            get {
                return ResourceManager.GetString("Login", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Login failed. Please check your login details..
        /// </summary>
        public static string LoginFailed {
            get {
                return ResourceManager.GetString("LoginFailed", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Login with Lite user.
        /// </summary>
        public static string LoginLiteUser {
            get {
                return ResourceManager.GetString("LoginLiteUser", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Log In to an Account.
        /// </summary>
        public static string LoginScreenTitle {
            get {
                return ResourceManager.GetString("LoginScreenTitle", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Logo Display.
        /// </summary>
        public static string LogoDisplay {
            get {
                return ResourceManager.GetString("LogoDisplay", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Logout.
        /// </summary>
        public static string Logout {
            get {
                return ResourceManager.GetString("Logout", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to You will be logged out if you logout now. Are you sure you want to logout?.
        /// </summary>
        public static string LogoutConfirm {
            get {
                return ResourceManager.GetString("LogoutConfirm", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Logs out of the software after ending the recognition..
        /// </summary>
        public static string LogoutTooltip {
            get {
                return ResourceManager.GetString("LogoutTooltip", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Long.
        /// </summary>
        public static string Long {
            get {
                return ResourceManager.GetString("Long", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Main Language.
        /// </summary>
        public static string MainLanguage {
            get {
                return ResourceManager.GetString("MainLanguage", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to YY Caption.
        /// </summary>
        public static string MainWindowTitle {
            get {
                return ResourceManager.GetString("MainWindowTitle", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Malaysia.
        /// </summary>
        public static string Malaysia {
            get {
                return ResourceManager.GetString("Malaysia", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Manual update.
        /// </summary>
        public static string ManualDictionaryUpdate {
            get {
                return ResourceManager.GetString("ManualDictionaryUpdate", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Manual.
        /// </summary>
        public static string ManualProxy {
            get {
                return ResourceManager.GetString("ManualProxy", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Maximize Panel.
        /// </summary>
        public static string MaximizePanel {
            get {
                return ResourceManager.GetString("MaximizePanel", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Invitation code..
        /// </summary>
        public static string MeetingCodeDescription {
            get {
                return ResourceManager.GetString("MeetingCodeDescription", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Remaining validity time.
        /// </summary>
        public static string MeetingCodeRemainingValidity {
            get {
                return ResourceManager.GetString("MeetingCodeRemainingValidity", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Session detail.
        /// </summary>
        public static string MeetingDetail {
            get {
                return ResourceManager.GetString("MeetingDetail", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to The meeting has ended!.
        /// </summary>
        public static string MeetingEndedNotice {
            get {
                return ResourceManager.GetString("MeetingEndedNotice", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Session History.
        /// </summary>
        public static string MeetingHistory {
            get {
                return ResourceManager.GetString("MeetingHistory", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Session History List.
        /// </summary>
        public static string MeetingHistoryList {
            get {
                return ResourceManager.GetString("MeetingHistoryList", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Session ID.
        /// </summary>
        public static string MeetingID {
            get {
                return ResourceManager.GetString("MeetingID", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Session list.
        /// </summary>
        public static string MeetingList {
            get {
                return ResourceManager.GetString("MeetingList", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Session menu.
        /// </summary>
        public static string MeetingMenu {
            get {
                return ResourceManager.GetString("MeetingMenu", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Session Name.
        /// </summary>
        public static string MeetingName {
            get {
                return ResourceManager.GetString("MeetingName", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Session name changed.
        /// </summary>
        public static string MeetingNameChanged {
            get {
                return ResourceManager.GetString("MeetingNameChanged", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Meeting does not exist..
        /// </summary>
        public static string MeetingNotExistOrEnded {
            get {
                return ResourceManager.GetString("MeetingNotExistOrEnded", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Participant List.
        /// </summary>
        public static string MeetingParticipantsList {
            get {
                return ResourceManager.GetString("MeetingParticipantsList", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Session room password.
        /// </summary>
        public static string MeetingRoomPassword {
            get {
                return ResourceManager.GetString("MeetingRoomPassword", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Session room password is required.
        /// </summary>
        public static string MeetingRoomPasswordRequired {
            get {
                return ResourceManager.GetString("MeetingRoomPasswordRequired", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to You are currently using this application in hidden editing mode..
        /// </summary>
        public static string MessageEditingWindowHiddenModeHint {
            get {
                return ResourceManager.GetString("MessageEditingWindowHiddenModeHint", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Hidden editing mode is now enabled.
        /// </summary>
        public static string MessageEditingWindowHiddenModeTitle {
            get {
                return ResourceManager.GetString("MessageEditingWindowHiddenModeTitle", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Chat content is displayed here. You can type and edit your own messages..
        /// </summary>
        public static string MessagePlaceholder {
            get {
                return ResourceManager.GetString("MessagePlaceholder", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Keeping the microphone within the IN (green) range improves recognition accuracy.
        ///
        ///If the level stays in the OVER (red) range, recognition may not work. Please raise the microphone or adjust the microphone gain..
        /// </summary>
        public static string MicRecommendedRangeText {
            get {
                return ResourceManager.GetString("MicRecommendedRangeText", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Microphone.
        /// </summary>
        public static string Microphone {
            get {
                return ResourceManager.GetString("Microphone", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Reduce the microphone level a little. (Over range)
        ///
        ///For vocal mics, please use the mic gain to keep the input within a lower range..
        /// </summary>
        public static string MicrophoneErrorMessage {
            get {
                return ResourceManager.GetString("MicrophoneErrorMessage", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Minimize Panel.
        /// </summary>
        public static string MinimizePanel {
            get {
                return ResourceManager.GetString("MinimizePanel", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to minute.
        /// </summary>
        public static string Minute {
            get {
                return ResourceManager.GetString("Minute", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to minutes.
        /// </summary>
        public static string Minutes {
            get {
                return ResourceManager.GetString("Minutes", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Model.
        /// </summary>
        public static string Model {
            get {
                return ResourceManager.GetString("Model", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Mongolian.
        /// </summary>
        public static string Mongolian {
            get {
                return ResourceManager.GetString("Mongolian", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Month.
        /// </summary>
        public static string Month {
            get {
                return ResourceManager.GetString("Month", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to You have reached the AI usage limit for this month. You can use the AI again after the monthly limit resets..
        /// </summary>
        public static string MonthlyAIUsageLimitReached {
            get {
                return ResourceManager.GetString("MonthlyAIUsageLimitReached", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to The maximum available voice recognition usage for this month has been exceeded..
        /// </summary>
        public static string MonthlyVoiceRecognitionLimitExceeded {
            get {
                return ResourceManager.GetString("MonthlyVoiceRecognitionLimitExceeded", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Speaker extraction not possible due to incomplete line breaks, voiced sound, or dictionary collision..
        /// </summary>
        public static string MorphologicalAnalysisError {
            get {
                return ResourceManager.GetString("MorphologicalAnalysisError", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Multi Window.
        /// </summary>
        public static string MultiWindow {
            get {
                return ResourceManager.GetString("MultiWindow", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to You can display multiple windows..
        /// </summary>
        public static string MultiWindowHint {
            get {
                return ResourceManager.GetString("MultiWindowHint", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Name.
        /// </summary>
        public static string Name {
            get {
                return ResourceManager.GetString("Name", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Nepal.
        /// </summary>
        public static string Nepal {
            get {
                return ResourceManager.GetString("Nepal", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Network connection was lossed. You will be automatically returned to the host selection screen in 30 seconds..
        /// </summary>
        public static string NetworkDisconnected {
            get {
                return ResourceManager.GetString("NetworkDisconnected", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Not connected to the network. Waiting for connection..
        /// </summary>
        public static string NetworkNotConnected {
            get {
                return ResourceManager.GetString("NetworkNotConnected", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Network connection has been recovered. Continuing..
        /// </summary>
        public static string NetworkRecovered {
            get {
                return ResourceManager.GetString("NetworkRecovered", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Network Settings.
        /// </summary>
        public static string NetworkSettings {
            get {
                return ResourceManager.GetString("NetworkSettings", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to New password.
        /// </summary>
        public static string NewPassword {
            get {
                return ResourceManager.GetString("NewPassword", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to New password and confirmation password do not match: invalid password..
        /// </summary>
        public static string NewPasswordMismatchConfirmationPassword {
            get {
                return ResourceManager.GetString("NewPasswordMismatchConfirmationPassword", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to New password and current password are the same: invalid password..
        /// </summary>
        public static string NewPasswordSameAsCurrentPassword {
            get {
                return ResourceManager.GetString("NewPasswordSameAsCurrentPassword", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Next Statement: .
        /// </summary>
        public static string NextStatement {
            get {
                return ResourceManager.GetString("NextStatement", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to No.
        /// </summary>
        public static string No {
            get {
                return ResourceManager.GetString("No", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to There is no more speakers that can be identified..
        /// </summary>
        public static string NoAvailableSpeakers {
            get {
                return ResourceManager.GetString("NoAvailableSpeakers", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to No matching target found..
        /// </summary>
        public static string NoMatchingContentFound {
            get {
                return ResourceManager.GetString("NoMatchingContentFound", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to No matching users found..
        /// </summary>
        public static string NoMatchingUsersFound {
            get {
                return ResourceManager.GetString("NoMatchingUsersFound", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to No hosting history found..
        /// </summary>
        public static string NoMeetingHistory {
            get {
                return ResourceManager.GetString("NoMeetingHistory", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to None.
        /// </summary>
        public static string None {
            get {
                return ResourceManager.GetString("None", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to No network connection.
        /// </summary>
        public static string NoNetworkConnection {
            get {
                return ResourceManager.GetString("NoNetworkConnection", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to No ongoing session..
        /// </summary>
        public static string NoOngoingMeetings {
            get {
                return ResourceManager.GetString("NoOngoingMeetings", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to No relevant remark..
        /// </summary>
        public static string NoRelevantRemark {
            get {
                return ResourceManager.GetString("NoRelevantRemark", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to The subtitle content is to short to generate..
        /// </summary>
        public static string ContentTooShortToGenerate {
            get {
                return ResourceManager.GetString("ContentTooShortToGenerate", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Normal.
        /// </summary>
        public static string Normal {
            get {
                return ResourceManager.GetString("Normal", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Member is not allowed to join the session. You only have access to the session where you are registered as a speaker..
        /// </summary>
        public static string NotAllowedJoinMeeting {
            get {
                return ResourceManager.GetString("NotAllowedJoinMeeting", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to No meeting is selected for deletion..
        /// </summary>
        public static string NoTargetSelectedToDelete {
            get {
                return ResourceManager.GetString("NoTargetSelectedToDelete", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Notice.
        /// </summary>
        public static string Notice {
            get {
                return ResourceManager.GetString("Notice", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Notice List.
        /// </summary>
        public static string NoticeList {
            get {
                return ResourceManager.GetString("NoticeList", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to OK.
        /// </summary>
        public static string OK {
            get {
                return ResourceManager.GetString("OK", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to For special cases (If there are 2+ speakers, only as needed.).
        /// </summary>
        public static string OnForSpecialCases {
            get {
                return ResourceManager.GetString("OnForSpecialCases", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Display onomatopoeia.
        /// </summary>
        public static string OnomatopoeiaDisplay {
            get {
                return ResourceManager.GetString("OnomatopoeiaDisplay", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Non-linguistic sounds and vocalizations such as &quot;um&quot;, &quot;uh&quot;, &quot;wow&quot;, and &quot;fart&quot;..
        /// </summary>
        public static string OnomatopoeiaDisplayDescription {
            get {
                return ResourceManager.GetString("OnomatopoeiaDisplayDescription", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Open.
        /// </summary>
        public static string Open {
            get {
                return ResourceManager.GetString("Open", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Open in Browser.
        /// </summary>
        public static string OpenInBrowser {
            get {
                return ResourceManager.GetString("OpenInBrowser", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Open in Separate Window.
        /// </summary>
        public static string OpenInSeparateWindow {
            get {
                return ResourceManager.GetString("OpenInSeparateWindow", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Open YY Editor Sassion from URL.
        /// </summary>
        public static string OpenYYProbeMeetingFromURL {
            get {
                return ResourceManager.GetString("OpenYYProbeMeetingFromURL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Options.
        /// </summary>
        public static string Options {
            get {
                return ResourceManager.GetString("Options", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Or.
        /// </summary>
        public static string Or {
            get {
                return ResourceManager.GetString("Or", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Organization name.
        /// </summary>
        public static string OrganizationName {
            get {
                return ResourceManager.GetString("OrganizationName", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to The host cannot be removed from the session..
        /// </summary>
        public static string OrganizerCannotBeRemoved {
            get {
                return ResourceManager.GetString("OrganizerCannotBeRemoved", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Others.
        /// </summary>
        public static string Others {
            get {
                return ResourceManager.GetString("Others", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Panel.
        /// </summary>
        public static string Panel {
            get {
                return ResourceManager.GetString("Panel", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Panel Alert.
        /// </summary>
        public static string PanelAlert {
            get {
                return ResourceManager.GetString("PanelAlert", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to History Panel.
        /// </summary>
        public static string PanelHistoryTitle {
            get {
                return ResourceManager.GetString("PanelHistoryTitle", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to This screen is already displayed..
        /// </summary>
        public static string PanelScreenAlreadyDisplayed {
            get {
                return ResourceManager.GetString("PanelScreenAlreadyDisplayed", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Panel Settings.
        /// </summary>
        public static string PanelSetting {
            get {
                return ResourceManager.GetString("PanelSetting", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Translation Panel.
        /// </summary>
        public static string PanelStreamTitle {
            get {
                return ResourceManager.GetString("PanelStreamTitle", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Panel text.
        /// </summary>
        public static string PanelText {
            get {
                return ResourceManager.GetString("PanelText", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Participant List.
        /// </summary>
        public static string ParticipantList {
            get {
                return ResourceManager.GetString("ParticipantList", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Part Registration.
        /// </summary>
        public static string PartRegistration {
            get {
                return ResourceManager.GetString("PartRegistration", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Pass to speaker.
        /// </summary>
        public static string PassMeetingTooltip {
            get {
                return ResourceManager.GetString("PassMeetingTooltip", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Password.
        /// </summary>
        public static string Password {
            get {
                return ResourceManager.GetString("Password", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Passwords should use not only letters but also a combination of at least three characters from numbers, special characters, and symbols..
        /// </summary>
        public static string PasswordAlphaNumericRequirement {
            get {
                return ResourceManager.GetString("PasswordAlphaNumericRequirement", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to The new password has been saved..
        /// </summary>
        public static string PasswordChanged {
            get {
                return ResourceManager.GetString("PasswordChanged", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Changing password failed. Please try again..
        /// </summary>
        public static string PasswordChangeFailed {
            get {
                return ResourceManager.GetString("PasswordChangeFailed", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Only one-byte alphanumeric characters can be used in passwords..
        /// </summary>
        public static string PasswordCharacterRestriction {
            get {
                return ResourceManager.GetString("PasswordCharacterRestriction", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Please enter confirmation password..
        /// </summary>
        public static string PasswordConfirmRequired {
            get {
                return ResourceManager.GetString("PasswordConfirmRequired", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to To improve security, your password should not contain your email address..
        /// </summary>
        public static string PasswordContainsEmail {
            get {
                return ResourceManager.GetString("PasswordContainsEmail", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to To improve security, your password should not contain your username..
        /// </summary>
        public static string PasswordContainsUserName {
            get {
                return ResourceManager.GetString("PasswordContainsUserName", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Password has been copied to the clipboard..
        /// </summary>
        public static string PasswordCopiedToClipboard {
            get {
                return ResourceManager.GetString("PasswordCopiedToClipboard", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Please enter a valid password..
        /// </summary>
        public static string PasswordInputError {
            get {
                return ResourceManager.GetString("PasswordInputError", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Password must be at least 6 characters long..
        /// </summary>
        public static string PasswordMinLength {
            get {
                return ResourceManager.GetString("PasswordMinLength", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Password and password confirmation do not match..
        /// </summary>
        public static string PasswordMismatch {
            get {
                return ResourceManager.GetString("PasswordMismatch", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Password is not properly saved..
        /// </summary>
        public static string PasswordNotSavedCorrectly {
            get {
                return ResourceManager.GetString("PasswordNotSavedCorrectly", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Password is required..
        /// </summary>
        public static string PasswordRequired {
            get {
                return ResourceManager.GetString("PasswordRequired", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to A password is required to join the session..
        /// </summary>
        public static string PasswordRequiredForMeetingRoom {
            get {
                return ResourceManager.GetString("PasswordRequiredForMeetingRoom", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to A password is required to join the session..
        /// </summary>
        public static string PasswordRequiredForMeetingRoomShort {
            get {
                return ResourceManager.GetString("PasswordRequiredForMeetingRoomShort", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to There was a problem sending reset request..
        /// </summary>
        public static string PasswordResetFailed {
            get {
                return ResourceManager.GetString("PasswordResetFailed", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Please enter your registered email. You will receive a URL to reset your password..
        /// </summary>
        public static string PasswordResetInstruction {
            get {
                return ResourceManager.GetString("PasswordResetInstruction", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Password has been set successfully!.
        /// </summary>
        public static string PasswordSetSuccessfully {
            get {
                return ResourceManager.GetString("PasswordSetSuccessfully", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Farsi.
        /// </summary>
        public static string Persian {
            get {
                return ResourceManager.GetString("Persian", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Person name.
        /// </summary>
        public static string PersonName {
            get {
                return ResourceManager.GetString("PersonName", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Philippines.
        /// </summary>
        public static string Philippines {
            get {
                return ResourceManager.GetString("Philippines", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Place name.
        /// </summary>
        public static string PlaceName {
            get {
                return ResourceManager.GetString("PlaceName", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Polish.
        /// </summary>
        public static string Polish {
            get {
                return ResourceManager.GetString("Polish", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Port number.
        /// </summary>
        public static string PortNumber {
            get {
                return ResourceManager.GetString("PortNumber", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Portrait.
        /// </summary>
        public static string Portrait {
            get {
                return ResourceManager.GetString("Portrait", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Portugal.
        /// </summary>
        public static string Portugal {
            get {
                return ResourceManager.GetString("Portugal", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Post Image.
        /// </summary>
        public static string PostImage {
            get {
                return ResourceManager.GetString("PostImage", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Prepare.
        /// </summary>
        public static string PrepareForAIGrareco {
            get {
                return ResourceManager.GetString("PrepareForAIGrareco", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to preparing for graphic recording..
        /// </summary>
        public static string PrepareForAIGrarecoTips {
            get {
                return ResourceManager.GetString("PrepareForAIGrarecoTips", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Previous Statement: .
        /// </summary>
        public static string PreviousStatement {
            get {
                return ResourceManager.GetString("PreviousStatement", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Privacy Policy.
        /// </summary>
        public static string PrivacyPolicy {
            get {
                return ResourceManager.GetString("PrivacyPolicy", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Processing failed. Please retry in a few minutes..
        /// </summary>
        public static string ProcessingPleaseRetry {
            get {
                return ResourceManager.GetString("ProcessingPleaseRetry", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Prohibit Use Outside Business Hours.
        /// </summary>
        public static string ProhibitUseOutsideBusinessHours {
            get {
                return ResourceManager.GetString("ProhibitUseOutsideBusinessHours", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Prompt Editing.
        /// </summary>
        public static string PromptEditing {
            get {
                return ResourceManager.GetString("PromptEditing", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Prompt Saved.
        /// </summary>
        public static string PromptSaved {
            get {
                return ResourceManager.GetString("PromptSaved", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Proxy Settings.
        /// </summary>
        public static string ProxySettings {
            get {
                return ResourceManager.GetString("ProxySettings", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Clear Proxy Values.
        /// </summary>
        public static string ClearProxyValues {
            get {
                return ResourceManager.GetString("ClearProxyValues", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Please re-enter the proxy password..
        /// </summary>
        public static string ProxyPasswordReentryRequired {
            get {
                return ResourceManager.GetString("ProxyPasswordReentryRequired", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to QR Code/URL Share.
        /// </summary>
        public static string QRCodeOrURLShare {
            get {
                return ResourceManager.GetString("QRCodeOrURLShare", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Other.
        /// </summary>
        public static string Reading {
            get {
                return ResourceManager.GetString("Reading", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to The English pronunciation must be unique. Please enter a different pronunciation..
        /// </summary>
        public static string ReadingMustBeUnique {
            get {
                return ResourceManager.GetString("ReadingMustBeUnique", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Reconnect without proxy settings.
        /// </summary>
        public static string ReconnectWithoutProxySettings {
            get {
                return ResourceManager.GetString("ReconnectWithoutProxySettings", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to ReDownload Installer.
        /// </summary>
        public static string ReDownloadInstaller {
            get {
                return ResourceManager.GetString("ReDownloadInstaller", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to ReEnter Session Room Number.
        /// </summary>
        public static string ReenterMeetingRoom {
            get {
                return ResourceManager.GetString("ReenterMeetingRoom", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Register.
        /// </summary>
        public static string Register {
            get {
                return ResourceManager.GetString("Register", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Register User Dictionary.
        /// </summary>
        public static string RegisterDictionary {
            get {
                return ResourceManager.GetString("RegisterDictionary", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Recognizes English in katakana as English words..
        /// </summary>
        public static string RegisterEnglishWord {
            get {
                return ResourceManager.GetString("RegisterEnglishWord", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Please enter the reading..
        /// </summary>
        public static string RegisterReading {
            get {
                return ResourceManager.GetString("RegisterReading", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Register Word.
        /// </summary>
        public static string RegisterWord {
            get {
                return ResourceManager.GetString("RegisterWord", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Register My Engine.
        /// </summary>
        public static string RegistMyEngine {
            get {
                return ResourceManager.GetString("RegistMyEngine", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Reject.
        /// </summary>
        public static string Reject {
            get {
                return ResourceManager.GetString("Reject", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Remaining speaker identification time for today: {0}.
        /// </summary>
        public static string RemainingSpeakerIdentificationTimeToday {
            get {
                return ResourceManager.GetString("RemainingSpeakerIdentificationTimeToday", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Remaining time today: {0} / this month: {1}.
        /// </summary>
        public static string RemainingTimeToday {
            get {
                return ResourceManager.GetString("RemainingTimeToday", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to YY Caption has been launched. YY Desktop Caption will now be quit..
        /// </summary>
        public static string ReplaceYYDesktopCaption {
            get {
                return ResourceManager.GetString("ReplaceYYDesktopCaption", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to YY Reception has been launched. YY Desktop Reception will now be quit..
        /// </summary>
        public static string ReplaceYYDesktopReception {
            get {
                return ResourceManager.GetString("ReplaceYYDesktopReception", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Request to everyone within the organization.
        /// </summary>
        public static string RequestEveryoneAtMelvotec {
            get {
                return ResourceManager.GetString("RequestEveryoneAtMelvotec", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to [Required].
        /// </summary>
        public static string Required {
            get {
                return ResourceManager.GetString("Required", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Back to Panel.
        /// </summary>
        public static string Return {
            get {
                return ResourceManager.GetString("Return", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to You are using this application without reviewing terms and privacy policy..
        /// </summary>
        public static string ReviewTermsPrivacy {
            get {
                return ResourceManager.GetString("ReviewTermsPrivacy", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Rich.
        /// </summary>
        public static string Rich {
            get {
                return ResourceManager.GetString("Rich", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Russia.
        /// </summary>
        public static string Russia {
            get {
                return ResourceManager.GetString("Russia", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Save.
        /// </summary>
        public static string Save {
            get {
                return ResourceManager.GetString("Save", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Save HTML.
        /// </summary>
        public static string SaveHTML {
            get {
                return ResourceManager.GetString("SaveHTML", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Save Image.
        /// </summary>
        public static string SaveImage {
            get {
                return ResourceManager.GetString("SaveImage", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Save CSV.
        /// </summary>
        public static string SaveMeetingContentCSV {
            get {
                return ResourceManager.GetString("SaveMeetingContentCSV", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Save User Dictionary to PC.
        /// </summary>
        public static string SaveUserDictionaryToPC {
            get {
                return ResourceManager.GetString("SaveUserDictionaryToPC", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Search by username or email.
        /// </summary>
        public static string SearchByUsernameOrEmail {
            get {
                return ResourceManager.GetString("SearchByUsernameOrEmail", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Select All.
        /// </summary>
        public static string SelectALL {
            get {
                return ResourceManager.GetString("SelectALL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Please select different devices because two or more voice recognition processes cannot run simultaneously on the same device..
        /// </summary>
        public static string SelectDeviceMessage {
            get {
                return ResourceManager.GetString("SelectDeviceMessage", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Select Font.
        /// </summary>
        public static string SelectFont {
            get {
                return ResourceManager.GetString("SelectFont", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Select Source Language.
        /// </summary>
        public static string SelectLanguageToRecognize {
            get {
                return ResourceManager.GetString("SelectLanguageToRecognize", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Select Language to Translate.
        /// </summary>
        public static string SelectLanguageToTranslate {
            get {
                return ResourceManager.GetString("SelectLanguageToTranslate", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Included in History.
        /// </summary>
        public static string SelectMeetingsToDelete {
            get {
                return ResourceManager.GetString("SelectMeetingsToDelete", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Please select a microphone for voice recognition under Speech Recognition Settings..
        /// </summary>
        public static string SelectMicForVoiceRecognition {
            get {
                return ResourceManager.GetString("SelectMicForVoiceRecognition", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Please select participants and Start Meeting..
        /// </summary>
        public static string SelectParticipantsAndStartMeeting {
            get {
                return ResourceManager.GetString("SelectParticipantsAndStartMeeting", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Do not check the checkbox below Display Name if you are representing the session speaker for translation or captioning..
        /// </summary>
        public static string SelectTargetUser {
            get {
                return ResourceManager.GetString("SelectTargetUser", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Send email.
        /// </summary>
        public static string SendEmail {
            get {
                return ResourceManager.GetString("SendEmail", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Services are busy. Please try again later..
        /// </summary>
        public static string ServiceBusy {
            get {
                return ResourceManager.GetString("ServiceBusy", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Set session password.
        /// </summary>
        public static string SetMeetingPassword {
            get {
                return ResourceManager.GetString("SetMeetingPassword", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Set New Session Room Number.
        /// </summary>
        public static string SetNewMeetingPassword {
            get {
                return ResourceManager.GetString("SetNewMeetingPassword", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Set Password.
        /// </summary>
        public static string SetPassword {
            get {
                return ResourceManager.GetString("SetPassword", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Setting.
        /// </summary>
        public static string Setting {
            get {
                return ResourceManager.GetString("Setting", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Settings.
        /// </summary>
        public static string SettingTooltip {
            get {
                return ResourceManager.GetString("SettingTooltip", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Share Session in Browser.
        /// </summary>
        public static string ShareMeetingInBrowser {
            get {
                return ResourceManager.GetString("ShareMeetingInBrowser", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Short.
        /// </summary>
        public static string Short {
            get {
                return ResourceManager.GetString("Short", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Show Emoji on Panel.
        /// </summary>
        public static string ShowEmojiOnPanel {
            get {
                return ResourceManager.GetString("ShowEmojiOnPanel", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Display emojis on Panel..
        /// </summary>
        public static string ShowEmojiOnPanelDesc {
            get {
                return ResourceManager.GetString("ShowEmojiOnPanelDesc", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Show Icons on Panel.
        /// </summary>
        public static string ShowIconOnPanel {
            get {
                return ResourceManager.GetString("ShowIconOnPanel", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Show Session Name.
        /// </summary>
        public static string ShowMeetingName {
            get {
                return ResourceManager.GetString("ShowMeetingName", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Show Session Name (Prevents misunderstandings by changing the color of the panel and frame).
        /// </summary>
        public static string ShowMeetingNameOnPanel {
            get {
                return ResourceManager.GetString("ShowMeetingNameOnPanel", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Show session password.
        /// </summary>
        public static string ShowMeetingPassword {
            get {
                return ResourceManager.GetString("ShowMeetingPassword", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Show Editing Area.
        /// </summary>
        public static string ShowMessageInputArea {
            get {
                return ResourceManager.GetString("ShowMessageInputArea", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Show Speaker.
        /// </summary>
        public static string ShowSpeaker {
            get {
                return ResourceManager.GetString("ShowSpeaker", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Show Border.
        /// </summary>
        public static string ShowSpliteLine {
            get {
                return ResourceManager.GetString("ShowSpliteLine", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Show Summary.
        /// </summary>
        public static string ShowSummary {
            get {
                return ResourceManager.GetString("ShowSummary", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Show Translation Only.
        /// </summary>
        public static string ShowTranslationOnly {
            get {
                return ResourceManager.GetString("ShowTranslationOnly", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Display only the translated text..
        /// </summary>
        public static string ShowTranslationOnlyDesc {
            get {
                return ResourceManager.GetString("ShowTranslationOnlyDesc", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Simple.
        /// </summary>
        public static string Simple {
            get {
                return ResourceManager.GetString("Simple", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Single Language Display Mode.
        /// </summary>
        public static string SingleLanguageDisplayMode {
            get {
                return ResourceManager.GetString("SingleLanguageDisplayMode", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Please change it when you want to display one of the two languages mixed..
        /// </summary>
        public static string SingleLanguageDisplayModeHint {
            get {
                return ResourceManager.GetString("SingleLanguageDisplayModeHint", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Sinhala.
        /// </summary>
        public static string Sinhala {
            get {
                return ResourceManager.GetString("Sinhala", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Slow.
        /// </summary>
        public static string Slow {
            get {
                return ResourceManager.GetString("Slow", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Select microphone and loopback audio devices. If &quot;Default Devices&quot; is selected, the application will follow Windows audio device settings and automatically switch devices3.
        /// </summary>
        public static string SoundDeviceSelectionDesc {
            get {
                return ResourceManager.GetString("SoundDeviceSelectionDesc", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Spain.
        /// </summary>
        public static string Spain {
            get {
                return ResourceManager.GetString("Spain", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Speaker.
        /// </summary>
        public static string Speaker {
            get {
                return ResourceManager.GetString("Speaker", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Speaker Recognition.
        /// </summary>
        public static string SpeakerRecognition {
            get {
                return ResourceManager.GetString("SpeakerRecognition", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Speaker Separation.
        /// </summary>
        public static string SpeakerSeparation {
            get {
                return ResourceManager.GetString("SpeakerSeparation", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Maximum available speaker separation usage for today has been exceeded..
        /// </summary>
        public static string SpeakerSeparationLimitExceeded {
            get {
                return ResourceManager.GetString("SpeakerSeparationLimitExceeded", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Speaker separation usage limit reached. This month&apos;s usage will resume at the beginning of next month.
        /// </summary>
        public static string SpeakerSeparationTimeExceeded {
            get {
                return ResourceManager.GetString("SpeakerSeparationTimeExceeded", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Send speech to server new page.
        /// </summary>
        public static string Speaking {
            get {
                return ResourceManager.GetString("Speaking", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Speak with synthesis.
        /// </summary>
        public static string SpeakWithSynthesis {
            get {
                return ResourceManager.GetString("SpeakWithSynthesis", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Specify Members.
        /// </summary>
        public static string SpecifiedParticipantsMeeting {
            get {
                return ResourceManager.GetString("SpecifiedParticipantsMeeting", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Speech and Translation.
        /// </summary>
        public static string Speech {
            get {
                return ResourceManager.GetString("Speech", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Speech Alt Text.
        /// </summary>
        public static string SpeechAltText {
            get {
                return ResourceManager.GetString("SpeechAltText", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Alt Text II.
        /// </summary>
        public static string SpeechAltTextDescription {
            get {
                return ResourceManager.GetString("SpeechAltTextDescription", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Speech Content.
        /// </summary>
        public static string SpeechContent {
            get {
                return ResourceManager.GetString("SpeechContent", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Speech Recognition Settings.
        /// </summary>
        public static string SpeechRecognitionSettings {
            get {
                return ResourceManager.GetString("SpeechRecognitionSettings", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Speech Separator.
        /// </summary>
        public static string SpeechSeparator {
            get {
                return ResourceManager.GetString("SpeechSeparator", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Split text by line break.
        /// </summary>
        public static string SplitTextByLineBreak {
            get {
                return ResourceManager.GetString("SplitTextByLineBreak", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Standard.
        /// </summary>
        public static string Standard {
            get {
                return ResourceManager.GetString("Standard", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Start.
        /// </summary>
        public static string Start {
            get {
                return ResourceManager.GetString("Start", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Start Session.
        /// </summary>
        public static string StartMeeting {
            get {
                return ResourceManager.GetString("StartMeeting", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Start Session with Participants.
        /// </summary>
        public static string StartMeetingWithParticipants {
            get {
                return ResourceManager.GetString("StartMeetingWithParticipants", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Start New Session.
        /// </summary>
        public static string StartNewMeeting {
            get {
                return ResourceManager.GetString("StartNewMeeting", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Select the members of the session..
        /// </summary>
        public static string StartNewMeetingInstruction {
            get {
                return ResourceManager.GetString("StartNewMeetingInstruction", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Start Time.
        /// </summary>
        public static string StartTime {
            get {
                return ResourceManager.GetString("StartTime", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Station Name.
        /// </summary>
        public static string StationName {
            get {
                return ResourceManager.GetString("StationName", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Stop speaking new page with synthesis.
        /// </summary>
        public static string StopSpeaking {
            get {
                return ResourceManager.GetString("StopSpeaking", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Summary has been inserted into Speech Alt Text..
        /// </summary>
        public static string SummaryInserted {
            get {
                return ResourceManager.GetString("SummaryInserted", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Summary Result.
        /// </summary>
        public static string SummaryResult {
            get {
                return ResourceManager.GetString("SummaryResult", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Summary Result Board.
        /// </summary>
        public static string SummaryResultBoard {
            get {
                return ResourceManager.GetString("SummaryResultBoard", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Summary Result Output.
        /// </summary>
        public static string SummaryResultOutput {
            get {
                return ResourceManager.GetString("SummaryResultOutput", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Swedish.
        /// </summary>
        public static string Swedish {
            get {
                return ResourceManager.GetString("Swedish", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Synthetic Voice.
        /// </summary>
        public static string SyntheticVoice {
            get {
                return ResourceManager.GetString("SyntheticVoice", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Synthetic Voice Speed.
        /// </summary>
        public static string SyntheticVoiceSpeed {
            get {
                return ResourceManager.GetString("SyntheticVoiceSpeed", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to System Sound.
        /// </summary>
        public static string SystemSound {
            get {
                return ResourceManager.GetString("SystemSound", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Shan State.
        /// </summary>
        public static string Tai {
            get {
                return ResourceManager.GetString("Tai", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Taiwan.
        /// </summary>
        public static string Taiwan {
            get {
                return ResourceManager.GetString("Taiwan", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Terms of Service.
        /// </summary>
        public static string TermsOfService {
            get {
                return ResourceManager.GetString("TermsOfService", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Test Connection.
        /// </summary>
        public static string TestConnection {
            get {
                return ResourceManager.GetString("TestConnection", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Text.
        /// </summary>
        public static string Text {
            get {
                return ResourceManager.GetString("Text", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Text Color.
        /// </summary>
        public static string TextColor {
            get {
                return ResourceManager.GetString("TextColor", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Text is not transparent.
        /// </summary>
        public static string TextNotTransparent {
            get {
                return ResourceManager.GetString("TextNotTransparent", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Text Transparency.
        /// </summary>
        public static string TextTransparency {
            get {
                return ResourceManager.GetString("TextTransparency", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Display on a Big Screen.
        /// </summary>
        public static string TheRoom {
            get {
                return ResourceManager.GetString("TheRoom", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Turkey.
        /// </summary>
        public static string Toruko {
            get {
                return ResourceManager.GetString("Toruko", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Translated Speech.
        /// </summary>
        public static string TranslatedSpeech {
            get {
                return ResourceManager.GetString("TranslatedSpeech", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Read out aloud using the speech synthesis feature..
        /// </summary>
        public static string TranslatedSpeechDesc {
            get {
                return ResourceManager.GetString("TranslatedSpeechDesc", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Panel Text.
        /// </summary>
        public static string TranslatePanelText {
            get {
                return ResourceManager.GetString("TranslatePanelText", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Translation.
        /// </summary>
        public static string Translation {
            get {
                return ResourceManager.GetString("Translation", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Send typed text to server new page.
        /// </summary>
        public static string Typing {
            get {
                return ResourceManager.GetString("Typing", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to (({0} sec)).
        /// </summary>
        public static string Uk {
            get {
                return ResourceManager.GetString("Uk", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Ukraine.
        /// </summary>
        public static string Ukraine {
            get {
                return ResourceManager.GetString("Ukraine", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Unable to add the following user:.
        /// </summary>
        public static string UnableToAddFollowingUser {
            get {
                return ResourceManager.GetString("UnableToAddFollowingUser", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Unable to add {0}..
        /// </summary>
        public static string UnableToAddUser {
            get {
                return ResourceManager.GetString("UnableToAddUser", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Unable to exclude the following user:.
        /// </summary>
        public static string UnableToExcludeFollowingUser {
            get {
                return ResourceManager.GetString("UnableToExcludeFollowingUser", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Unable to remove {0}..
        /// </summary>
        public static string UnableToRemoveUser {
            get {
                return ResourceManager.GetString("UnableToRemoveUser", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Unconfirmed Statement: .
        /// </summary>
        public static string UnconfirmedStatement {
            get {
                return ResourceManager.GetString("UnconfirmedStatement", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Undo.
        /// </summary>
        public static string Undo {
            get {
                return ResourceManager.GetString("Undo", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to An unexpected error has occurred. We will try to resolve the issue as soon as possible..
        /// </summary>
        public static string UnexpectedError {
            get {
                return ResourceManager.GetString("UnexpectedError", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Update.
        /// </summary>
        public static string Update {
            get {
                return ResourceManager.GetString("Update", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to ({0}) Release Date(UTC+8).
        /// </summary>
        public static string UpdateDate {
            get {
                return ResourceManager.GetString("UpdateDate", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Latest release information could not be retrieved..
        /// </summary>
        public static string UpdateInfoNotRetrieved {
            get {
                return ResourceManager.GetString("UpdateInfoNotRetrieved", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to 1 new session loaded into history list from hosting history of AI assistant..
        /// </summary>
        public static string UpdateMeetingHistory {
            get {
                return ResourceManager.GetString("UpdateMeetingHistory", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Update to the newest version ({0}).
        /// </summary>
        public static string UpdateToLatestVersion {
            get {
                return ResourceManager.GetString("UpdateToLatestVersion", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Upload.
        /// </summary>
        public static string Upload {
            get {
                return ResourceManager.GetString("Upload", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Upload User Dictionary.
        /// </summary>
        public static string UploadUserDictionary {
            get {
                return ResourceManager.GetString("UploadUserDictionary", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Urdu.
        /// </summary>
        public static string Urdu {
            get {
                return ResourceManager.GetString("Urdu", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Session URL has been copied to the clipboard..
        /// </summary>
        public static string URLCopiedToClipboard {
            get {
                return ResourceManager.GetString("URLCopiedToClipboard", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Use Announcement Mode.
        /// </summary>
        public static string UseAnnouncementMode {
            get {
                return ResourceManager.GetString("UseAnnouncementMode", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Use Proxy for YY Editor.
        /// </summary>
        public static string UseProxyInApp {
            get {
                return ResourceManager.GetString("UseProxyInApp", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to You are currently logged in to this session..
        /// </summary>
        public static string UserAlreadyParticipating {
            get {
                return ResourceManager.GetString("UserAlreadyParticipating", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to User Dictionary.
        /// </summary>
        public static string UserDictionary {
            get {
                return ResourceManager.GetString("UserDictionary", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to User Information.
        /// </summary>
        public static string UserInformation {
            get {
                return ResourceManager.GetString("UserInformation", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Username.
        /// </summary>
        public static string UserName {
            get {
                return ResourceManager.GetString("UserName", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Change Display Name.
        /// </summary>
        public static string UserNameChange {
            get {
                return ResourceManager.GetString("UserNameChange", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Username has been changed..
        /// </summary>
        public static string UserNameChanged {
            get {
                return ResourceManager.GetString("UserNameChanged", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Failed to change username..
        /// </summary>
        public static string UserNameChangeFailed {
            get {
                return ResourceManager.GetString("UserNameChangeFailed", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Error: user not authorized.
        /// </summary>
        public static string UserNotAuthorized {
            get {
                return ResourceManager.GetString("UserNotAuthorized", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Uzbek.
        /// </summary>
        public static string Uzbek {
            get {
                return ResourceManager.GetString("Uzbek", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Version.
        /// </summary>
        public static string Version {
            get {
                return ResourceManager.GetString("Version", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Very Fast.
        /// </summary>
        public static string VeryFast {
            get {
                return ResourceManager.GetString("VeryFast", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Very Slow.
        /// </summary>
        public static string VerySlow {
            get {
                return ResourceManager.GetString("VerySlow", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Vietnam.
        /// </summary>
        public static string Vietnam {
            get {
                return ResourceManager.GetString("Vietnam", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Voice Recognition Settings.
        /// </summary>
        public static string VoiceRecognitionSettings {
            get {
                return ResourceManager.GetString("VoiceRecognitionSettings", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Voice recognition has stopped..
        /// </summary>
        public static string VoiceRecognitionStopped {
            get {
                return ResourceManager.GetString("VoiceRecognitionStopped", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Usage limit reached. This month&apos;s usage will resume at the beginning of next month..
        /// </summary>
        public static string VoiceRecognitionTimeExceeded {
            get {
                return ResourceManager.GetString("VoiceRecognitionTimeExceeded", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Voice Recognition Usage exceeded!.
        /// </summary>
        public static string VoiceRecognitionUsageExceeded {
            get {
                return ResourceManager.GetString("VoiceRecognitionUsageExceeded", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Volume.
        /// </summary>
        public static string Volume {
            get {
                return ResourceManager.GetString("Volume", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Please speed up gradually while checking the display..
        /// </summary>
        public static string VolumeTips {
            get {
                return ResourceManager.GetString("VolumeTips", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Server connection check (Web API) in progress..
        /// </summary>
        public static string WebApiChecking {
            get {
                return ResourceManager.GetString("WebApiChecking", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Server connection check (WebSocket) in progress.
        /// </summary>
        public static string WebsocketChecking {
            get {
                return ResourceManager.GetString("WebsocketChecking", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Failed to connect to the server.
        ///
        ///Your network administrator may be blocking communication with the YY service. Please contact the network administrator..
        /// </summary>
        public static string WebSocketConnectionFailed {
            get {
                return ResourceManager.GetString("WebSocketConnectionFailed", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Communication with the YY service has been interrupted due to network issues..
        /// </summary>
        public static string WebSocketDisconnected {
            get {
                return ResourceManager.GetString("WebSocketDisconnected", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to  will start generating.
        /// </summary>
        public static string WillStartGenerating {
            get {
                return ResourceManager.GetString("WillStartGenerating", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Automatically used by your OS. Used for NTLM/Kerberos authentication..
        /// </summary>
        public static string WindowsDefaultCredentials {
            get {
                return ResourceManager.GetString("WindowsDefaultCredentials", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to System Default Credentials.
        /// </summary>
        public static string WindowsDefaultCredentialsLabel {
            get {
                return ResourceManager.GetString("WindowsDefaultCredentialsLabel", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Uses the logged-in account to authenticate with the proxy..
        /// </summary>
        public static string WindowsDefaultCredentialsToolTip {
            get {
                return ResourceManager.GetString("WindowsDefaultCredentialsToolTip", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Foreign Word.
        /// </summary>
        public static string Word {
            get {
                return ResourceManager.GetString("Word", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Unable to register &quot;{0}&quot;. The same word already exists in the user dictionary..
        /// </summary>
        public static string WordAlreadyRegistered {
            get {
                return ResourceManager.GetString("WordAlreadyRegistered", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Word Edited.
        /// </summary>
        public static string WordEdited {
            get {
                return ResourceManager.GetString("WordEdited", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Word Registered.
        /// </summary>
        public static string WordRegistered {
            get {
                return ResourceManager.GetString("WordRegistered", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Yes.
        /// </summary>
        public static string Yes {
            get {
                return ResourceManager.GetString("Yes", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Server connection check (YY API) in progress.
        /// </summary>
        public static string RenlaNorChecking {
            get {
                return ResourceManager.GetString("RenlaNorChecking", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to A new update has been released. To use the latest version, please update to the latest version. The previous version will no longer be available after you update..
        /// </summary>
        public static string YYDesktopSubtitleAppUpdateRequest {
            get {
                return ResourceManager.GetString("YYDesktopSubtitleAppUpdateRequest", resourceCulture);
            }
        }
        
        public static string MirrorTranslationText {
            get {
                return ResourceManager.GetString("MirrorTranslationText", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Display mirror-reversed translation text for preserving privacy..
        /// </summary>
        public static string MirrorTranslationTextDesc {
            get {
                return ResourceManager.GetString("MirrorTranslationTextDesc", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Reception Mode.
        /// </summary>
        public static string EnableReceptionMode {
            get {
                return ResourceManager.GetString("EnableReceptionMode", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to The application will restart. Do you want to restart YY Desktop Caption.
        /// </summary>
        public static string ReceptionModeEnableRestartPrompt {
            get {
                return ResourceManager.GetString("ReceptionModeEnableRestartPrompt", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to The application will restart. Do you want to restart YY Caption.
        /// </summary>
        public static string ReceptionModeDisableRestartPrompt {
            get {
                return ResourceManager.GetString("ReceptionModeDisableRestartPrompt", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Start with Windows.
        /// </summary>
        public static string EnableWindowsStartup {
            get {
                return ResourceManager.GetString("EnableWindowsStartup", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Failed to configure startup setting. The startup option will be disabled..
        /// </summary>
        public static string WindowsStartupRegistrationFailed {
            get {
                return ResourceManager.GetString("WindowsStartupRegistrationFailed", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to User Settings.
        /// </summary>
        public static string UserSettingsCategory {
            get {
                return ResourceManager.GetString("UserSettingsCategory", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Audio.
        /// </summary>
        public static string AudioSettingsCategory {
            get {
                return ResourceManager.GetString("AudioSettingsCategory", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Display.
        /// </summary>
        public static string UiSettingsCategory {
            get {
                return ResourceManager.GetString("UiSettingsCategory", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Application Settings.
        /// </summary>
        public static string AppSettings {
            get {
                return ResourceManager.GetString("AppSettings", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Close Behavior.
        /// </summary>
        public static string CloseDialogTitle {
            get {
                return ResourceManager.GetString("CloseDialogTitle", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Choose what happens when you close the window. Your choice can be remembered..
        /// </summary>
        public static string CloseDialogDescription {
            get {
                return ResourceManager.GetString("CloseDialogDescription", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Minimize to tray.
        /// </summary>
        public static string MinimizeToTray {
            get {
                return ResourceManager.GetString("MinimizeToTray", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Keep recognition running and hide to system tray..
        /// </summary>
        public static string MinimizeToTrayDescription {
            get {
                return ResourceManager.GetString("MinimizeToTrayDescription", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Quit application.
        /// </summary>
        public static string ExitApplication {
            get {
                return ResourceManager.GetString("ExitApplication", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Exit and stop recognition..
        /// </summary>
        public static string ExitApplicationDescription {
            get {
                return ResourceManager.GetString("ExitApplicationDescription", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Don&apos;t ask again.
        /// </summary>
        public static string RememberCloseChoice {
            get {
                return ResourceManager.GetString("RememberCloseChoice", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Open Main Window.
        /// </summary>
        public static string TrayOpenMainWindow {
            get {
                return ResourceManager.GetString("TrayOpenMainWindow", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Quit Application.
        /// </summary>
        public static string TrayExitApplication {
            get {
                return ResourceManager.GetString("TrayExitApplication", resourceCulture);
            }
        }
    
        
        public static string AIAssistantFunction => ResourceManager.GetString("AIAssistantFunction", resourceCulture);
        
        public static string AIAssistantShowOnlyOnExtractionBoard => ResourceManager.GetString("AIAssistantShowOnlyOnExtractionBoard", resourceCulture);
        
        public static string AIAssistantSummarize => ResourceManager.GetString("AIAssistantSummarize", resourceCulture);
        
        public static string AllowEmojiLabel => ResourceManager.GetString("AllowEmojiLabel", resourceCulture);
        
        public static string AutoCorrectTitle => ResourceManager.GetString("AutoCorrectTitle", resourceCulture);
        
        public static string AutoLangDetectLabel => ResourceManager.GetString("AutoLangDetectLabel", resourceCulture);
        
        public static string AvatarChooseFile => ResourceManager.GetString("AvatarChooseFile", resourceCulture);
        
        public static string AvatarRemove => ResourceManager.GetString("AvatarRemove", resourceCulture);
        
        public static string ChoiceRecordSpeaker => ResourceManager.GetString("ChoiceRecordSpeaker", resourceCulture);
        
        public static string DefaultLangLabel => ResourceManager.GetString("DefaultLangLabel", resourceCulture);
        
        public static string OnlyTranslateLabel => ResourceManager.GetString("OnlyTranslateLabel", resourceCulture);
        
        public static string RecognitionModelLabel => ResourceManager.GetString("RecognitionModelLabel", resourceCulture);
        
        public static string SpeachRecordDevice => ResourceManager.GetString("SpeachRecordDevice", resourceCulture);
        
        public static string SpeachSeparate => ResourceManager.GetString("SpeachSeparate", resourceCulture);
        
        public static string SpeakTranslatedTextLabel => ResourceManager.GetString("SpeakTranslatedTextLabel", resourceCulture);
        
        public static string SpeakerAlert => ResourceManager.GetString("SpeakerAlert", resourceCulture);
        
        public static string SpeechDiarization => ResourceManager.GetString("SpeechDiarization", resourceCulture);
        
        public static string StartupModeCorporateOnly => ResourceManager.GetString("StartupModeCorporateOnly", resourceCulture);
        
        public static string StartupModeForced => ResourceManager.GetString("StartupModeForced", resourceCulture);
        
        public static string StartupModeInputs => ResourceManager.GetString("StartupModeInputs", resourceCulture);
        
        public static string StartupModeMixer => ResourceManager.GetString("StartupModeMixer", resourceCulture);
        
        public static string StartupModeNote => ResourceManager.GetString("StartupModeNote", resourceCulture);
        
        public static string StartupModeReception => ResourceManager.GetString("StartupModeReception", resourceCulture);
        
        public static string StartupModeRestart => ResourceManager.GetString("StartupModeRestart", resourceCulture);
        
        public static string StartupModeStandard => ResourceManager.GetString("StartupModeStandard", resourceCulture);
        
        public static string StartupModeTitle => ResourceManager.GetString("StartupModeTitle", resourceCulture);
        
        public static string TranslateSettingLabel => ResourceManager.GetString("TranslateSettingLabel", resourceCulture);
        
        public static string errorSendingFailed => ResourceManager.GetString("errorSendingFailed", resourceCulture);
    }
}
