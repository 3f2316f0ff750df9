/*
 * Holder for application settings; Default returns one static instance, created once and wrapped
 * by ApplicationSettingsBase.Synchronized for use from several threads.
 */
namespace n5coredll.Properties
{
	[global::System.Runtime.CompilerServices.CompilerGenerated]
	[global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "15.9.0.0")]
	internal sealed partial class Settings : global::System.Configuration.ApplicationSettingsBase
	{
		private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));
		public static Settings Default
		{
			get
			{
				return defaultInstance;
			}
		}
	}
}
