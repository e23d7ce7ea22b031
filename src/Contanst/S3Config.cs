/*
 * Names the S3 host and the buckets the app uses, along with the object keys of its fixed settings
 * files. Document bucket names end in a slash so a key can be appended after S3Host directly;
 * sound bucket names have no slash.
 */
using System;
using System.Collections.Generic;

namespace ZalreLia.Contanst
{
    public class S3Config
    {
        /// <summary>
        /// A path-style regional host, the same one that the sound URL templates in AppConfig.Audio
        /// embed.
        /// </summary>
        public const String S3Host = "https://s3-ap-northeast-1.amazonaws.com/";
        public const String S3BucketObnoZa2019 = "documents.yy.system.phase3/";
        public const String S3BucketSoundObnoZa2019 = "sounds.yy.system.phase3";
        public const String S3BucketC001 = "documents.yy.system.tenant-c001/";
        public const String S3BucketSoundC001 = "sounds.yy.system.tenant-c001";
        public const String S3BucketLite = "documents.yy.probe.demo.2020/";
        public const String S3BucketLiteSound = "sounds.yy.probe.demo.2020";

        public class NotificationScreen
        {
            public const String BucketName = "yydesktop-caption.notification";
        }

        public class Dictionary
        {
            public const String BucketName = "downloads.yy.system";
        }

        public class YYAppSetting
        {
            public const String BucketName = "yyprobe.appsetting.bycompanyid";
            public const String KeyFilename = "YYProbeAppConfig.plist";
        }

        public class ReceptionConfig
        {
            public const String BucketName = "yydesktop-caption.settings";
            public const String KeyFilename = "YYDesktopCaptionReceptionConfig.json";
        }

        public class DesktopVersionPolicy
        {
            public const string BucketName = "yydesktop-caption.settings";
            /// <summary>
            /// Shares its bucket with ReceptionConfig, and unlike that key it includes a folder
            /// prefix.
            /// </summary>
            public const string Key = "common/YYDesktopCaptionVersionPolicy.json";
        }

        public class ErrorLog
        {
            public const String BucketName = "yydesktop-caption.errorlog";
        }
    }
}
