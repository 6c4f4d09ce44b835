/*
 * Keeps the assembly's application settings in one shared instance reached through
 * Settings.Default.
 */
using Britevex.Core;

namespace Britevex.Post.Filters.Utd.Properties {
    /// <summary>
    /// Generated settings class; values are read and saved through ZentemexSettingsProvider instead
    /// of the default provider.
    /// </summary>
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "10.0.0.0")]
    [global::System.Configuration.SettingsProviderAttribute(typeof(global::Britevex.Core.ZentemexSettingsProvider))]
    internal sealed class Settings : global::System.Configuration.ApplicationSettingsBase {  
        
        /// <summary>
        /// Created once, when the class is first used, and wrapped by
        /// ApplicationSettingsBase.Synchronized. All callers therefore share one instance whose
        /// access is synchronized.
        /// </summary>
        private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));
        
        public static Settings Default {
            get {
				return defaultInstance;
            }
        }
        /// <summary>
        /// The public constructor allows extra instances, but these are not the synchronized shared
        /// Default.
        /// </summary>
        public Settings () {
        }
        
        [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGen" +
            "erator", "10.0.0.0")]
        private void SettingChangingEventHandler(object sender, global::System.Configuration.SettingChangingEventArgs e) {
        }
        
        [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGen" +
            "erator", "10.0.0.0")]
        private void SettingsSavingEventHandler(object sender, global::System.ComponentModel.CancelEventArgs e) {
        }
    }
}
