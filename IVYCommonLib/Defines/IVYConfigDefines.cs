namespace IVYCommonLib.Defines
{
    /// <summary>
    /// Decode settings that the host program sets.
    /// </summary>
    public static class IVYConfigDefines
    {
        public static bool _bIsHardwareDecode = false;
        /// <summary>
        /// The configured software frame format, as the number of a Renderer.Core FrameFormat.
        /// </summary>
        public static int _nSoftwareType = 0;
    }
}
