namespace ClientNodeLib {
    
    
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "9" +
        ".0.0.0")]
    public sealed partial class ClientNodeSettings : global::System.Configuration.ApplicationSettingsBase {
        
        private static ClientNodeSettings defaultInstance = ((ClientNodeSettings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new ClientNodeSettings())));
        
        public static ClientNodeSettings Default {
            get {
                return defaultInstance;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("net.tcp://localhost:8523/SchedulerServer")]
        public string ServerAddress {
            get {
                return ((string)(this["ServerAddress"]));
            }
            set {
                this["ServerAddress"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("Node1")]
        public string NodeName {
            get {
                return ((string)(this["NodeName"]));
            }
            set {
                this["NodeName"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool AcceptNewJobs {
            get {
                return ((bool)(this["AcceptNewJobs"]));
            }
            set {
                this["AcceptNewJobs"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool AllowServerControl {
            get {
                return ((bool)(this["AllowServerControl"]));
            }
            set {
                this["AllowServerControl"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("00:00:02")]
        public global::System.TimeSpan ShortTimeout {
            get {
                return ((global::System.TimeSpan)(this["ShortTimeout"]));
            }
            set {
                this["ShortTimeout"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("00:00:05")]
        public global::System.TimeSpan LongTimeout {
            get {
                return ((global::System.TimeSpan)(this["LongTimeout"]));
            }
            set {
                this["LongTimeout"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("CommQueue")]
        public string CommQueueCopyDir {
            get {
                return ((string)(this["CommQueueCopyDir"]));
            }
            set {
                this["CommQueueCopyDir"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("Batch {0}")]
        public string JobNameFormat {
            get {
                return ((string)(this["JobNameFormat"]));
            }
            set {
                this["JobNameFormat"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("Idle")]
        public string BatchIdleFormat {
            get {
                return ((string)(this["BatchIdleFormat"]));
            }
            set {
                this["BatchIdleFormat"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("Starting batch")]
        public string BatchStartingFormat {
            get {
                return ((string)(this["BatchStartingFormat"]));
            }
            set {
                this["BatchStartingFormat"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("Downloading {0}")]
        public string BatchDownloadResourceFormat {
            get {
                return ((string)(this["BatchDownloadResourceFormat"]));
            }
            set {
                this["BatchDownloadResourceFormat"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("Running {0} {1}")]
        public string BatchRunningCommandFormat {
            get {
                return ((string)(this["BatchRunningCommandFormat"]));
            }
            set {
                this["BatchRunningCommandFormat"] = value;
            }
        }
    }
}
