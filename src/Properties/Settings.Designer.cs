namespace ZalreLia.Properties {
    
    
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "16.10.0.0")]
    internal sealed partial class Settings : global::System.Configuration.ApplicationSettingsBase {
        
        private byte[] entropy = new byte[] { 0, 0, 0, 0, 0, 0, 0, 0 };
        
        public Settings() {
        }
        
        public override object this[string propertyName] {
            get {
                if ((base[propertyName] is string)) {
                    try {
                        return this.Decrypt(base[propertyName]);
                    }
                    catch {
                        return Default.Properties[propertyName].DefaultValue;
                    }
                }
                else {
                    return base[propertyName];
                }
            }
            set {
                if ((base[propertyName] is string)) {
                    try {
                        base[propertyName] = this.Encrypt(value);
                    }
                    catch {
                        base[propertyName] = Default.Properties[propertyName].DefaultValue;
                    }
                }
                else {
                    base[propertyName] = value;
                }
            }
        }
        
        private object Encrypt(object text) {
            return System.Convert.ToBase64String(
                    System.Security.Cryptography.ProtectedData.Protect(
                        System.Text.Encoding.UTF8.GetBytes(text as string),
                        entropy,
                        System.Security.Cryptography.DataProtectionScope.CurrentUser));
        }
        
        private object Decrypt(object text) {
            return System.Text.Encoding.UTF8.GetString(
                    System.Security.Cryptography.ProtectedData.Unprotect(
                        System.Convert.FromBase64String(text as string),
                        entropy,
                        System.Security.Cryptography.DataProtectionScope.CurrentUser));
        }

        public static Settings Default { get { return defaultInstance; } }
        
        private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));
    }
}
