namespace MuninMap.Models
{
    // Where portraits, cached meshes, saved materials and fetched sheets are kept.
    internal static class ModelStore
    {
        /// <summary>Set and created by the plugin when it starts; null before.</summary>
        public static string Root;
    }
}
