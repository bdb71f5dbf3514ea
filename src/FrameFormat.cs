namespace Renderer.Core
{
    /// <summary>
    /// Pixel layout of the frames handed to a render source. YV12 is 0, the default of
    /// IVYConfigDefines._nSoftwareType.
    /// </summary>
    public enum FrameFormat
    {
        YV12 = 0,
        NV12,
        YUY2,
        UYVY,
        RGB15,
        RGB16,
        RGB24,
        RGB32,
        ARGB32,
    }
}
