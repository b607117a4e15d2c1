namespace TView.Properties {


    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "11.0.0.0")]
    internal sealed partial class Settings : global::System.Configuration.ApplicationSettingsBase {
    
        private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));
    
        public static Settings Default {
            get {
                return defaultInstance;
            }
        }
    
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("748")]
        public int AutoDownloadChartWidth {
            get {
                return ((int)(this["AutoDownloadChartWidth"]));
            }
        }
    
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("451")]
        public int AutoDownloadChartHeight {
            get {
                return ((int)(this["AutoDownloadChartHeight"]));
            }
        }
    
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("1")]
        public double AutoDownloadSavePeriod {
            get {
                return ((double)(this["AutoDownloadSavePeriod"]));
            }
        }
    
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("60")]
        public double AutoDownloadHoldoffSavePeriod {
            get {
                return ((double)(this["AutoDownloadHoldoffSavePeriod"]));
            }
        }
    
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("100")]
        public int AutoDownloadSaveSamples {
            get {
                return ((int)(this["AutoDownloadSaveSamples"]));
            }
        }
    
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool ChartPrintDrawFilename {
            get {
                return ((bool)(this["ChartPrintDrawFilename"]));
            }
        }
    
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool ChartPrintDrawSignature {
            get {
                return ((bool)(this["ChartPrintDrawSignature"]));
            }
        }
    
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool ChartPrintDrawTimestamp {
            get {
                return ((bool)(this["ChartPrintDrawTimestamp"]));
            }
        }
    
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("3900")]
        public double CommunicationLostTimeout {
            get {
                return ((double)(this["CommunicationLostTimeout"]));
            }
        }
    
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("200")]
        public int CurrentReadingChartHeight {
            get {
                return ((int)(this["CurrentReadingChartHeight"]));
            }
        }
    
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("1000")]
        public int CurrentReadingEventLogEntries {
            get {
                return ((int)(this["CurrentReadingEventLogEntries"]));
            }
        }
    
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("300")]
        public int CurrentReadingPanelWidth {
            get {
                return ((int)(this["CurrentReadingPanelWidth"]));
            }
        }
    
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("10")]
        public int CurrentReadingPeriod {
            get {
                return ((int)(this["CurrentReadingPeriod"]));
            }
        }
    
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("100")]
        public int CurrentReadingSamples {
            get {
                return ((int)(this["CurrentReadingSamples"]));
            }
        }
    
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("14")]
        public float CurrentReadingTitleFontSize {
            get {
                return ((float)(this["CurrentReadingTitleFontSize"]));
            }
        }
    
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("12")]
        public float CurrentReadingValueFontSize {
            get {
                return ((float)(this["CurrentReadingValueFontSize"]));
            }
        }
    
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("5")]
        public double CurrentTimeout {
            get {
                return ((double)(this["CurrentTimeout"]));
            }
        }
    
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("5")]
        public double InfoCacheTimeout {
            get {
                return ((double)(this["InfoCacheTimeout"]));
            }
        }
    
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("2")]
        public int DeviceIPDownloadRetries {
            get {
                return ((int)(this["DeviceIPDownloadRetries"]));
            }
        }
    
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("60")]
        public double DeviceIPPortScanThreadWait {
            get {
                return ((double)(this["DeviceIPPortScanThreadWait"]));
            }
        }
    
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("5")]
        public int DeviceIPTimeout {
            get {
                return ((int)(this["DeviceIPTimeout"]));
            }
        }
    
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("80")]
        public int DeviceIPv4ClientPort {
            get {
                return ((int)(this["DeviceIPv4ClientPort"]));
            }
        }
    
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("8081")]
        public int DeviceIPv4ServerPort {
            get {
                return ((int)(this["DeviceIPv4ServerPort"]));
            }
        }
    
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("1000")]
        public int DeviceLinkLockWaitMilliseconds {
            get {
                return ((int)(this["DeviceLinkLockWaitMilliseconds"]));
            }
        }
    
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("100")]
        public int EmailAlertQueueLength {
            get {
                return ((int)(this["EmailAlertQueueLength"]));
            }
        }
    
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("3")]
        public int EmailAlertRetries {
            get {
                return ((int)(this["EmailAlertRetries"]));
            }
        }
    
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("5")]
        public int NumLogFiles {
            get {
                return ((int)(this["NumLogFiles"]));
            }
        }
    }
}
