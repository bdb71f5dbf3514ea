using System;

namespace IVYCommonLib.Defines
{
    /// <summary>
    /// One decoded frame as the decoder hands it to a render source: either the planes of a
    /// software frame with their row widths, or the decoder's GPU surface.
    /// </summary>
    public class StreamFrameDatas
    {
        public bool _bIsHardwareDecode;
        public int _nStreamWidth;
        public int _nStreamHeight;
        public int _nStreamY0Width;
        public int _nStreamUWidth;
        public int _nStreamVWidth;
        public int _nStreamAllInOne;
        public IntPtr _ptrY0Buffer;
        public IntPtr _ptrUBuffer;
        public IntPtr _ptrY1Buffer;
        public IntPtr _ptrVBuffer;
        public IntPtr _ptrStreamAllInOne;
        public IntPtr _ptrHardwareDecodeSurface;
    }
}
