/*
 * Constant identifier, display name and version strings describing the plugin.
 */
namespace RenveNor.Core
{
    public static class PluginMetadata
    {
        public const string Guid = "com.examplemodder.renvenor.foundation";
        public const string Name = "Computer-classes";
        public const string Version = "0.3.1";
    }
}
