namespace ServerNodeLib {
    
    
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "9" +
        ".0.0.0")]
    public sealed partial class ServerNodeSettings : global::System.Configuration.ApplicationSettingsBase {
        
        private static ServerNodeSettings defaultInstance = ((ServerNodeSettings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new ServerNodeSettings())));
        
        public static ServerNodeSettings Default {
            get {
                return defaultInstance;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("net.tcp://localhost:8523/SchedulerServer")]
        public string SchedulerServerWcfUrl {
            get {
                return ((string)(this["SchedulerServerWcfUrl"]));
            }
            set {
                this["SchedulerServerWcfUrl"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("00:01:00")]
        public global::System.TimeSpan NodeTimeout {
            get {
                return ((global::System.TimeSpan)(this["NodeTimeout"]));
            }
            set {
                this["NodeTimeout"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("00:00:01")]
        public global::System.TimeSpan RefreshLoopSleep {
            get {
                return ((global::System.TimeSpan)(this["RefreshLoopSleep"]));
            }
            set {
                this["RefreshLoopSleep"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("16384")]
        public int TransferChunkSize {
            get {
                return ((int)(this["TransferChunkSize"]));
            }
            set {
                this["TransferChunkSize"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("Results")]
        public string ResultResourceDirectory {
            get {
                return ((string)(this["ResultResourceDirectory"]));
            }
            set {
                this["ResultResourceDirectory"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("group.xml")]
        public string GroupInfoFileName {
            get {
                return ((string)(this["GroupInfoFileName"]));
            }
            set {
                this["GroupInfoFileName"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("{0}: {1} (accepts jobs: {2})")]
        public string NodeStringFormat {
            get {
                return ((string)(this["NodeStringFormat"]));
            }
            set {
                this["NodeStringFormat"] = value;
            }
        }
    }
}
