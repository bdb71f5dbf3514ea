// Stand-in for the SharpDX.Direct3D9 package, which the package registry here does not serve.
// It only lets Renderer.Core build off Windows: the types and members that Renderer.Core calls
// have SharpDX's shapes, the enums and data types are plain, and every member that would reach
// Direct3D 9 throws NotSupportedException. A Windows build references the real package instead.
using System;
using SharpDX.Mathematics.Interop;

namespace SharpDX.Direct3D9
{
    internal static class Direct3D9Unavailable
    {
        internal static NotSupportedException Error()
        {
            return new NotSupportedException("Direct3D 9 is not available here: SharpDX.Direct3D9 is a build stand-in off Windows.");
        }
    }

    /// <summary>
    /// Only the formats that Renderer.Core names are listed. SharpDX's Format has many more, but
    /// other codes still pass as casts, like the UYVY code in D3DHelper.
    /// </summary>
    public enum Format
    {
        R8G8B8 = 20,
        A8R8G8B8 = 21,
        X8R8G8B8 = 22,
        R5G6B5 = 23,
        X1R5G5B5 = 24,
        Yuy2 = 'Y' | 'U' << 8 | 'Y' << 16 | '2' << 24,
    }

    [Flags]
    public enum CreateFlags
    {
        FpuPreserve = 0x2,
        Multithreaded = 0x4,
        HardwareVertexProcessing = 0x40,
    }

    public enum DeviceType
    {
        Hardware = 1,
    }

    [Flags]
    public enum Usage
    {
        None = 0,
        RenderTarget = 0x1,
    }

    public enum Pool
    {
        Default = 0,
    }

    [Flags]
    public enum LockFlags
    {
        None = 0,
    }

    public enum TextureFilter
    {
        None = 0,
        Linear = 2,
    }

    /// <summary>
    /// Only Ok is listed. SharpDX's DeviceState also names the lost, hung and removed states that
    /// CheckDeviceState can return.
    /// </summary>
    public enum DeviceState
    {
        Ok = 0,
    }

    public enum ResourceType
    {
        Surface = 1,
    }

    public enum SwapEffect
    {
        Discard = 1,
    }

    public enum PresentInterval
    {
        Default = 0,
    }

    /// <summary>
    /// Only Format is kept. SharpDX's DisplayMode also carries Width, Height and RefreshRate.
    /// </summary>
    public struct DisplayMode
    {
        public Format Format;
    }

    public struct SurfaceDescription
    {
        public int Width;
        public int Height;
    }

    /// <summary>
    /// SharpDX's PresentParameters has further fields, such as BackBufferCount and the
    /// depth-stencil settings. Only the fields that D3DHelper sets are here.
    /// </summary>
    public struct PresentParameters
    {
        public int BackBufferWidth;
        public int BackBufferHeight;
        public Format BackBufferFormat;
        public SwapEffect SwapEffect;
        public IntPtr DeviceWindowHandle;
        public bool Windowed;
        public PresentInterval PresentationInterval;
    }

    public static class D3DX
    {
        /// <summary>
        /// Packs four characters into a format code, the first in the low byte.
        /// </summary>
        public static Format MakeFourCC(byte c1, byte c2, byte c3, byte c4)
        {
            return (Format)(c1 | c2 << 8 | c3 << 16 | c4 << 24);
        }
    }

    public class Direct3D : ComObject
    {
        public Direct3D() => throw Direct3D9Unavailable.Error();

        public int AdapterCount => throw Direct3D9Unavailable.Error();

        public DisplayMode GetAdapterDisplayMode(int adapter) => throw Direct3D9Unavailable.Error();

        public bool CheckDeviceFormat(int adapter, DeviceType deviceType, Format adapterFormat, Usage usage, ResourceType resourceType, Format checkFormat) => throw Direct3D9Unavailable.Error();

        public bool CheckDeviceFormatConversion(int adapter, DeviceType deviceType, Format sourceFormat, Format targetFormat) => throw Direct3D9Unavailable.Error();
    }

    public class Direct3DEx : Direct3D
    {
    }

    public class Device : ComObject
    {
        public Device(Direct3D direct3D, int adapter, DeviceType deviceType, IntPtr controlHandle, CreateFlags createFlags, params PresentParameters[] presentationParameters) => throw Direct3D9Unavailable.Error();

        public Direct3D Direct3D => throw Direct3D9Unavailable.Error();

        public void ColorFill(Surface surface, RawColorBGRA color) => throw Direct3D9Unavailable.Error();

        public void StretchRectangle(Surface sourceSurface, Surface destSurface, TextureFilter filter) => throw Direct3D9Unavailable.Error();

        public void StretchRectangle(Surface sourceSurface, RawRectangle? sourceRectangle, Surface destSurface, RawRectangle? destRectangle, TextureFilter filter) => throw Direct3D9Unavailable.Error();
    }

    public class DeviceEx : Device
    {
        public DeviceEx(Direct3DEx direct3D, int adapter, DeviceType deviceType, IntPtr controlHandle, CreateFlags createFlags, params PresentParameters[] presentationParameters)
            : base(direct3D, adapter, deviceType, controlHandle, createFlags, presentationParameters)
        {
        }

        public DeviceState CheckDeviceState(IntPtr windowHandle) => throw Direct3D9Unavailable.Error();
    }

    public class Surface : ComObject
    {
        /// <summary>
        /// Wraps a surface pointer, as CppObject.FromPointer does; nothing reaches Direct3D here.
        /// </summary>
        public Surface(IntPtr nativePtr) : base(nativePtr)
        {
        }

        public static Surface CreateOffscreenPlain(Device device, int width, int height, Format format, Pool pool) => throw Direct3D9Unavailable.Error();

        public Device Device => throw Direct3D9Unavailable.Error();

        public SurfaceDescription Description => throw Direct3D9Unavailable.Error();

        public DataRectangle LockRectangle(LockFlags flags) => throw Direct3D9Unavailable.Error();

        public void UnlockRectangle() => throw Direct3D9Unavailable.Error();
    }

    public class Texture : ComObject
    {
        public Texture(Device device, int width, int height, int levelCount, Usage usage, Format format, Pool pool) => throw Direct3D9Unavailable.Error();

        public Texture(Device device, int width, int height, int levelCount, Usage usage, Format format, Pool pool, ref IntPtr sharedHandle) => throw Direct3D9Unavailable.Error();

        public Surface GetSurfaceLevel(int level) => throw Direct3D9Unavailable.Error();
    }
}
