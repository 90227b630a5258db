namespace GalriRa {
    
    
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "14" +
        ".0.0.0")]
    internal sealed partial class rtdSetting : global::System.Configuration.ApplicationSettingsBase {
        
        private static rtdSetting defaultInstance = ((rtdSetting)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new rtdSetting())));
        
        public static rtdSetting Default {
            get {
                return defaultInstance;
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("2049,2050,2051,2052,2053,2054,2055,2056,2057,2058,2059")]
        public string RTDPorts {
            get {
                return ((string)(this["RTDPorts"]));
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("1000")]
        public string RTDChangePortInterval {
            get {
                return ((string)(this["RTDChangePortInterval"]));
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("false")]
        public string RTDLogEnabled {
            get {
                return ((string)(this["RTDLogEnabled"]));
            }
        }
    }
}
