/*
 * Identity constants for the plugin: its unique id, display name and version.
 */
namespace TelviVia.Bootstrap
{
    public static class BundyPluginInfo
    {
        public const string PLUGIN_GUID = "com.zenririx.company.bundy";
        public const string PLUGIN_NAME = "ZENRIRIX Bundy";
        public const string PLUGIN_VERSION = "0.1.0";
    }
}
