namespace CommonLib {
    
    
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "9" +
        ".0.0.0")]
    internal sealed partial class CommonLibSettings : global::System.Configuration.ApplicationSettingsBase {
        
        private static CommonLibSettings defaultInstance = ((CommonLibSettings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new CommonLibSettings())));
        
        public static CommonLibSettings Default {
            get {
                return defaultInstance;
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("{0} {1} {2}\t{3}")]
        public string DefaultLogFormat {
            get {
                return ((string)(this["DefaultLogFormat"]));
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("00:01:00")]
        public global::System.TimeSpan LogTableTimeout {
            get {
                return ((global::System.TimeSpan)(this["LogTableTimeout"]));
            }
        }
    }
}
