namespace MuninMap
{
    // The plugin's settings, bound from its BepInEx config file in Plugin.Awake.
    internal static class MuninConfig
    {
        public static bool USE_TEXTURES = true;
        public static bool DEBUG;
        public static int PORT = 8080;
    }
}
