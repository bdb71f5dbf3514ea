/*
 * Shows hardware-decoded video frames in WPF through a D3DImage whose back buffer is a Direct3D
 * 9Ex surface sharing memory with a Direct3D 11 texture. SetupSurface runs first: it drops every
 * device, builds the Direct3D 9 object through D3DHelper and checks the frame format. For each
 * frame, RenderYUV passes hardware frames to RenderHardwareDecodeYUV. That method rebuilds the
 * shared texture pair through ResetHardwareSource when the stream is new, its size changed or a
 * resource was disposed. RenderHardwareSource then copies the decoder's texture into the shared
 * one and marks the whole image dirty on the dispatcher thread.
 */
using System;
using SharpDX.DXGI;
using SharpDX.Direct3D9;
using System.Windows;
using System.Windows.Interop;
using SharpDX.Mathematics.Interop;
using IVYCommonLib.Defines;
using static System.Math;
using SharpDX.Direct3D11;
using IVYCommonLib.Model.Wins;

namespace Renderer.Core
{
    public class SharpD3DImageSource
        : D3DImage
    {
        private RawRectangle _objRawRectangle = new();
        private RawRectangle _objSurfaceRawRectangle = new();
        private SharpDX.Direct3D11.Device? _objRenderDevice11 = null;
        private SharpDX.Direct3D11.DeviceContext? _objDeviceContext11 = null;
        private Texture2D? _objD3DTexture11 = null;
        private RenderTargetView? _objRenderTargetView11 = null;
        /// <summary>
        /// Legacy shared handle of _objD3DTexture11. It is passed by ref to create the Direct3D 9
        /// texture over the same memory, and opened again on the decoder's device for every frame
        /// copy.
        /// </summary>
        private IntPtr _sharedTextureHandle = IntPtr.Zero;
        private Direct3DEx? _objDirect3D9Ex = null;
        private DeviceEx? _objRenderDevice9Ex = null;
        private SharpDX.Direct3D9.Surface? _objD3DInputSurface9 = null;
        private Texture? _objD3DTexture9 = null;
        private int _nAdapterID = 0;
        private DisplayMode _objDisplayMode = new();
        private CreateFlags _objCreateFlags = new();
        private Direct3D? _objRenderDirect3D = null;
        /// <summary>
        /// Covers the whole back buffer and is used as the dirty rectangle each frame. It is set
        /// only when a back buffer is assigned.
        /// </summary>
        private System.Windows.Int32Rect _objImageSourceRect = new();
        /// <summary>
        /// Decoded size the current shared textures were built for. RenderHardwareDecodeYUV
        /// compares it with each frame's size to decide on a rebuild.
        /// </summary>
        private int _nVideoWidth = 0;
        private int _nVideoHeight = 0;
        private int _nImageViewWidth = 0;
        private int _nImageViewHeight = 0;
        private FrameFormat _objFrameFormat;

        #region HardwareDecode Methods.  
        private bool RenderHardwareSource(int nFFmpegDecodedWidth, int nFFmpegDecodedHeight, IntPtr ptrD3D11TextureFromFFmpeg)
        {
            try
            {
                // With any of these missing, nothing is copied and the caller gets false; the
                // shared handle itself is not checked here.
                if (ptrD3D11TextureFromFFmpeg == IntPtr.Zero
                    || _objRenderDevice11 == null
                    || _objDeviceContext11 == null
                    || _objD3DTexture11 == null)
                    return false;

                // The wrapper takes no reference of its own, so one is taken first; disposing it at
                // the end of the using block releases only that one, and the decoder keeps its own.
                // The copy runs on the decoder's device, which owns the source: the shared texture is
                // opened there and the copy flushed before the image is marked dirty. texSrc releases
                // the Device it hands out; the context and the opened texture are released here.
                System.Runtime.InteropServices.Marshal.AddRef(ptrD3D11TextureFromFFmpeg);
                using (var texSrc = new Texture2D(ptrD3D11TextureFromFFmpeg))
                using (var objDecoderContext11 = texSrc.Device.ImmediateContext)
                using (var texShared = texSrc.Device.OpenSharedResource<Texture2D>(_sharedTextureHandle))
                {
                    // CopyResource needs source and destination of the same size and a compatible
                    // format. That is why the shared texture is rebuilt at the decoded size
                    // whenever the stream size changes.
                    objDecoderContext11.CopyResource(texSrc, texShared);
                    // Flush submits the queued copy to the GPU instead of leaving it buffered in
                    // the decoder's context until its next submission.
                    objDecoderContext11.Flush();
                }

                // Only after the copy has been submitted is the image invalidated, so WPF composes
                // from the updated surface.
                RenderHardwareDecodeBackBufferEx();

                return true;
            }
            catch (Exception xe)
            {
                ExceptionHelper.ExceptionParser(false, ref xe, true);
                return false;
            }
        }

        /// <summary>
        /// Tears down every rendering object, Direct3D 9 before Direct3D 11, and each resource
        /// before the device or context that made it.
        /// </summary>
        private void ReleaseDirect3D()
        {
            try
            {
                SafeRelease(_objD3DInputSurface9);

                SafeRelease(_objRenderDevice9Ex);

                SafeRelease(_objDirect3D9Ex);

                SafeRelease(_objRenderTargetView11);

                SafeRelease(_objD3DTexture11);

                SafeRelease(_objDeviceContext11);

                SafeRelease(_objRenderDevice11);

                SafeRelease(_objRenderDirect3D);

                // The handle named the texture just released, so it is cleared along with it.
                _sharedTextureHandle = IntPtr.Zero;
            }
            catch (Exception xe)
            {
                ExceptionHelper.ExceptionParser(false, ref xe, true);
            }
        }

        private void RenderHardwareDecodeBackBufferEx()
        {
            try
            {
                // D3DImage is a DispatcherObject, so Lock, AddDirtyRect and Unlock must run on its
                // owning thread. Invoke re-enters this method there and blocks the decoding thread
                // until it finishes.
                if (!Dispatcher.CheckAccess())
                {
                    Dispatcher.Invoke(new Action(() =>
                    {
                        RenderHardwareDecodeBackBufferEx();
                    }));
                    return;
                }

                // AddDirtyRect is only valid between Lock and Unlock; Unlock is what lets WPF pick
                // up the changed area.
                Lock();
                AddDirtyRect(_objImageSourceRect);
                Unlock();
            }
            catch (Exception xe)
            {
                ExceptionHelper.ExceptionParser(false, ref xe, true);
            }
        }

        private void SetHardwareDecodeBackBufferEx()
        {
            try
            {
                // Without a surface there is nothing to bind, so the call returns before switching
                // threads.
                if (_objD3DInputSurface9 == null)
                    return;

                if (!Dispatcher.CheckAccess())
                {
                    Dispatcher.Invoke(new Action(() =>
                    {
                        SetHardwareDecodeBackBufferEx();
                    }));
                    return;
                }

                if (_objD3DInputSurface9.NativePointer != IntPtr.Zero)
                {
                    Lock();

                    // Binds the Direct3D 9 surface by its native pointer. WPF then reads its
                    // frames from the shared texture memory.
                    SetBackBuffer(D3DResourceType.IDirect3DSurface9, _objD3DInputSurface9.NativePointer);

                    // PixelWidth and PixelHeight are read after SetBackBuffer, so they reflect the
                    // new surface. For example, a 1280x720 decode gives the rectangle (0, 0, 1280,
                    // 720).
                    _objImageSourceRect = new System.Windows.Int32Rect(0, 0, PixelWidth, PixelHeight);

                    Unlock();
                }
            }
            catch (Exception xe)
            {
                ExceptionHelper.ExceptionParser(false, ref xe, true);
            }
        }

        /// <summary>
        /// Frees only the size-dependent textures, surface and view, keeping both devices so a
        /// resize can rebuild on them.
        /// </summary>
        private void ReleaseResourceButNoReleaseDirect3D()
        {
            try
            {
                SafeRelease(_objD3DInputSurface9);

                SafeRelease(_objD3DTexture9);

                SafeRelease(_objRenderTargetView11);

                SafeRelease(_objD3DTexture11);
            }
            catch (Exception xe)
            {
                ExceptionHelper.ExceptionParser(false, ref xe, true);
            }
        }

        /// <summary>
        /// Disposes a non-null object. The fields passed in still point at the disposed wrappers,
        /// which is why other methods test IsDisposed as well as null.
        /// </summary>
        private void SafeRelease(IDisposable? item)
        {
            try
            {
                if (item != null)
                {
                    item?.Dispose();

                    item = null;
                }
            }
            catch (Exception xe)
            {
                ExceptionHelper.ExceptionParser(false, ref xe, true);
            }
        }

        /// <summary>
        /// Builds a shared Direct3D 11 texture of the decoded size and opens it by its shared handle
        /// as a Direct3D 9 render-target texture whose surface becomes the D3DImage back buffer.
        /// Returns false on a non-positive size, a missing shared handle, a missing surface or any
        /// exception.
        /// </summary>
        private bool ResetHardwareSource(int nImageViewWidth, int nImageViewHeight, int nFFmpegDecodedWidth, int nFFmpegDecodedHeight)
        {
            bool bIsSuccess = false;
            try
            {
                // Textures from the previous size are freed first, so a failure further down
                // leaves no stale surface bound to old dimensions.
                ReleaseResourceButNoReleaseDirect3D();

                // The Direct3D 11 device is made once and then reused by later resets. BgraSupport
                // is requested because the shared texture is B8G8R8A8.
                if (_objRenderDevice11 == null || _objRenderDevice11.IsDisposed)
                {
                    using (var factory = new Factory1())
                    {
                        // Adapter 0 of the DXGI factory; the Direct3D 9Ex device below also asks
                        // for adapter ordinal 0.
                        using (var adapter = factory.GetAdapter1(0))
                            _objRenderDevice11 = new SharpDX.Direct3D11.Device(
                                adapter,
                                DeviceCreationFlags.BgraSupport
                            );
                    }

                    // The immediate context is kept in a field and released in ReleaseDirect3D.
                    _objDeviceContext11 = _objRenderDevice11.ImmediateContext;
                }

                // The size check comes after device creation, so a zero-sized stream still leaves
                // a ready device for the next reset.
                if (nFFmpegDecodedWidth <= 0 || nFFmpegDecodedHeight <= 0)
                    return false;

                // B8G8R8A8_UNorm has the same memory layout as Direct3D 9's A8R8G8B8. The Shared
                // option gives the texture a legacy handle that Direct3D 9Ex can open.
                var texDesc = new SharpDX.Direct3D11.Texture2DDescription
                {
                    Width = nFFmpegDecodedWidth,
                    Height = nFFmpegDecodedHeight,
                    MipLevels = 1,
                    ArraySize = 1,
                    Format = SharpDX.DXGI.Format.B8G8R8A8_UNorm,
                    SampleDescription = new SharpDX.DXGI.SampleDescription(1, 0),
                    Usage = SharpDX.Direct3D11.ResourceUsage.Default,
                    BindFlags = SharpDX.Direct3D11.BindFlags.ShaderResource | SharpDX.Direct3D11.BindFlags.RenderTarget,
                    CpuAccessFlags = SharpDX.Direct3D11.CpuAccessFlags.None,
                    OptionFlags = SharpDX.Direct3D11.ResourceOptionFlags.Shared
                };

                _objD3DTexture11 = new SharpDX.Direct3D11.Texture2D(_objRenderDevice11, texDesc);

                // SharedHandle is read through the DXGI resource interface of the texture; the
                // interface wrapper is released right after.
                using (var dxgi = _objD3DTexture11.QueryInterface<SharpDX.DXGI.Resource>())
                    _sharedTextureHandle = dxgi.SharedHandle;

                // A zero handle means the texture cannot be opened by Direct3D 9, so it is
                // discarded.
                if (_sharedTextureHandle == IntPtr.Zero)
                {
                    SafeRelease(_objD3DTexture11);

                    return false;
                }

                if (_objDirect3D9Ex == null || _objDirect3D9Ex.IsDisposed)
                    _objDirect3D9Ex = new Direct3DEx();

                // The Direct3D 9Ex device is made again only after ReleaseDirect3D; later resets
                // reuse it even when the video size changes.
                if (_objRenderDevice9Ex == null || _objRenderDevice9Ex.IsDisposed)
                {
                    // The Direct3D 9Ex device is used only to open the shared texture and never
                    // presents. It therefore has no window, and its back buffer size is clamped to
                    // at least 1x1.
                    var pp = new SharpDX.Direct3D9.PresentParameters
                    {
                        Windowed = true,
                        SwapEffect = SharpDX.Direct3D9.SwapEffect.Discard,
                        DeviceWindowHandle = IntPtr.Zero,
                        PresentationInterval = PresentInterval.Default,
                        BackBufferFormat = SharpDX.Direct3D9.Format.A8R8G8B8,
                        BackBufferWidth = Max(1, nFFmpegDecodedWidth),
                        BackBufferHeight = Max(1, nFFmpegDecodedHeight)
                    };

                    // Multithreaded allows calls from the decoding thread as well as the
                    // dispatcher thread. FpuPreserve stops Direct3D 9 from switching the thread's
                    // floating-point precision.
                    _objRenderDevice9Ex = new DeviceEx(
                        _objDirect3D9Ex,
                        0,
                        DeviceType.Hardware,
                        IntPtr.Zero,
                        CreateFlags.HardwareVertexProcessing | CreateFlags.Multithreaded | CreateFlags.FpuPreserve,
                        pp
                    );
                }

                // Because the handle is non-zero, this opens the Direct3D 11 texture's memory
                // instead of allocating new memory. Width, height and format must therefore match
                // the Direct3D 11 texture.
                _objD3DTexture9 = new Texture(
                    _objRenderDevice9Ex,
                    nFFmpegDecodedWidth,
                    nFFmpegDecodedHeight,
                    1,
                    SharpDX.Direct3D9.Usage.RenderTarget,
                    SharpDX.Direct3D9.Format.A8R8G8B8,
                    Pool.Default,
                    ref _sharedTextureHandle
                );

                if (_objD3DTexture9 == null)
                    return bIsSuccess;

                // Level 0 is the texture's only mip level and becomes the D3DImage back buffer.
                _objD3DInputSurface9 = _objD3DTexture9.GetSurfaceLevel(0);

                if (_objD3DInputSurface9 == null)
                {
                    SafeRelease(_objD3DTexture11);

                    return false;
                }

                // Must follow surface creation; it switches to the dispatcher thread if needed.
                SetHardwareDecodeBackBufferEx();

                // These sizes are recorded only after everything succeeded, so a failed reset
                // forces another attempt on the next frame.
                _nVideoWidth = nFFmpegDecodedWidth;
                _nVideoHeight = nFFmpegDecodedHeight;
                _nImageViewWidth = nImageViewWidth;
                _nImageViewHeight = nImageViewHeight;
                _objRawRectangle = new RawRectangle(0, 0, nFFmpegDecodedWidth, nFFmpegDecodedHeight);
                _objSurfaceRawRectangle = new RawRectangle(0, 0, nFFmpegDecodedWidth, nFFmpegDecodedHeight);

                bIsSuccess = true;
            }
            catch (Exception xe)
            {
                ExceptionHelper.ExceptionParser(false, ref xe, true);

                bIsSuccess = false;
            }

            return bIsSuccess;
        }

        private bool RenderHardwareDecodeYUV(bool bIsNewVideoStream, int nImageViewWidth, int nImageViewHeight, in IVYCommonLib.Defines.StreamFrameDatas objStreamFrameDatas, ref bool bIsHardwareDecode)
        {
            bool bIsSuccess = false;

            try
            {
                // A frame without a decoder surface pointer is reported back as not
                // hardware-decoded.
                if (objStreamFrameDatas == null || objStreamFrameDatas._ptrHardwareDecodeSurface == IntPtr.Zero)
                {
                    bIsHardwareDecode = false;
                    
                    return false;
                }

                bIsHardwareDecode = true;

                // Rebuild triggers: for example, a stream going from 1920x1080 to 1280x720 fails
                // the width test and resets at 1280x720. Resources disposed by SetupSurface or a
                // release trigger a rebuild too.
                if (bIsNewVideoStream
                    || _nVideoWidth != objStreamFrameDatas._nStreamWidth
                    || _nVideoHeight != objStreamFrameDatas._nStreamHeight
                    || _objD3DTexture11 == null || _objD3DTexture11.IsDisposed
                    || _objD3DInputSurface9 == null || _objD3DInputSurface9.IsDisposed)
                {
                    // When the rebuild fails, the frame is marked as not hardware-decoded so the
                    // caller can react.
                    if (!ResetHardwareSource(nImageViewWidth, nImageViewHeight, objStreamFrameDatas._nStreamWidth, objStreamFrameDatas._nStreamHeight))
                    {
                        bIsHardwareDecode = false;
                        return false;
                    }
                }

                // The decoded size is passed on, but the copy only uses the texture pointer and
                // the shared handle.
                bIsSuccess = RenderHardwareSource(objStreamFrameDatas._nStreamWidth, objStreamFrameDatas._nStreamHeight, objStreamFrameDatas._ptrHardwareDecodeSurface);
            }
            catch (Exception xe)
            {
                ExceptionHelper.ExceptionParser(false, ref xe, true);

                bIsSuccess = false;
                bIsHardwareDecode = false;
            }

            return bIsSuccess;
        }
        #endregion

        /// <summary>
        /// Remembers the adapter and releases every existing device before D3DHelper creates the
        /// Direct3D 9 object and fills the display mode and create flags.
        /// </summary>
        private void InitD3D(int nAdapterID = 0)
        {
            try
            {
                _nAdapterID = nAdapterID;

                ReleaseDirect3D();

                D3DHelper.InitD3D(nAdapterID, ref _objDisplayMode, ref _objCreateFlags, out _objRenderDirect3D);
            }
            catch (Exception xe)
            {
                ExceptionHelper.ExceptionParser(false, ref xe, true);
            }
        }

        /// <summary>
        /// A format passes only when the adapter can create surfaces in it under the current
        /// display format, and can convert it to that display format.
        /// </summary>
        private static bool CheckFormatEx(SharpDX.Direct3D9.Format nD3DFormat, int nAdapterID, in Direct3D? objRenderDirect3D, in DisplayMode objDisplayMode)
        {
            try
            {
                // A null object here means Direct3D 9 was not created by InitD3D.
                if (objRenderDirect3D == null)
                    return false;

                bool bIsFormatAvailable = objRenderDirect3D.CheckDeviceFormat(
                        nAdapterID,
                        SharpDX.Direct3D9.DeviceType.Hardware,
                        objDisplayMode.Format,
                        SharpDX.Direct3D9.Usage.None,
                        SharpDX.Direct3D9.ResourceType.Surface,
                        nD3DFormat);

                bool bIsConversionAvailable = objRenderDirect3D.CheckDeviceFormatConversion(
                        nAdapterID,
                        SharpDX.Direct3D9.DeviceType.Hardware,
                        nD3DFormat,
                        objDisplayMode.Format);

                return bIsFormatAvailable && bIsConversionAvailable;
            }
            catch (Exception xe)
            {
                ExceptionHelper.ExceptionParser(false, ref xe, true);
            }

            return false;
        }

        public bool SetupSurface(bool bIsHardwareDecode, int nVideoWidth, int nVideoHeight, FrameFormat nFrameFormat, out string sErrorCodeLine)
        {
            sErrorCodeLine = string.Empty;

            try
            {
                // Init Direct3D.
                InitD3D(_nAdapterID);

                // Calculate the YUV format.
                SharpDX.Direct3D9.Format nD3DFormat = D3DHelper.ConvertToD3D(nFrameFormat);

                // Check if the YUV format is supported.
                if (!CheckFormatEx(nD3DFormat, _nAdapterID, in _objRenderDirect3D, in _objDisplayMode))
                {
                    // The error text is "2 - " followed by the Direct3D 9 format name.
                    sErrorCodeLine = $@"2 - {nD3DFormat}";

                    // if this is hardware decode, ignore the surface is supported.
                    if (!bIsHardwareDecode)
                        return false;
                }

                // save all.
                _objFrameFormat = nFrameFormat;
                _nVideoWidth = nVideoWidth;
                _nVideoHeight = nVideoHeight;

                return true;
            }
            catch (Exception xe)
            {
                ExceptionHelper.ExceptionParser(false, ref xe, true);
            }

            return false;
        }

        public bool Render(IntPtr ptrBuffer)
        {
            return false;
        }

        public bool RenderYUV(bool bIsNewVideoStream, int nImageViewWidth, int nImageViewHeight, in IVYCommonLib.Defines.StreamFrameDatas objStreamFrameDatas, out int nSurfaceYWidth, out int nSurfaceUVWidth)
        {
            bool bIsHardwareDecode = false;
            bool bIsSuccess = false;

            // Both widths are set to 0 here, and the hardware path leaves them unchanged.
            nSurfaceYWidth = 0;
            nSurfaceUVWidth = 0;

            try
            {
                // Null frames, and software frames with no Y-plane width, are rejected before any
                // Direct3D work.
                if (objStreamFrameDatas == null || (!objStreamFrameDatas._bIsHardwareDecode && objStreamFrameDatas._nStreamY0Width <= 0))
                    return bIsSuccess;

                // Hardware decode.
                if (objStreamFrameDatas._bIsHardwareDecode)
                    return RenderHardwareDecodeYUV(bIsNewVideoStream, nImageViewWidth, nImageViewHeight, in objStreamFrameDatas, ref bIsHardwareDecode);
            }
            catch (Exception xe)
            {
                ExceptionHelper.ExceptionParser(false, ref xe, true);
            }

            return bIsSuccess;
        }
    }
}
