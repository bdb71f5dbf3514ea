using IVYCommonLib.Defines;
using SharpDX.Direct3D9;
using System;
namespace Renderer.Core;

/// <summary>
/// Direct3D 9 set-up shared by the image sources: the system check, the format mapping and
/// check, the Direct3D object and the device with its input surface.
/// </summary>
public static class D3DHelper
{
    private static readonly SharpDX.Direct3D9.Format D3DFormatYV12 = D3DX.MakeFourCC(
            (byte)'Y', (byte)'V', (byte)'1', (byte)'2');
    private static readonly SharpDX.Direct3D9.Format D3DFormatNV12 = D3DX.MakeFourCC(
            (byte)'N', (byte)'V', (byte)'1', (byte)'2');

    /// <summary>
    /// Direct3D 9Ex and its shared surfaces need Windows NT 6.0 (Vista) or later.
    /// </summary>
    public static bool IsVistaOrBetterSystemVersion
    {
        get
        {
            OperatingSystem objOSVersion = Environment.OSVersion;
            return (objOSVersion.Platform == PlatformID.Win32NT) && (objOSVersion.Version.Major >= 6);
        }
    }

    /// <summary>
    /// Creates a Direct3DEx on Vista or later, else a Direct3D, and reads the adapter's display
    /// mode and the device creation flags. The Direct3D object is null when that fails.
    /// </summary>
    public static void InitD3D(int nAdapterID, ref DisplayMode objDisplayMode, ref CreateFlags objCreateFlags, out Direct3D objRenderDirect3D)
    {
        objRenderDirect3D = null;
        try
        {
            objRenderDirect3D = IsVistaOrBetterSystemVersion ? new Direct3DEx() : new Direct3D();
            objDisplayMode = objRenderDirect3D.GetAdapterDisplayMode(nAdapterID);
            objCreateFlags = CreateFlags.HardwareVertexProcessing | CreateFlags.Multithreaded | CreateFlags.FpuPreserve;
        }
        catch (Exception objExp)
        {
            ExceptionHelper.ExceptionParser(false, ref objExp, true);
            objRenderDirect3D?.Dispose();
            objRenderDirect3D = null;
        }
    }

    /// <summary>
    /// Picks the first adapter whose display mode takes the format. Returns false, with no
    /// Direct3D object left open, when no adapter does.
    /// </summary>
    public static bool InitD3DWithFormatSupport(FrameFormat nFrameFormat, out DisplayMode objDisplayMode, out CreateFlags objCreateFlags, out Direct3D objRenderDirect3D, out int nAdapterID)
    {
        objDisplayMode = new DisplayMode();
        objCreateFlags = default;
        nAdapterID = 0;
        InitD3D(nAdapterID, ref objDisplayMode, ref objCreateFlags, out objRenderDirect3D);
        try
        {
            Format nD3DFormat = ConvertToD3D(nFrameFormat);
            for (int nIndex = 0; (objRenderDirect3D != null) && (nIndex < objRenderDirect3D.AdapterCount); nIndex++)
            {
                DisplayMode objAdapterDisplayMode = objRenderDirect3D.GetAdapterDisplayMode(nIndex);
                if (CheckFormatEx(nD3DFormat, nIndex, in objRenderDirect3D, in objAdapterDisplayMode))
                {
                    objDisplayMode = objAdapterDisplayMode;
                    nAdapterID = nIndex;
                    return true;
                }
            }
        }
        catch (Exception objExp)
        {
            ExceptionHelper.ExceptionParser(false, ref objExp, true);
        }

        objRenderDirect3D?.Dispose();
        objRenderDirect3D = null;
        return false;
    }

    /// <summary>
    /// Creates a windowed device on the adapter, a DeviceEx when bIsUsedD3D9Express is set and the
    /// Direct3D object is a Direct3DEx. Software decode also gets the input surface that frames
    /// are written to and stretched from; hardware decode gets none. Both are null when there is
    /// no Direct3D object or creation fails.
    /// </summary>
    public static void GenerateD3DDevice(bool bIsHardwareDecode, bool bIsUsedD3D9Express, int nAdapterID, int nWidth, int nHeight, Format nFormat, in DisplayMode objDisplayMode, in CreateFlags objCreateFlags, in Direct3D objRenderDirect3D, out Device objRenderDevice, out Surface objD3DInputSurface)
    {
        objRenderDevice = null;
        objD3DInputSurface = null;
        try
        {
            if (objRenderDirect3D == null)
            {
                return;
            }

            PresentParameters objPresentParameters = new PresentParameters
            {
                Windowed = true,
                SwapEffect = SwapEffect.Discard,
                DeviceWindowHandle = IntPtr.Zero,
                PresentationInterval = PresentInterval.Default,
                BackBufferFormat = objDisplayMode.Format,
                BackBufferWidth = Math.Max(1, nWidth),
                BackBufferHeight = Math.Max(1, nHeight)
            };

            if (bIsUsedD3D9Express && (objRenderDirect3D is Direct3DEx objRenderDirect3DEx))
            {
                objRenderDevice = new DeviceEx(objRenderDirect3DEx, nAdapterID, DeviceType.Hardware, IntPtr.Zero, objCreateFlags, objPresentParameters);
            }
            else
            {
                objRenderDevice = new Device(objRenderDirect3D, nAdapterID, DeviceType.Hardware, IntPtr.Zero, objCreateFlags, objPresentParameters);
            }

            if (!bIsHardwareDecode)
            {
                objD3DInputSurface = Surface.CreateOffscreenPlain(objRenderDevice, nWidth, nHeight, nFormat, Pool.Default);
            }
        }
        catch (Exception objExp)
        {
            ExceptionHelper.ExceptionParser(false, ref objExp, true);
            objRenderDevice?.Dispose();
            objRenderDevice = null;
        }
    }

    /// <summary>
    /// Maps a frame format to a Direct3D 9 format; formats with no case end at the RGB24
    /// default.
    /// </summary>
    public static SharpDX.Direct3D9.Format ConvertToD3D(FrameFormat format)
    {
        try
        {
            switch (format)
            {
                case FrameFormat.YV12:
                    return D3DFormatYV12;

                case FrameFormat.NV12:
                    return D3DFormatNV12;

                case FrameFormat.YUY2:
                    return SharpDX.Direct3D9.Format.Yuy2;

                case FrameFormat.UYVY:
                    // The four characters are packed low byte first, in the same order as
                    // MakeFourCC.
                    return (SharpDX.Direct3D9.Format)('U' | 'Y' << 8 | 'V' << 16 | 'Y' << 24);

                case FrameFormat.RGB15:
                    return SharpDX.Direct3D9.Format.X1R5G5B5;

                case FrameFormat.RGB16:
                    return SharpDX.Direct3D9.Format.R5G6B5;

                case FrameFormat.RGB32:
                    return SharpDX.Direct3D9.Format.X8R8G8B8;

                case FrameFormat.ARGB32:
                    return SharpDX.Direct3D9.Format.A8R8G8B8;

                case FrameFormat.RGB24:
                    return SharpDX.Direct3D9.Format.R8G8B8;
            }
        }
        catch (Exception xe)
        {
            ExceptionHelper.ExceptionParser(false, ref xe, true);
        }

        // default is RGB24 so that this method is always effective.
        return SharpDX.Direct3D9.Format.R8G8B8;
    }

    #region Check

    private static bool CheckFormatEx(Format nD3DFormat, int nAdapterID, in Direct3D objRenderDirect3D, in DisplayMode objDisplayMode)
    {
        try
        {
            if (objRenderDirect3D == null)
            {
                return false;
            }

            bool bIsAvailable1 = objRenderDirect3D.CheckDeviceFormat(nAdapterID, DeviceType.Hardware, objDisplayMode.Format, Usage.None, ResourceType.Surface, nD3DFormat);
            bool bIsAvailable2 = objRenderDirect3D.CheckDeviceFormatConversion(nAdapterID, DeviceType.Hardware, nD3DFormat, objDisplayMode.Format);
            // The format must be usable as a surface and also convertible to the display format,
            // because frames reach the screen through StretchRectangle.
            return bIsAvailable1 & bIsAvailable2;
        }
        catch (Exception objExp)
        {
            ExceptionHelper.ExceptionParser(false, ref objExp, true);
        }

        return false;
    }

    #endregion
}
