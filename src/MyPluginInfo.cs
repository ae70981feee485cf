/*
 * Identity constants used by the BepInPlugin attribute and the Harmony instance.
 */
namespace AngelColgante;

public static class MyPluginInfo
{
    public const string PLUGIN_GUID = "bravinex.angelcolgante";
    public const string PLUGIN_NAME = "AngelColgante";
    public const string PLUGIN_VERSION = "1.0.0";
}
