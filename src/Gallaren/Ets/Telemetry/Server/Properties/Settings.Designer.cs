namespace Gallaren.Ets.Telemetry.Server.Properties {
    using System.Collections.Generic;
    using Gallaren.Ets.Telemetry.Server.Services;
    
    
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "12.0.0.0")]
    public sealed class Settings : global::System.Configuration.ApplicationSettingsBase {
        
        private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));
        
        public static Settings Default {
            get {
                return defaultInstance;
            }
        }

        // The lock every store sharing these settings takes; not a setting itself.
        public readonly object Sync = new object();

        [global::System.Configuration.UserScopedSettingAttribute()]
        public string PcId {
            get { return ((string)(this["PcId"])); }
            set { this["PcId"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        public List<LinkedDevice> LinkedDevices {
            get { return (List<LinkedDevice>)(this["LinkedDevices"] ?? (this["LinkedDevices"] = new List<LinkedDevice>())); }
            set { this["LinkedDevices"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        public List<RemovedDevice> RemovedDevices {
            get { return (List<RemovedDevice>)(this["RemovedDevices"] ?? (this["RemovedDevices"] = new List<RemovedDevice>())); }
            set { this["RemovedDevices"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        public string PreferredRelayUrl {
            get { return ((string)(this["PreferredRelayUrl"])); }
            set { this["PreferredRelayUrl"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        public string StandbyToken {
            get { return ((string)(this["StandbyToken"])); }
            set { this["StandbyToken"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        public StandbyPolicy StandbyPolicy {
            get { return (StandbyPolicy)(this["StandbyPolicy"] ?? (this["StandbyPolicy"] = new StandbyPolicy())); }
            set { this["StandbyPolicy"] = value; }
        }
    }
}
