/*
 * Disposable rendering contract: check a frame format, set up a surface, render frame buffers, and
 * expose a WPF ImageSource with change notification.
 */
using System;
using System.Windows.Media;

namespace Renderer.Core
{
    public interface IRenderSource : IDisposable
    {
        bool CheckFormat(FrameFormat nFormat);
        bool SetupSurface(int nVideoWidth, int nVideoHeight, FrameFormat nFormat);
        bool Render(IntPtr ptrBuffer);
        /// <summary>
        /// Overload taking three separate plane buffers with their widths.
        /// </summary>
        bool Render(int nStreamWidth, int nStreamHeight, int nStreamYWidth, int nStreamUVWidth, IntPtr yBuffer, IntPtr uBuffer, IntPtr vBuffer);
        ImageSource ImageSource { get; }
        event EventHandler ImageSourceChanged;
    }
}
