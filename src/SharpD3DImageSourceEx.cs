/*
 * Shows decoded video frames in WPF by driving a Direct3D9 surface behind a D3DImage. For frames
 * copied from memory, SetupSurface picks an adapter and creates a device, an input surface and a
 * render-target texture, then binds the texture's level-0 surface as the back buffer. Each frame
 * is copied into the locked input surface, moved into the texture surface with StretchRectangle,
 * and marked dirty so WPF composes it. For frames decoded on the GPU, RenderYUV wraps the
 * decoder's surface, builds a render-target texture on that surface's own device, binds it as the
 * back buffer and copies each frame into it with StretchRectangle. Plane sizes set by SetupSurface
 * and stride caches filled on the first software frame are shared by the copy methods, so the
 * software paths need SetupSurface first. Each method body catches its exceptions, hands them to
 * ExceptionHelper.ExceptionParser and then returns its failure value.
 */
using IVYCommonLib.Defines;
using IVYCommonLib.Model.Log;
using IVYCommonLib.Model.Wins;
using SharpDX.Direct3D9;
using SharpDX.Mathematics.Interop;
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
namespace Renderer.Core;


/// <summary>
/// Holds two sets of Direct3D state: the device, Direct3D object and surfaces this instance creates
/// for frames copied from memory, and a texture made on the decoder's device for GPU frames;
/// _bIsHardwareDecode records which one is bound.
/// </summary>
public class SharpD3DImageSourceEx : D3DImage, IDisposable
{
    /// <summary>
    /// Only stores the adapter index and subscribes to front-buffer changes; no Direct3D object
    /// exists until SetupSurface. The -1 default is replaced by whatever adapter
    /// SelectOptimalAdapterAndInitialize picks.
    /// </summary>
    public SharpD3DImageSourceEx(int nAdapterID = -1)
    {
        try
        {
            // Read once; CheckDevice casts the device to DeviceEx only when this is true.
            _bIsVistaOrBetterSystemVersion = D3DHelper.IsVistaOrBetterSystemVersion;

            // Needed so the back buffer is bound again when WPF reports that the front buffer is
            // available after it was not.
            this.IsFrontBufferAvailableChanged += OnIsFrontBufferAvailableChanged;
            _nAdapterID = nAdapterID;
        }
        catch (Exception objExp)
        {
            ExceptionHelper.ExceptionParser(false, ref objExp, true);
        }
    }


    #region 公共方法

    /// <summary>
    /// 选择最优适配器并初始化
    /// </summary>
    /// <param name="nFrameFormat"></param>
    /// <param name="sErrorCodeLine"></param>
    /// <returns></returns>
    private bool SelectOptimalAdapterAndInitialize(FrameFormat nFrameFormat, out string sErrorCodeLine)
    {
        sErrorCodeLine = string.Empty;
        try
        {
            // Releases the previous Direct3D object first, because the helper overwrites
            // _objRenderDirect3D through its out argument and the old object would otherwise never
            // be disposed.
            ReleaseDirect3D();
            // The helper fills the display mode, create flags, Direct3D object and adapter index
            // that CreateResource reads next; a false result becomes the message that SetupSurface
            // prefixes with "2 - ".
            if (!D3DHelper.InitD3DWithFormatSupport(nFrameFormat, out _objDisplayMode, out _objCreateFlags, out _objRenderDirect3D, out _nAdapterID))
            {
                sErrorCodeLine = string.Format("No adapter supports format {0}", nFrameFormat);
                return false;
            }

            return true;
        }
        catch (Exception objExp)
        {
            ExceptionHelper.ExceptionParser(false, ref objExp, true);
            // The exception message is passed back so the caller's error text names the failure.
            sErrorCodeLine = "Exception during adapter selection: " + objExp.Message;
        }

        return false;
    }

    /// <summary>
    /// Probes a format by building a throwaway instance and running a 320×240 software SetupSurface
    /// on it. The answer is true only when an adapter accepts the format and SetupSurface's switch
    /// knows it (YV12, NV12, YUY2, UYVY or ARGB32); a device that fails inside CreateResource does
    /// not change the result.
    /// </summary>
    private static bool CheckValidableSoftwareFormatEx(FrameFormat nFrameFormat)
    {
        try
        {
            SharpD3DImageSourceEx objTempRender = null;
            bool bIsFormatValid = false;
            try
            {
                // The probe selects its own adapter inside SetupSurface, so this -1 is overwritten
                // there.
                objTempRender = new SharpD3DImageSourceEx(-1);

                // 尝试设置格式
                bIsFormatValid = objTempRender.SetupSurface(false, 320, 240, nFrameFormat, out string sErrorCodeLine);
                IVYLogHelper.WriteLog($"### 格式 {nFrameFormat} 支持检查结果: {(bIsFormatValid ? "支持" : $"不支持，错误代码: {sErrorCodeLine}")}");
            }
            finally
            {
                // Disposing in finally releases the probe's device and Direct3D object even when
                // SetupSurface throws.
                objTempRender?.Dispose();
            }

            return bIsFormatValid;
        }
        catch (Exception objExp)
        {
            ExceptionHelper.ExceptionParser(false, ref objExp, true);
        }

        return false;
    }

    /// <summary>
    /// Chooses the software-decode format by probing candidates in a fixed order: the configured
    /// _nSoftwareType first, but only when hardware decoding is off, then YV12, NV12, YUY2 and
    /// UYVY; the first that passes wins. Example: a configured UYVY that fails, followed by a YV12
    /// that passes, gives YV12. Each probe creates and disposes a whole device, so this can cost up
    /// to five device creations.
    /// </summary>
    public static FrameFormat CheckValidableSoftwareFormat()
    {
        try
        {
            FrameFormat nFrameFormat = FrameFormat.NV12;
            if (!IVYConfigDefines._bIsHardwareDecode)
            {
                // The configured integer is cast straight to FrameFormat, so it passes the probe
                // only if it matches a member that SetupSurface's switch handles.
                nFrameFormat = (FrameFormat)IVYConfigDefines._nSoftwareType;
                if (CheckValidableSoftwareFormatEx(nFrameFormat))
                {
                    return nFrameFormat;
                }
            }

            nFrameFormat = FrameFormat.YV12;
            if (CheckValidableSoftwareFormatEx(nFrameFormat))
            {
                return nFrameFormat;
            }

            nFrameFormat = FrameFormat.NV12;
            if (CheckValidableSoftwareFormatEx(nFrameFormat))
            {
                return nFrameFormat;
            }

            nFrameFormat = FrameFormat.YUY2;
            if (CheckValidableSoftwareFormatEx(nFrameFormat))
            {
                return nFrameFormat;
            }

            nFrameFormat = FrameFormat.UYVY;
            if (CheckValidableSoftwareFormatEx(nFrameFormat))
            {
                return nFrameFormat;
            }
        }
        catch (Exception objExp)
        {
            ExceptionHelper.ExceptionParser(false, ref objExp, true);
        }

        // Reached when every probe fails or one throws; YV12 is then returned without having
        // passed a probe.
        return FrameFormat.YV12;
    }

    /// <summary>
    /// 此方法可以多次调用，在不同的视频源下可以重复使用该方法重新生成D3D设备。
    /// 如果视频尺寸发生变化，也可以重复调用该方法：传入最新的视频宽高和视频格式
    /// </summary>
    /// <param name="nVideoWidth"></param>
    /// <param name="nVideoHeight"></param>
    /// <param name="nFrameFormat"></param>
    /// <param name="sErrorCodeLine"></param>
    /// <returns></returns>
    public bool SetupSurface(bool bIsHardwareDecode, int nVideoWidth, int nVideoHeight, FrameFormat nFrameFormat, out string sErrorCodeLine)
    {
        sErrorCodeLine = string.Empty;
        try
        {
            if (_bIsDisposed)
            {
                sErrorCodeLine = "1";
                return false;
            }

            if (!SelectOptimalAdapterAndInitialize(nFrameFormat, out string sErrorCodeLineTemp))
            {
                sErrorCodeLine = "2 - " + sErrorCodeLineTemp;
                if (!bIsHardwareDecode)
                {
                    return false;
                }
            }

            Format nD3DFormat = D3DHelper.ConvertToD3D(nFrameFormat);
            // CreateResource releases the previous device, surfaces and texture, creates new ones
            // of the given size on the Direct3D object just selected, and binds the new texture
            // surface as the back buffer.
            CreateResource(bIsHardwareDecode, nD3DFormat, nVideoWidth, nVideoHeight);
            _objFrameFormat = nFrameFormat;
            _nVideoWidth = nVideoWidth;
            _nVideoHeight = nVideoHeight;
            _bIsHardwareDecode = bIsHardwareDecode;
            // The copy sizes belong to the old surface, so the next software frame works them out
            // again.
            _nStreamYWidth = 0;

            // Plane sizes for a tightly packed frame, used by FillBuffer. Example 1920×1080: Y is
            // 2073600 bytes; for YV12 or NV12 each chroma plane is 518400 bytes (a quarter) with
            // 960×540 samples; for YUY2 or UYVY each is 1036800 bytes with 960×1080 samples.
            _nYSize = nVideoWidth * nVideoHeight;
            switch (nFrameFormat)
            {
                case FrameFormat.YV12:
                case FrameFormat.NV12:
                    _nUVSize = _nYSize >> 2;
                    _nUVWidth = _nVideoWidth >> 1;
                    _nUVHeight = _nVideoHeight >> 1;

                    break;
                case FrameFormat.YUY2:
                case FrameFormat.UYVY:
                    _nUVSize = _nYSize >> 1;
                    _nUVWidth = _nVideoWidth >> 1;
                    _nUVHeight = _nVideoHeight;
                    break;
                // ARGB32 passes but leaves the chroma fields at the values the previous call set.
                case FrameFormat.ARGB32:
                    break;
                default:
                    // An unknown format fails only software setup; for hardware decoding it still
                    // returns true, and the GPU path in RenderHardwareDecodeYUV reads none of
                    // these sizes.
                    sErrorCodeLine = "4";

                    return bIsHardwareDecode;
            }

            return true;
        }
        catch (Exception objExp)
        {
            ExceptionHelper.ExceptionParser(false, ref objExp, true);
        }

        return false;
    }

    /// <summary>
    /// When the front buffer returns, rebinds the surface the current mode presents: the input
    /// texture level for GPU frames, the render-target texture surface for software frames. Nothing
    /// happens while it is unavailable or before that surface exists.
    /// </summary>
    private void OnIsFrontBufferAvailableChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        try
        {
            if ((IsFrontBufferAvailable == false) || ((_bIsHardwareDecode ? _objD3DInputSurface : _objD3DTextureSurface) == null))
            {
                return;
            }

            if (!_bIsHardwareDecode)
            {
                SetImageSourceBackBuffer();
            }
            else
            {
                SetHardwareDecodeBackBufferEx();
            }
        }
        catch (Exception objExp)
        {
            ExceptionHelper.ExceptionParser(false, ref objExp, true);
        }
    }

    /// <param name="ptrBuffer"></param>
    public void Present(IntPtr ptrBuffer)
    {
        try
        {
            this.FillBuffer(ptrBuffer);
            this.StretchSurface();
            this.RenderBackBufferEx();
        }
        catch (Exception objExp)
        {
            ExceptionHelper.ExceptionParser(false, ref objExp, true);
        }
    }

    /// <summary>
    /// Copies one tightly packed frame (rows exactly the video width, planes back to back) into the
    /// locked input surface, whose rows are Pitch bytes apart. When the pitch equals the packed row
    /// length one memcpy covers the frame; otherwise each row goes to the start of its surface row
    /// and the extra pitch is left untouched.
    /// </summary>
    private bool FillBuffer(IntPtr ptrBuffer)
    {
        bool bIsRender = false;
        try
        {
            if (_objD3DInputSurface == null)
            {
                return bIsRender;
            }

            // LockFlags.None gives write access to the whole surface; the pointer stays valid only
            // until UnlockRectangle.
            SharpDX.DataRectangle objDataRect = _objD3DInputSurface.LockRectangle(LockFlags.None);
            IntPtr ptrDest = objDataRect.DataPointer;
            int nPitch = objDataRect.Pitch;

            switch (_objFrameFormat)
            {
                case FrameFormat.YV12:
                    // 如果视频宽高比与窗口相同，则视频数据可以直接拷贝到窗口缓冲区
                    if (nPitch == _nVideoWidth)
                    {
                        // Example 640×480: 307200 bytes of Y plus two 76800-byte chroma planes,
                        // 460800 bytes in all.
                        Interop.Memcpy(ptrDest, ptrBuffer, _nYSize + _nUVSize + _nUVSize);
                        break;
                    }

                    int nCopySize = 0;
                    IntPtr ptrSrc = ptrBuffer;

                    // Otherwise each tightly packed row goes to the start of its surface row: the
                    // luma rows at the pitch, then the V and U rows at half of it.
                    nCopySize = Math.Min(_nVideoWidth, nPitch);
                    // Example width 640, pitch 704: each Y row copies 640 bytes and the
                    // destination steps 704.
                    for (int nIndex = 0; nIndex < _nVideoHeight; nIndex++)
                    {
                        Interop.Memcpy(ptrDest, ptrSrc, nCopySize);
                        ptrDest += nPitch;
                        ptrSrc += _nVideoWidth;
                    }

                    // Chroma rows are half the luma width and sit half a pitch apart; the loop
                    // runs _nUVHeight twice, through the two chroma planes in the order they
                    // follow Y. Example: 320 bytes per row, destination step 352, 480 rows for a
                    // 480-line frame.
                    nCopySize = nCopySize >> 1;
                    for (int nIndex = 0; nIndex < _nUVHeight * 2; nIndex++)
                    {
                        Interop.Memcpy(ptrDest, ptrSrc, nCopySize);
                        ptrDest += nPitch >> 1;
                        ptrSrc += _nUVWidth;
                    }
                    break;
                case FrameFormat.NV12:
                    // 如果视频宽高比与窗口相同，则视频数据可以直接拷贝到窗口缓冲区
                    if (nPitch == _nVideoWidth)
                    {
                        // Y, then the interleaved U and V samples, each a quarter of Y.
                        Interop.Memcpy(ptrDest, ptrBuffer, _nYSize + _nUVSize + _nUVSize);
                        break;
                    }

                    int nSize = 0;
                    IntPtr ptrSrc2 = ptrBuffer;
                    // Otherwise each tightly packed row, the luma rows and then the interleaved
                    // chroma rows, goes to the start of its surface row.
                    nSize = Math.Min(_nVideoWidth, nPitch);
                    // NV12 chroma rows are as wide as luma rows because they hold U,V pairs, so
                    // one width and pitch serve all _nVideoHeight + _nUVHeight rows. Example
                    // 640×480: 720 rows of 640 bytes.
                    for (int nIndex = 0; nIndex < _nVideoHeight + _nUVHeight; nIndex++)
                    {
                        Interop.Memcpy(ptrDest, ptrSrc2, nSize);
                        ptrDest += nPitch;
                        ptrSrc2 += _nVideoWidth;
                    }
                    break;
                default:
                    // 如果视频宽高比与窗口相同，则视频数据可以直接拷贝到窗口缓冲区
                    // Packed 4:2:2 rows hold Y, U and V together, two bytes per pixel.
                    if (nPitch == _nVideoWidth * 2)
                    {
                        // Example 640×480: 307200 + 153600 + 153600 = 614400 bytes, the full two
                        // bytes per pixel.
                        Interop.Memcpy(ptrDest, ptrBuffer, _nYSize + _nUVSize + _nUVSize);
                        break;
                    }

                    int nCopySize1 = 0;
                    IntPtr ptrSrc1 = ptrBuffer;
                    // Each row copies at most the pitch. Example width 640, pitch 1344: 1280 bytes
                    // per row, destination step 1344.
                    nCopySize1 = Math.Min(_nVideoWidth * 2, nPitch);
                    for (int nIndex = 0; nIndex < _nVideoHeight; nIndex++)
                    {
                        Interop.Memcpy(ptrDest, ptrSrc1, nCopySize1);
                        ptrDest += nPitch;
                        ptrSrc1 += _nVideoWidth * 2;
                    }
                    break;
            }

            // 视频数据填充至索引
            _objD3DInputSurface.UnlockRectangle();
            // Reached only when the copy finished, so a missing surface or an exception returns
            // false.
            bIsRender = true;
        }
        catch (Exception objExp)
        {
            ExceptionHelper.ExceptionParser(false, ref objExp, true);
        }

        return bIsRender;
    }

    /// <summary>
    /// ptrBuffer中应该包含视频帧的全部数据(YUY2/UYVY)或(Y+U+V)，对应调用SetupSurface中传入的FrameFormat决定
    /// </summary>
    public bool Render(IntPtr ptrBuffer)
    {
        bool bIsRender = false;

        try
        {
            try
            {
                bIsRender = FillBuffer(ptrBuffer);
                this.StretchSurface();
            }
            catch (Exception objExp)
            {
                ExceptionHelper.ExceptionParser(false, ref objExp, true);
            }

            this.RenderBackBufferEx();
        }
        catch (Exception objExp)
        {
            ExceptionHelper.ExceptionParser(false, ref objExp, true);
        }

        return bIsRender;
    }

    /// <summary>
    /// Binds the GPU-path surface, level 0 of the texture made in ResetHardwareSource, as the
    /// D3DImage back buffer. A D3DImage may be used only on its dispatcher thread, so calls from
    /// other threads are re-run there synchronously through Dispatcher.Invoke.
    /// </summary>
    private void SetHardwareDecodeBackBufferEx()
    {
        try
        {
            if (_objD3DInputSurface == null)
            {
                return;
            }

            if (!this.Dispatcher.CheckAccess())
            {
                this.Dispatcher.Invoke(() =>
                {
                    SetHardwareDecodeBackBufferEx();
                });

                return;
            }

            if (_objD3DInputSurface.NativePointer != IntPtr.Zero)
            {
                // D3DImage accepts SetBackBuffer only while locked; PixelWidth and PixelHeight are
                // read after binding, so the dirty rectangle matches the new surface size.
                this.Lock();
                this.SetBackBuffer(D3DResourceType.IDirect3DSurface9, _objD3DInputSurface.NativePointer);
                _objImageSourceRect = new Int32Rect(0, 0, this.PixelWidth, this.PixelHeight);
                this.Unlock();
            }
        }
        catch (Exception objExp)
        {
            ExceptionHelper.ExceptionParser(false, ref objExp, true);
        }
    }

    /// <summary>
    /// Rebuilds the GPU-path target on the decoder's device: drops this instance's device, surfaces
    /// and texture while keeping the Direct3D object, creates a render-target texture of the
    /// decoded size in adapter 0's display format, binds its level 0 as the back buffer, and stores
    /// the new sizes. _objRenderDevice stays null afterwards, so StretchSurface and Clear return
    /// early until the next SetupSurface.
    /// </summary>
    private bool ResetHardwareSource(int nImageViewWidth, int nImageViewHeight, int nFFmpegDecodedWidth, int nFFmpegDecodedHeight, in Device objD3D9DeviceFromFFmpeg)
    {
        bool bIsAvailable = false;

        try
        {
            if (objD3D9DeviceFromFFmpeg == null)
            {
                return bIsAvailable;
            }

            this.ReleaseResourceButNoReleaseDirect3D();
            Direct3D objFFmpegD3D9 = objD3D9DeviceFromFFmpeg.Direct3D;
            // Source and destination rectangles both cover the full decoded size, so the later
            // StretchRectangle copies without scaling and only converts from the decoder surface's
            // format to the texture's.
            _objRawRectangle = new RawRectangle(0, 0, nFFmpegDecodedWidth, nFFmpegDecodedHeight);
            _objSurfaceRawRectangle = new RawRectangle(0, 0, nFFmpegDecodedWidth, nFFmpegDecodedHeight);

            _objD3DTexture = new Texture(objD3D9DeviceFromFFmpeg, nFFmpegDecodedWidth, nFFmpegDecodedHeight, 1, Usage.RenderTarget, objFFmpegD3D9.GetAdapterDisplayMode(0).Format, Pool.Default);
            // The Direct3D property hands back a COM reference of its own, released once the format
            // has been read.
            objFFmpegD3D9.Dispose();
            if (_objD3DTexture == null)
            {
                return bIsAvailable;
            }

            // Keeping the level in _objD3DInputSurface lets the front-buffer handler and
            // RenderHardwareSource find it in the same field the software path uses.
            _objD3DInputSurface = _objD3DTexture.GetSurfaceLevel(0);
            this.SetHardwareDecodeBackBufferEx();

            // Recording the decoded size lets RenderHardwareDecodeYUV treat the next frame of the
            // same size as unchanged.
            this._nVideoWidth = nFFmpegDecodedWidth;
            this._nVideoHeight = nFFmpegDecodedHeight;
            _nImageViewWidth = nImageViewWidth;
            _nImageViewHeight = nImageViewHeight;
            bIsAvailable = true;
        }
        catch (Exception objExp)
        {
            ExceptionHelper.ExceptionParser(false, ref objExp, true);
        }

        return bIsAvailable;
    }

    /// <summary>
    /// 对硬件解码出来的视频帧使用StretchRectangle方法输出YUV帧数据到渲染表面
    /// </summary>
    private bool RenderHardwareDecodeYUV(bool bIsNewVideoStream, int nImageViewWidth, int nImageViewHeight, in StreamFrameDatas objStreamFrameDatas, ref bool bIsHardwareDecode)
    {
        bool bIsRenderStarted = false;
        bool bIsRender = false;
        Device objD3D9DeviceFromFFmpeg = null;
        try
        {
            if ((objStreamFrameDatas == null) || (!objStreamFrameDatas._bIsHardwareDecode) || (objStreamFrameDatas._ptrHardwareDecodeSurface == IntPtr.Zero))
            {
                return false;
            }

            // Switches the instance to the GPU path, so the front-buffer handler rebinds
            // _objD3DInputSurface from now on.
            _bIsHardwareDecode = bIsHardwareDecode = true;
            // The raw pointer is wrapped as a SharpDX Surface; this wrapper is not disposed here.
            Surface objSurfaceFromFFmpeg = SharpDX.CppObject.FromPointer<Surface>(objStreamFrameDatas._ptrHardwareDecodeSurface);
            if (objSurfaceFromFFmpeg == null)
            {
                return false;
            }

            // The Device property returns a reference of its own, which the finally block disposes
            // after every outcome.
            objD3D9DeviceFromFFmpeg = objSurfaceFromFFmpeg.Device;
            if (objD3D9DeviceFromFFmpeg == null)
            {
                return false;
            }

            int nFFmpegDecodedWidth = objStreamFrameDatas._nStreamWidth;
            int nFFmpegDecodedHeight = objStreamFrameDatas._nStreamHeight;
            // A non-positive view size falls back to the decoded size; ResetHardwareSource only
            // stores it.
            if ((nImageViewWidth <= 0) || (nImageViewHeight <= 0))
            {
                nImageViewWidth = nFFmpegDecodedWidth;
                nImageViewHeight = nFFmpegDecodedHeight;
            }

            // Rebuild when there is no target yet, a new stream starts, or the decoded size
            // differs. Example: a stored width of 0 after a failed draw, against a decoded width
            // of 1920, counts as a size change.
            bool bIsResetHardwareSource = (_objD3DTexture == null) || (_objD3DInputSurface == null) || bIsNewVideoStream;
            bool bIsVideoSizeChanged = (_nVideoWidth != nFFmpegDecodedWidth) || (_nVideoHeight != nFFmpegDecodedHeight);

            bIsResetHardwareSource |= bIsVideoSizeChanged;
            if (bIsResetHardwareSource)
            {
                if (!this.ResetHardwareSource(nImageViewWidth, nImageViewHeight, nFFmpegDecodedWidth, nFFmpegDecodedHeight, in objD3D9DeviceFromFFmpeg))
                {
                    return false;
                }

                if (bIsVideoSizeChanged)
                {
                    return true;
                }
            }

            // Set just before drawing, so the finally block can tell a failed draw from an early
            // return.
            bIsRenderStarted = true;
            bIsRender = this.RenderHardwareSource(bIsResetHardwareSource, nFFmpegDecodedWidth, nFFmpegDecodedHeight, in objSurfaceFromFFmpeg, in objD3D9DeviceFromFFmpeg);
            IVYLogHelper.WriteDebugLog(1, LogWriteFilter.CoreFilter, $"Surface, w:{objSurfaceFromFFmpeg.Description.Width} _ h:{objSurfaceFromFFmpeg.Description.Height}", $"FFmpeg, w:{objStreamFrameDatas._nStreamWidth} _ h:{objStreamFrameDatas._nStreamHeight}");
        }
        catch (Exception objExp)
        {
            ExceptionHelper.ExceptionParser(false, ref objExp, true);
        }
        finally
        {
            try
            {
                if (bIsRenderStarted && !bIsRender)
                {
                    // Zeroing the stored width makes the next frame count as a size change and
                    // forces a fresh texture.
                    this._nVideoWidth = 0;
                }

                objD3D9DeviceFromFFmpeg?.Dispose();
            }
            catch (Exception objExp)
            {
                ExceptionHelper.ExceptionParser(false, ref objExp, true);
            }
        }

        return bIsRender;
    }

    /// <summary>
    /// Copies the decoded surface into the bound texture level on the decoder's own device with no
    /// filtering, then marks the image dirty.
    /// </summary>
    private bool RenderHardwareSource(bool bIsResetHardwareSource, int nFFmpegDecodedWidth, int nFFmpegDecodedHeight, in Surface objSurfaceFromFFmpeg, in Device objD3D9DeviceFromFFmpeg)
    {
        try
        {
            if ((objSurfaceFromFFmpeg == null) || (objD3D9DeviceFromFFmpeg == null))
            {
                return false;
            }

            objD3D9DeviceFromFFmpeg.StretchRectangle(objSurfaceFromFFmpeg, _objRawRectangle, _objD3DInputSurface, _objSurfaceRawRectangle, TextureFilter.None);
            this.RenderBackBufferEx();

            // The Direct3D object from SetupSurface's adapter selection is released once a GPU
            // frame is drawn, as this path draws only on the decoder's device; a later
            // SetupSurface selects a new one.
            if (_objRenderDirect3D != null)
            {
                this.ReleaseDirect3D();
            }

            return true;
        }
        catch (Exception objExp)
        {
            ExceptionHelper.ExceptionParser(false, ref objExp, true);
        }

        return false;
    }

    /// <summary>
    /// YUV是原始的的视频帧数据每个分量独立存放，可以按照分量拷贝到显存做D3DXLOCKED_RECT结果中
    /// </summary>
    /// <param name="objStreamFrameDatas"></param>
    /// <returns></returns>
    private bool RenderSoftwareDecodeYUV(in StreamFrameDatas objStreamFrameDatas, out int nSurfaceYWidth, out int nSurfaceUVWidth)
    {
        bool bIsAvailable = false;
        nSurfaceYWidth = 0;
        nSurfaceUVWidth = 0;
        try
        {
            if (_objD3DInputSurface == null)
            {
                return bIsAvailable;
            }

            SharpDX.DataRectangle objDataRect = _objD3DInputSurface.LockRectangle(LockFlags.None);
            IntPtr ptrDest = objDataRect.DataPointer;
            // The surface pitch becomes the Y row step and is also returned to the caller.
            nSurfaceYWidth = objDataRect.Pitch;
            if ((_nStreamYWidth != objStreamFrameDatas._nStreamY0Width) || (_nStreamUWidth != objStreamFrameDatas._nStreamUWidth) || (_nStreamVWidth != objStreamFrameDatas._nStreamVWidth))
            {
                _nStreamYWidth = objStreamFrameDatas._nStreamY0Width;
                _nStreamUWidth = objStreamFrameDatas._nStreamUWidth;
                _nStreamVWidth = objStreamFrameDatas._nStreamVWidth;
                // Each row copies the smaller of pitch and stream stride, so a row copy never runs
                // past the end of a surface row or a source row.
                _nMinimumYWidth = (nSurfaceYWidth <= _nStreamYWidth) ? nSurfaceYWidth : _nStreamYWidth;

                switch (_objFrameFormat)
                {
                    case FrameFormat.YV12:
                    case FrameFormat.NV12:
                    case FrameFormat.YUY2:
                    case FrameFormat.UYVY:
                        // All four YUV formats use half the pitch as the chroma row step. Example:
                        // pitch 2048, Y stride 1920, chroma strides 960, 1080 lines of YV12 give a
                        // Y width of 1920, a chroma step of 1024, U and V widths of 960, a Y size
                        // of 2073600 and U and V sizes of 518400.
                        _nSurfaceUVWidth = nSurfaceYWidth >> 1;
                        _nMinimumUVWidth = _nMinimumYWidth >> 1;
                        break;
                    // Any other format keeps the chroma widths from the previous recompute.
                    default:
                        break;
                }

                _nMinimumUWidth = ((_nMinimumUVWidth <= _nStreamUWidth) ? _nMinimumUVWidth : _nStreamUWidth);
                _nMinimumVWidth = ((_nMinimumUVWidth <= _nStreamVWidth) ? _nMinimumUVWidth : _nStreamVWidth);

                // Clamping to zero keeps a negative stride from producing a negative copy length.
                _nMinimumYWidth = Math.Max(0, _nMinimumYWidth);
                _nMinimumUWidth = Math.Max(0, _nMinimumUWidth);
                _nMinimumVWidth = Math.Max(0, _nMinimumVWidth);

                _nMinimumYSize = _nMinimumYWidth * _nVideoHeight;
                _nMinimumUSize = _nMinimumUWidth * _nUVHeight;
                _nMinimumVSize = _nMinimumVWidth * _nUVHeight;

                // A stride of zero or less counts as matching. When all match, rows already sit at
                // the surface steps and FillYUVBuffer copies whole planes; in the example above
                // 1920 differs from 2048, so rows are copied one by one.
                _bIsWidthHeightEqualToSurface = (_nStreamYWidth <= 0 || _nStreamYWidth == nSurfaceYWidth)
                    && (_nStreamVWidth <= 0 || _nStreamVWidth == _nSurfaceUVWidth)
                    && (_nStreamUWidth <= 0 || _nSurfaceUVWidth == _nStreamUWidth);
                IVYLogHelper.WriteDebugLog(0, LogWriteFilter.CoreFilter, "### RenderSoftwareDecodeYUV: " +
                    string.Format("eq:{0}, y.w:{1}, s.w{2},", _bIsWidthHeightEqualToSurface, _nStreamYWidth, nSurfaceYWidth) +
                    string.Format(" v.w{0}, uv.w{1}, u.w{2}", _nStreamVWidth, _nSurfaceUVWidth, _nStreamUWidth));
            }
            nSurfaceUVWidth = _nSurfaceUVWidth;

            bIsAvailable = FillYUVBuffer(_bIsWidthHeightEqualToSurface, objStreamFrameDatas._ptrY0Buffer, objStreamFrameDatas._ptrUBuffer,
                    objStreamFrameDatas._ptrY1Buffer, objStreamFrameDatas._ptrVBuffer, objStreamFrameDatas._nStreamAllInOne, objStreamFrameDatas._ptrStreamAllInOne, ref ptrDest,  in nSurfaceYWidth);
        }
        catch (Exception objExp)
        {
            ExceptionHelper.ExceptionParser(false, ref objExp, true);
        }
        finally
        {
            try
            {
                // Unlocking runs on every path, exceptions included, and the stretch and present
                // follow only a complete copy.
                _objD3DInputSurface?.UnlockRectangle();
                if (bIsAvailable)
                {
                    this.StretchSurface();
                    this.RenderBackBufferEx();
                }
            }
            catch (Exception objExp)
            {
                ExceptionHelper.ExceptionParser(false, ref objExp, true);
            }
        }

        return bIsAvailable;
    }

    /// <summary>
    /// Public entry for decoded frames: GPU frames go to RenderHardwareDecodeYUV, software frames
    /// to RenderSoftwareDecodeYUV. Returns false with both widths 0 when disposed, when the frame
    /// data is null, or when a software frame has a Y stride of zero or less; GPU frames also leave
    /// both widths 0.
    /// </summary>
    public bool RenderYUV(bool bIsNewVideoStream, int nImageViewWidth, int nImageViewHeight, in StreamFrameDatas objStreamFrameDatas, out int nSurfaceYWidth, out int nSurfaceUVWidth)
    {
        bool bIsHardwareDecode = false;
        bool bIsAvailable = false;
        nSurfaceYWidth = 0;
        nSurfaceUVWidth = 0;

        try
        {
            if (_bIsDisposed || (objStreamFrameDatas == null) 
                || ((!objStreamFrameDatas._bIsHardwareDecode) && (objStreamFrameDatas._nStreamY0Width <= 0)))
            {
                return bIsAvailable;
            }

            if (objStreamFrameDatas._bIsHardwareDecode)
            {
                return RenderHardwareDecodeYUV(bIsNewVideoStream, nImageViewWidth, nImageViewHeight, in objStreamFrameDatas, ref bIsHardwareDecode);
            }

            bIsAvailable = RenderSoftwareDecodeYUV(in objStreamFrameDatas, out nSurfaceYWidth, out nSurfaceUVWidth);
        }
        catch (Exception objExp)
        {
            ExceptionHelper.ExceptionParser(false, ref objExp, true);
        }

        return bIsAvailable;
    }

    /// <summary>
    /// 决定是否需要安全键（Stride 垫）的逻辑判断
    /// </summary>
    /// <param name="bIsEqualWidthHeight"></param>
    /// <param name="ptrY0Buffer"></param>
    /// <param name="ptrUBuffer"></param>
    /// <param name="ptrY1Buffer"></param>
    /// <param name="ptrVBuffer"></param>
    /// <param name="nStreamAllInOne"></param>
    /// <param name="ptrAllInOneBuffer"></param>
    /// <param name="ptrSurfaceBuffer"></param>
    /// <returns></returns>
    private bool FillYUVBuffer(bool bIsEqualWidthHeight, IntPtr ptrY0Buffer, IntPtr ptrUBuffer, IntPtr ptrY1Buffer, IntPtr ptrVBuffer, int nStreamAllInOne, IntPtr ptrAllInOneBuffer, ref IntPtr ptrSurfaceBuffer, in int nSurfaceYWidth)
    {
        bool bIsAvailable = false;
        try
        {
            if (ptrSurfaceBuffer == IntPtr.Zero)
            {
                return bIsAvailable;
            }

            switch (_objFrameFormat)
            {
                case FrameFormat.YV12:
                    if (bIsEqualWidthHeight)
                    {
                        Interop.Memcpy(ptrSurfaceBuffer, ptrY0Buffer, _nMinimumYSize);
                        ptrSurfaceBuffer += _nMinimumYSize;
                        // YV12 stores V before U, so V is written right after Y.
                        Interop.Memcpy(ptrSurfaceBuffer, ptrVBuffer, _nMinimumVSize);
                        ptrSurfaceBuffer += _nMinimumVSize;
                        Interop.Memcpy(ptrSurfaceBuffer, ptrUBuffer, _nMinimumUSize);
                        ptrSurfaceBuffer += _nMinimumUSize;
                        break;
                    }
                    for (int nIndex = 0; nIndex < _nVideoHeight; nIndex++)
                    {
                        // A zero width or size ends only this plane's loop; the later planes are
                        // still copied.
                        if ((_nMinimumYSize == 0) || (_nMinimumYWidth == 0))
                        {
                            // 长宽都不存在，直接结束函数
                            break;
                        }
                        Interop.Memcpy(ptrSurfaceBuffer, ptrY0Buffer, _nMinimumYWidth);
                        ptrSurfaceBuffer += nSurfaceYWidth;
                        ptrY0Buffer += _nStreamYWidth;
                    }

                    for (int nIndex = 0; nIndex < _nUVHeight; nIndex++)
                    {
                        if ((_nMinimumVSize == 0) || (_nMinimumVWidth == 0))
                        {
                            // 长宽都不存在，直接结束函数
                            break;
                        }
                        Interop.Memcpy(ptrSurfaceBuffer, ptrVBuffer, _nMinimumVWidth);
                        // Chroma rows step by half the pitch, matching the two half-height chroma
                        // planes that follow Y in YV12.
                        ptrSurfaceBuffer += _nSurfaceUVWidth;
                        ptrVBuffer += _nStreamVWidth;
                    }
                    for (int nIndex = 0; nIndex < _nUVHeight; nIndex++)
                    {
                        if ((_nMinimumUSize == 0) || (_nMinimumUWidth == 0))
                        {
                            // 长宽都不存在，直接结束函数
                            break;
                        }
                        Interop.Memcpy(ptrSurfaceBuffer, ptrUBuffer, _nMinimumUWidth);
                        ptrSurfaceBuffer += _nSurfaceUVWidth;
                        ptrUBuffer += _nStreamUWidth;
                    }

                    break;
                case FrameFormat.NV12:
                    if (bIsEqualWidthHeight)
                    {
                        Interop.Memcpy(ptrSurfaceBuffer, ptrY0Buffer, _nMinimumYSize);
                        ptrSurfaceBuffer += _nMinimumYSize;
                        // NV12 keeps Y as one plane followed by a plane of interleaved U,V byte
                        // pairs, so U[i] and then V[i] are written for each sample. Example:
                        // 518400 samples per chroma plane give 1036800 interleaved bytes.
                        if ((_nMinimumUSize + _nMinimumVSize > 0) && (ptrUBuffer != IntPtr.Zero) && (ptrVBuffer != IntPtr.Zero))
                        {
                            // UV每个分量都是 _nMinimumUSize 长度
                            // 这是固定模式，不可随意改变
                            for (int nIndex = 0; nIndex < _nMinimumUSize && nIndex < _nMinimumVSize; nIndex++)
                            {
                                Interop.Memcpy(ptrSurfaceBuffer, ptrUBuffer + nIndex, 1);
                                ptrSurfaceBuffer += 1;
                                Interop.Memcpy(ptrSurfaceBuffer, ptrVBuffer + nIndex, 1);
                                ptrSurfaceBuffer += 1;
                            }
                        }

                        break;
                    }
                    for (int nIndex = 0; nIndex < _nVideoHeight; nIndex++)
                    {
                        if ((_nMinimumYSize == 0) || (_nMinimumYWidth == 0))
                        {
                            // 长宽都不存在，直接结束函数
                            break;
                        }
                        // Y rows step by the full pitch; the interleaved chroma rows below use the
                        // same pitch.
                        Interop.Memcpy(ptrSurfaceBuffer, ptrY0Buffer, _nMinimumYWidth);
                        ptrSurfaceBuffer += nSurfaceYWidth;
                        ptrY0Buffer += _nStreamYWidth;
                    }

                    int nIndexU = 0;
                    int nIndexV = 0;
                    // While either clamped size is positive, each step writes U then V for one
                    // index, and each chroma row of the minimum U width goes to its own surface row.
                    while (_nMinimumUSize > 0 || _nMinimumVSize > 0)
                    {
                        // The first byte of a pair is U while U remains and the second is V while
                        // V remains; once one plane runs out, both bytes come from the other.
                        if (_nMinimumUSize > 0 && nIndexU < _nMinimumUSize)
                        {
                            Interop.Memcpy(ptrSurfaceBuffer, ptrUBuffer + nIndexU, 1);
                            ptrSurfaceBuffer += 1;
                        }
                        else if (_nMinimumVSize > 0 && nIndexV < _nMinimumVSize)
                        {
                            Interop.Memcpy(ptrSurfaceBuffer, ptrVBuffer + nIndexV, 1);
                            ptrSurfaceBuffer += 1;
                        }

                        if (_nMinimumVSize > 0 && nIndexV < _nMinimumVSize)
                        {
                            Interop.Memcpy(ptrSurfaceBuffer, ptrVBuffer + nIndexV, 1);
                            ptrSurfaceBuffer += 1;
                        }
                        else if (_nMinimumUSize > 0 && nIndexU < _nMinimumUSize)
                        {
                            Interop.Memcpy(ptrSurfaceBuffer, ptrUBuffer + nIndexU, 1);
                            ptrSurfaceBuffer += 1;
                        }

                        nIndexU++;
                        nIndexV++;
                        // After each row of _nMinimumUWidth pairs, the source pointers skip their
                        // stride padding (V also by its stride minus the U width) and the
                        // destination skips the rest of the pitch. Since nIndexU keeps counting,
                        // ptrUBuffer + nIndexU lands on the next source row: width 960 and stride
                        // 1024 move the pointer 64, so index 960 reads byte 1024. With pitch 2048,
                        // 1920 bytes were written and the destination moves 128 more.
                        if ((_nMinimumUWidth > 0) && (nIndexU % _nMinimumUWidth == 0))
                        {
                            ptrUBuffer += _nStreamUWidth - _nMinimumUWidth;
                            ptrVBuffer += _nStreamVWidth - _nMinimumUWidth;
                            ptrSurfaceBuffer += nSurfaceYWidth - (_nMinimumUWidth << 1);
                        }

                        // The loop ends once both indexes reach their plane sizes.
                        if (nIndexU >= _nMinimumUSize && nIndexV >= _nMinimumVSize)
                        {
                            break;
                        }
                    }

                    break;
                case FrameFormat.YUY2:
                    RenderYUY2OrUYVY(bIsYUY2: true, in nSurfaceYWidth, ptrY0Buffer, ptrUBuffer, ptrY1Buffer, ptrVBuffer, ref ptrSurfaceBuffer);
                    break;
                case FrameFormat.UYVY:
                    RenderYUY2OrUYVY(bIsYUY2: false, in nSurfaceYWidth, ptrY0Buffer, ptrUBuffer, ptrY1Buffer, ptrVBuffer, ref ptrSurfaceBuffer);
                    break;
                default:
                    break;
            }

            bIsAvailable = true;
        }
        catch (Exception objExp)
        {
            ExceptionHelper.ExceptionParser(false, ref objExp, true);
        }

        return bIsAvailable;
    }

    /// <summary>
    /// Packs planar Y, U and V into packed 4:2:2, four bytes per pixel pair: YUY2 as Y0 U Y1 V and
    /// UYVY as U Y0 V Y1. Source rows are taken as tight: Y row i starts at i × video width and
    /// chroma row i at i × chroma width, unlike the stride-based copies. Samples past the minimum
    /// plane sizes are not read; Y writes 0 instead, and U or V repeat the last value read in that
    /// row, starting from 0.
    /// </summary>
    private void RenderYUY2OrUYVY(bool bIsYUY2, in int nSurfaceYWidth, IntPtr ptrY0Buffer, IntPtr ptrUBuffer, IntPtr ptrY1Buffer, IntPtr ptrVBuffer, ref IntPtr ptrSurfaceBuffer)
    {
        try
        {
            // 总缓冲区大小
            int nTotalBufEnd = nSurfaceYWidth * _nVideoHeight;
            // Counts bytes written across the whole frame, four per pixel pair, and stops packing
            // once it passes pitch × height.
            int nCurrentDstIdx = 0;
            int nRowBaseDstIdx = 0;

            // 逐行初始化位置（对齐的核心：每行末尾多余的 Padding 不参与 memcpy）
            for (int i = 0; i < _nVideoHeight; ++i)
            {
                nRowBaseDstIdx = i * nSurfaceYWidth;

                // 越界检查
                if ((nCurrentDstIdx > nTotalBufEnd) || (nRowBaseDstIdx > nTotalBufEnd))
                {
                    break;
                }

                // nSrcIdx 是视频帧原始内存偏移
                // 注意：如果 YUV 输入缓冲是平面格式，我们需要手动重组 U/V
                int nSrcIdx = i * _nVideoWidth;
                // The chroma start offset for row i is i times the chroma width, half the video
                // width in 4:2:2. Example: width 1920, row 10 gives 9600.
                int nSizeUIdx = i * _nUVWidth;
                int nSizeVIdx = i * _nUVWidth;

                // 创建指向当前行物理地址的指针，利用 IntPtr 的加法
                IntPtr srcY = new IntPtr(ptrY0Buffer.ToInt64() + nSrcIdx);
                IntPtr srcU = new IntPtr(ptrUBuffer.ToInt64() + nSizeUIdx);
                IntPtr srcV = new IntPtr(ptrVBuffer.ToInt64() + nSizeVIdx);
                IntPtr dest = new IntPtr(ptrSurfaceBuffer.ToInt64() + nRowBaseDstIdx);

                byte u = 0, v = 0;

                // 逐像素打包。0-1,2-3;4-5,6-7;...
                for (int j = 0; j < _nVideoWidth / 2; ++j)
                {
                    byte y = 0;
                    nCurrentDstIdx += 2;
                    if (nCurrentDstIdx > nTotalBufEnd)
                    {
                        break;
                    }
                    // Example: j = 5 on row 0 reads Y bytes 10 and 11 and chroma byte 5 of each
                    // plane, and writes destination bytes 20 to 23.
                    int nIdx0 = nSrcIdx + j * 2;
                    if (nIdx0 < _nMinimumYSize)
                    {
                        y = Marshal.ReadByte(new IntPtr(srcY.ToInt64() + j * 2));
                    }

                    // Byte 0 of the group for YUY2, byte 1 for UYVY.
                    Marshal.WriteByte(new IntPtr(dest.ToInt64() + j * 4 + (bIsYUY2 ? 0 : 1)), y);

                    // Each pair of pixels has its own U and V sample, at index j of the chroma row.
                    if (nSizeUIdx + j < _nMinimumUSize)
                    {
                        u = Marshal.ReadByte(new IntPtr(srcU.ToInt64() + j));
                    }

                    Marshal.WriteByte(new IntPtr(dest.ToInt64() + j * 4 + (bIsYUY2 ? 1 : 0)), u);

                    // 写入第2个像素的 Y1 分量
                    nCurrentDstIdx += 2;
                    if (nCurrentDstIdx > nTotalBufEnd)
                    {
                        break;
                    }
                    nIdx0 = nSrcIdx + j * 2 + 1;
                    if (nIdx0 < _nMinimumYSize)
                    {
                        y = Marshal.ReadByte(new IntPtr(srcY.ToInt64() + j * 2 + 1)); // Y1
                    }

                    Marshal.WriteByte(new IntPtr(dest.ToInt64() + j * 4 + (bIsYUY2 ? 2 : 3)), y);

                    // V is read at the same chroma index as U.
                    if (nSizeVIdx + j < _nMinimumVSize)
                    {
                        v = Marshal.ReadByte(new IntPtr(srcV.ToInt64() + j));
                    }

                    Marshal.WriteByte(new IntPtr(dest.ToInt64() + j * 4 + (bIsYUY2 ? 3 : 2)), v);
                }
            }
        }
        catch (Exception objExp)
        {
            ExceptionHelper.ExceptionParser(false, ref objExp, true);
        }
    }

    #endregion

    /// <summary>
    /// 使用视频的背景颜色清除视频窗口。
    /// </summary>
    public void Clear()
    {
        //判断视频画刷是否已初始化，如果已经初始化则视频缓冲区会被清除为设定的视频背景颜色。
        try
        {
            // Fills the texture surface with opaque black on this instance's device. It does
            // nothing in GPU mode or before SetupSurface, where the device is null, and marks
            // nothing dirty, so the black appears on the next present.
            if (_objRenderDevice == null)
            {
                return;
            }

            _objRenderDevice.ColorFill(_objD3DTextureSurface, BlackColor);
        }
        catch (Exception objExp)
        {
            ExceptionHelper.ExceptionParser(false, ref objExp, true);
        }
    }

    #region 内部方法


    private void CreateResource(bool bIsHardwareDecode, Format nFormat, int nWidth, int nHeight)
    {
        // Creates the software-path objects: the helper makes the device and input surface on the
        // selected adapter, then a render-target texture of the same size in the display mode's
        // format is made on that device, its level 0 becoming the stretch target and the WPF back
        // buffer.
        try
        {
            if (_bIsDisposed)
            {
                return;
            }

            // Only device-owned objects are released; the Direct3D object from adapter selection
            // is reused.
            this.ReleaseResourceButNoReleaseDirect3D();

            bool bIsUsedD3D9Express = false;
            D3DHelper.GenerateD3DDevice(bIsHardwareDecode, bIsUsedD3D9Express, _nAdapterID, nWidth, nHeight, nFormat, in _objDisplayMode, in _objCreateFlags, in _objRenderDirect3D, out _objRenderDevice, out _objD3DInputSurface);
            // With no device, no texture is made and nothing is bound, so later presents find null
            // surfaces and return early.
            if (_objRenderDevice == null)
            {
                return;
            }

            _objD3DTexture = new Texture(_objRenderDevice, nWidth, nHeight, 1, Usage.RenderTarget, this._objDisplayMode.Format, Pool.Default);
            if (_objD3DTexture != null)
            {
                _objD3DTextureSurface = _objD3DTexture.GetSurfaceLevel(0);
            }

            if (_objD3DInputSurface != null)
            {
                // Filling the input surface with black means a present before the first copied
                // frame shows black.
                _objRenderDevice.ColorFill(_objD3DInputSurface, SharpD3DImageSourceEx.BlackColor);
            }

            // Binding happens last, once the texture surface exists.
            SetImageSourceBackBuffer();
        }
        catch (Exception objExp)
        {
            ExceptionHelper.ExceptionParser(false, ref objExp, true);
        }
    }

    #region Release

    /// <summary>
    /// 释放Direct3D设备。
    /// </summary>
    private void ReleaseDirect3D()
    {
        try
        {
            // SafeRelease nulls the field, so a second call finds null and does nothing.
            SafeRelease(ref _objRenderDirect3D);
        }
        catch (Exception objExp)
        {
            ExceptionHelper.ExceptionParser(false, ref objExp, true);
        }
    }

    /// <summary>
    /// 释放Direct3D资源，但是不释放Direct3D设备对象。
    /// </summary>
    private void ReleaseResourceButNoReleaseDirect3D()
    {
        try
        {
            // Both surfaces and the texture are released before the device that created them.
            SafeRelease(ref _objD3DInputSurface);
            SafeRelease(ref _objD3DTextureSurface);
            SafeRelease(ref _objD3DTexture);
            SafeRelease(ref _objRenderDevice);
        }
        catch (Exception objExp)
        {
            ExceptionHelper.ExceptionParser(false, ref objExp, true);
        }
    }

    #endregion

    #region Draw

    /// <summary>
    /// 拉伸视频窗口表面。该方法在D3DPOOL_SYSTEMMEM表面上操作，拉伸操作包括颜色格式转换，将原始视频图像转换为D3DPOOL_DEFAULT表
    /// 面上RGB图像格式，拉伸之后的图像数据将拷贝到用于渲染的D3DPOOL_DEFAULT缓冲区。
    /// 该操作在每一视频帧上执行，拉伸之后的图像数据将从D3DPOOL_DEFAULT视频缓冲区拷贝到渲染的纹理缓冲区。
    /// 这个操作是视频渲染的关键，Render方法实现了渲染视频的所有这些操作。
    /// </summary>
    private void StretchSurface()
    {
        try
        {
            // Any of the three missing, as on the GPU path where the device is null, makes this a
            // no-op.
            if ((_objRenderDevice == null) || (_objD3DInputSurface == null) || (_objD3DTextureSurface == null))
            {
                return;
            }

            // Copies the whole input surface onto the whole texture surface, converting the YUV
            // input to the texture's format; linear filtering applies when the sizes differ.
            this._objRenderDevice.StretchRectangle(_objD3DInputSurface, _objD3DTextureSurface, TextureFilter.Linear);
        }
        catch (Exception objExp)
        {
            ExceptionHelper.ExceptionParser(false, ref objExp, true);
        }
    }

    private bool CheckDevice()
    {
        // Reports whether the device is usable: true only on Vista or later with a device whose
        // CheckDeviceState returns Ok. A device that is not a DeviceEx makes the cast throw, which
        // is caught and yields false.
        try
        {
            if (_bIsVistaOrBetterSystemVersion && (_objRenderDevice != null))
            {
                return ((DeviceEx)_objRenderDevice).CheckDeviceState(IntPtr.Zero) == DeviceState.Ok;
            }
        }
        catch (Exception objExp)
        {
            ExceptionHelper.ExceptionParser(false, ref objExp, true);
        }

        return false;
    }

    /// <summary>
    /// 跟踪Direct3D9的Surface表面变化，当Direct3D9 Surface表面变化之后，需要重新绑定Direct3D9 Surface表面到WPF D3DImageSource的后缓冲区。
    /// </summary>
    private void SetImageSourceBackBuffer()
    {
        try
        {
            // 线程调用
            if (!this.Dispatcher.CheckAccess())
            {
                // Invoke waits for the dispatcher thread, so the back buffer is bound by the time
                // this returns.
                this.Dispatcher.Invoke(() =>
                {
                    SetImageSourceBackBuffer();
                });

                return;
            }

            // 绑定Direct3D9 Resource到WPF D3DImageSource后缓冲区。
            if (_objD3DTextureSurface != null)
            {
                // Binds the texture surface, the target of StretchSurface, whereas the GPU path
                // binds the input surface.
                this.Lock();
                this.SetBackBuffer(D3DResourceType.IDirect3DSurface9, _objD3DTextureSurface.NativePointer);
                this.Unlock();

                // The dirty rectangle covers the whole back buffer as sized by SetBackBuffer.
                _objImageSourceRect = new Int32Rect(0, 0, this.PixelWidth, this.PixelHeight);
            }
        }
        catch (Exception objExp)
        {
            ExceptionHelper.ExceptionParser(false, ref objExp, true);
        }
    }

    /// <summary>
    /// 显示视频数据所在的纹理缓冲区。
    /// </summary>
    private void RenderBackBufferEx()
    {
        try
        {
            // 线程调用
            if (!this.Dispatcher.CheckAccess())
            {
                // Re-run on the dispatcher thread and waited for, so a caller on a decoding thread
                // blocks until the dirty rectangle is added.
                this.Dispatcher.Invoke(() =>
                {
                    RenderBackBufferEx();
                });

                return;
            }

            // While the front buffer is unavailable nothing is marked;
            // OnIsFrontBufferAvailableChanged rebinds when it returns.
            if (!this.IsFrontBufferAvailable)
            {
                return;
            }

            this.Lock();
            // The inner try keeps Unlock running even if AddDirtyRect throws, so the image is not
            // left locked.
            try
            {
                // Marking the rectangle dirty under the lock makes WPF copy the back buffer on its
                // next composition.
                this.AddDirtyRect(_objImageSourceRect);
            }
            catch (Exception objExp)
            {
                ExceptionHelper.ExceptionParser(false, ref objExp, true);
            }

            this.Unlock();
        }
        catch (Exception objExp)
        {
            ExceptionHelper.ExceptionParser(false, ref objExp, true);
        }
    }

    #endregion

    #endregion

    #region 杂项


    /// <summary>
    /// Packs four bytes as 0xAARRGGBB; example a 255, r 16, g 32, b 48 gives 0xFF102030, which is
    /// negative as an int because bit 31 is set.
    /// </summary>
    private static int GetArgb(byte a, byte r, byte g, byte b)
    {
        try
        {
            return (a << 24) | (r << 16) | (g << 8) | b;
        }
        catch (Exception objExp)
        {
            ExceptionHelper.ExceptionParser(false, ref objExp, true);
        }

        return 0;
    }

    #endregion

    #region IDisposable

    public void Dispose()
    {
        try
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }
        catch (Exception objExp)
        {
            ExceptionHelper.ExceptionParser(false, ref objExp, true);
        }
    }

    private void Dispose(bool bIsDisposing)
    {
        try
        {
            // The flag is set before releasing, so a second Dispose does nothing, and
            // SetupSurface, CreateResource and RenderYUV refuse later calls.
            if (!_bIsDisposed)
            {
                _bIsDisposed = true;
                // Device-owned objects go before the Direct3D object.
                ReleaseResourceButNoReleaseDirect3D();
                ReleaseDirect3D();
                IVYLogHelper.WriteLog("Renderer.Core Dispose");
            }
        }
        catch (Exception objExp)
        {
            ExceptionHelper.ExceptionParser(false, ref objExp, true);
        }
    }

    /// <summary>
    /// Takes the field by reference so the release clears the field itself; a null field is left
    /// alone.
    /// </summary>
    private void SafeRelease<T>(ref T item) where T : class, IDisposable
    {
        try
        {
            if (item != null)
            {
                // Setting item to null clears the caller's field, so no later call reaches the
                // released object.
                item?.Dispose();
                item = null;
            }
        }
        catch (Exception objExp)
        {
            ExceptionHelper.ExceptionParser(false, ref objExp, true);
        }
    }

    #endregion

    #region P/Invokes

    /// <summary>
    /// Binds the C memcpy exported by ntdll.dll with the cdecl convention; it copies length bytes
    /// from source to dest and returns dest.
    /// </summary>
    [DllImport("ntdll.dll", EntryPoint = "memcpy", CallingConvention = CallingConvention.Cdecl)]
    private static extern IntPtr Memcpy(IntPtr dest, IntPtr source, int length);

    #endregion

    #region Fields
    /// <summary>
    /// Opaque black; RawColorBGRA takes blue, green, red and then alpha, so the 255 is alpha.
    /// </summary>
    private static readonly RawColorBGRA BlackColor = new RawColorBGRA(0, 0, 0, 255);
    private readonly bool _bIsVistaOrBetterSystemVersion;
    private bool _bIsDisposed;
    /// <summary>
    /// Decides which surface the front-buffer handler rebinds; set by SetupSurface and by each GPU
    /// frame.
    /// </summary>
    private bool _bIsHardwareDecode;
    /// <summary>
    /// Starts as the constructor argument and is overwritten by adapter selection; CreateResource
    /// passes it to the device helper.
    /// </summary>
    private int _nAdapterID;
    private CreateFlags _objCreateFlags;
    private FrameFormat _objFrameFormat;
    /// <summary>
    /// Whole back-buffer rectangle added as dirty on each present, refreshed whenever a surface is
    /// bound.
    /// </summary>
    private Int32Rect _objImageSourceRect;
    private DisplayMode _objDisplayMode;
    private int _nVideoWidth;        // 视频宽度
    private int _nVideoHeight;       // 视频高度
    private int _nUVWidth;
    private int _nUVHeight;
    /// <summary>
    /// Tight plane sizes computed by SetupSurface for FillBuffer's single-copy case.
    /// </summary>
    private int _nYSize;
    private int _nUVSize;
    private int _nVideoMaxTotalSize;

    /// <summary>
    /// Cached by RenderSoftwareDecodeYUV: true when every positive stream stride equals its surface
    /// row step.
    /// </summary>
    private bool _bIsWidthHeightEqualToSurface;
    /// <summary>
    /// Last stream strides seen; a change, or the zero that SetupSurface writes, triggers a
    /// recompute of the widths and sizes below.
    /// </summary>
    private int _nStreamYWidth;
    private int _nStreamUWidth;
    private int _nStreamVWidth;
    /// <summary>
    /// Per-plane copy widths, each the smaller of the surface row step and the stream stride, never
    /// negative.
    /// </summary>
    private int _nMinimumYWidth;
    private int _nMinimumUWidth;
    private int _nMinimumVWidth;
    private int _nMinimumUVWidth;
    private int _nSurfaceUVWidth;

    /// <summary>
    /// Copy width times plane rows; these bound the reads in FillYUVBuffer and RenderYUY2OrUYVY.
    /// </summary>
    private int _nMinimumYSize;
    private int _nMinimumUSize;
    private int _nMinimumVSize;

    /// <summary>
    /// Device owned by this instance for the software path; null on the GPU path after
    /// ResetHardwareSource.
    /// </summary>
    private Device _objRenderDevice;            // 渲染设备
    private Direct3D _objRenderDirect3D;        // 渲染设备
    /// <summary>
    /// On the GPU path this holds level 0 of the texture made on the decoder's device, which is
    /// also the bound back buffer.
    /// </summary>
    private Surface _objD3DInputSurface;        // D3D9 表面输入  POOL_SYSTEMMEM
    private Texture _objD3DTexture;             // D3D9 纹理
    private Surface _objD3DTextureSurface;      // D3D9 纹理表面输出  POOL_DEFAULT
    /// <summary>
    /// Both are set only by ResetHardwareSource, to the full decoded size, and read by
    /// RenderHardwareSource.
    /// </summary>
    private RawRectangle _objRawRectangle;          // 用于D3D缓冲区的输入和输出大小
    private RawRectangle _objSurfaceRawRectangle;   // WPF后缓冲区使用的源和目的矩形大小
    private int _nImageViewWidth;
    private int _nImageViewHeight;
    #endregion
}
