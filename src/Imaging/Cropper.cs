/*
 * Crops a PlanarImage to a rectangle by allocating a new image of the rectangle's size with the
 * source's pixel type, then copying the selected rows of each plane from the source into it. The
 * pixel type picks the start offset in each plane, how many bytes each row copy moves, and how far
 * the source and destination pointers advance per row. Some layouts step by plane pitch and others
 * by the image width. Chroma planes of subsampled layouts are addressed with divided coordinates.
 * Any pixel type without a case throws instead of returning an image.
 */
namespace Renderer.Core.Imaging
{
    using System;
    using System.Drawing;
    using System.Drawing.Imaging;
    using System.Runtime.InteropServices;

    static class Cropper
    {
        /// <summary>
        /// The Windows RtlMoveMemory export copies size bytes between two unmanaged addresses.
        /// Every row copy below goes through it, and no call checks either range, so each case must
        /// keep its offsets and lengths inside the planes it touches.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "RtlMoveMemory", SetLastError = true)]
        static extern void RtlMoveMemory(IntPtr dest, IntPtr source, int size);

        /// <summary>
        /// cropArea is used as given, with no clamping against source.Width or source.Height. The
        /// caller must pass a rectangle that lies inside the source, or the copies read outside the
        /// source planes.
        /// </summary>
        public static PlanarImage Crop(
            PlanarImage source,
            Rectangle cropArea)
        {
            // The result shares source.PixelType, so the switch on the source's type also
            // describes the result's plane count and layout. Its Planes and Pitches are the
            // destinations the loops below write into.
            PlanarImage result = new PlanarImage(
                cropArea.Width,
                cropArea.Height,
                source.PixelType);

            // Each case repeats one pattern: compute the first source byte of the crop in a plane,
            // then copy a row and advance both pointers once per output row.
            switch (source.PixelType)
            {
                case PixelAlignmentType.Y800:
                {
                    IntPtr dest = result.Planes[0];
                    // Here one byte is one pixel and the source row stride is taken as Width, so Y
                    // 10, X 5 and Width 640 start at byte 6405.
                    IntPtr input = source.Planes[0] + (cropArea.Y * source.Width) + cropArea.X;

                    for (int i = 0; i < cropArea.Height; i++)
                    {
                        RtlMoveMemory(
                            dest,
                            input,
                            cropArea.Width);

                        // Destination rows are packed back to back at cropArea.Width bytes, so the
                        // result is filled as if it had no row padding.
                        dest += cropArea.Width;
                        input += source.Width;
                    }

                    break;
                }

                case PixelAlignmentType.Y16:
                {
                    IntPtr dest = result.Planes[0];
                    // The start and each row step use the pitch, so row padding in either image
                    // is skipped.
                    IntPtr input = source.Planes[0] + (cropArea.Y * source.Pitches[0]) + (cropArea.X * 2);

                    for (int i = 0; i < cropArea.Height; i++)
                    {
                        RtlMoveMemory(
                            dest,
                            input,
                            cropArea.Width * 2);

                        dest += result.Pitches[0];
                        input += source.Pitches[0];
                    }

                    break;
                }

                case PixelAlignmentType.YUV:
                {
                    IntPtr dest = result.Planes[0];
                    // This layout is handled as three full-resolution planes of one byte per
                    // pixel, so all three loops below use the same offset formula and row count.
                    IntPtr input = source.Planes[0] + (cropArea.Y * source.Width) + cropArea.X;

                    for (int i = 0; i < cropArea.Height; i++)
                    {
                        RtlMoveMemory(
                            dest,
                            input,
                            cropArea.Width);

                        dest += cropArea.Width;
                        input += source.Width;
                    }

                    // The second and third planes use the same coordinates as luma because nothing
                    // is subsampled here.
                    dest = result.Planes[1];
                    input = source.Planes[1] + (cropArea.Y * source.Width) + cropArea.X;

                    for (int i = 0; i < cropArea.Height; i++)
                    {
                        RtlMoveMemory(
                            dest,
                            input,
                            cropArea.Width);

                        dest += cropArea.Width;
                        input += source.Width;
                    }

                    dest = result.Planes[2];
                    input = source.Planes[2] + (cropArea.Y * source.Width) + cropArea.X;

                    for (int i = 0; i < cropArea.Height; i++)
                    {
                        RtlMoveMemory(
                            dest,
                            input,
                            cropArea.Width);

                        dest += cropArea.Width;
                        input += source.Width;
                    }

                    break;
                }

                case PixelAlignmentType.YUY2:
                case PixelAlignmentType.UYVY:
                {
                    IntPtr dest = result.Planes[0];
                    // These packed layouts hold two bytes per pixel in one plane, so X is doubled
                    // and rows step by pitch. With Y 3, X 10 and pitch 1280, the start is 3860.
                    IntPtr input = source.Planes[0] + (cropArea.Y * source.Pitches[0]) + (cropArea.X * 2);

                    for (int i = 0; i < cropArea.Height; i++)
                    {
                        // The smaller of the two pitches never exceeds either row, so each copy
                        // stays within one source row and one destination row.
                        RtlMoveMemory(
                            dest,
                            input,
                            Math.Min(result.Pitches[0], source.Pitches[0]));

                        dest += result.Pitches[0];
                        input += source.Pitches[0];
                    }

                    break;
                }

                case PixelAlignmentType.YV12:
                case PixelAlignmentType.I420:
                {
                    IntPtr dest = result.Planes[0];
                    // The luma plane is cropped at full resolution with Width as its stride, in
                    // the same way as the one-plane 8-bit case.
                    IntPtr input = source.Planes[0] + (cropArea.Y * source.Width) + cropArea.X;

                    for (int i = 0; i < cropArea.Height; i++)
                    {
                        RtlMoveMemory(
                            dest,
                            input,
                            cropArea.Width);

                        dest += cropArea.Width;
                        input += source.Width;
                    }

                    dest = result.Planes[1];
                    // Chroma planes are half size in both directions with a stride of Width / 2.
                    // The expression groups as ((Y / 2) * Width) / 2, so Y 21, X 7 and Width 640
                    // give 3200 + 3 = 3203. An odd X or Y rounds down to the pair it belongs to.
                    input = source.Planes[1] + (cropArea.Y / 2 * source.Width / 2) + cropArea.X / 2;

                    // Integer division drops one row when Height is odd, so an odd crop height
                    // yields one fewer chroma row than a full Height / 2 + 1.
                    for (int i = 0; i < cropArea.Height / 2; i++)
                    {
                        RtlMoveMemory(
                            dest,
                            input,
                            cropArea.Width / 2);

                        dest += cropArea.Width / 2;
                        input += source.Width / 2;
                    }

                    dest = result.Planes[2];
                    input = source.Planes[2] + (cropArea.Y / 2 * source.Width / 2) + cropArea.X / 2;

                    for (int i = 0; i < cropArea.Height / 2; i++)
                    {
                        RtlMoveMemory(
                            dest,
                            input,
                            cropArea.Width / 2);

                        dest += cropArea.Width / 2;
                        input += source.Width / 2;
                    }

                    break;
                }

                case PixelAlignmentType.NV12:
                case PixelAlignmentType.NV21:
                {
                    IntPtr dest = result.Planes[0];
                    IntPtr input = source.Planes[0] + (cropArea.Y * source.Width) + cropArea.X;

                    for (int i = 0; i < cropArea.Height; i++)
                    {
                        RtlMoveMemory(
                            dest,
                            input,
                            cropArea.Width);

                        dest += cropArea.Width;
                        input += source.Width;
                    }

                    dest = result.Planes[1];
                    // The interleaved chroma plane has half as many rows as luma but each row is a
                    // full Width of bytes. The row is Y/2, so Y 21 and Width 640 give 6400, and X
                    // rounds down to the start of its U,V pair, as the planar cases round down.
                    input = source.Planes[1] + (cropArea.Y / 2 * source.Width) + (cropArea.X / 2 * 2);

                    // Half as many chroma rows are copied as luma rows, and each row copies
                    // cropArea.Width bytes, which covers Width / 2 U,V pairs.
                    for (int i = 0; i < cropArea.Height / 2; i++)
                    {
                        RtlMoveMemory(
                            dest,
                            input,
                            cropArea.Width);

                        dest += cropArea.Width;
                        input += source.Width;
                    }

                    break;
                }

                case PixelAlignmentType.Y411:
                {
                    IntPtr dest = result.Planes[0];
                    // Rows step by each plane's own pitch, and every copy moves a full result
                    // pitch. The destination rows are therefore filled to their pitch, not to
                    // cropArea.Width.
                    IntPtr input = source.Planes[0] + (cropArea.Y * source.Pitches[0]) + cropArea.X;

                    for (int i = 0; i < cropArea.Height; i++)
                    {
                        RtlMoveMemory(
                            dest,
                            input,
                            result.Pitches[0]);

                        dest += result.Pitches[0];
                        input += source.Pitches[0];
                    }

                    dest = result.Planes[1];
                    // Chroma here has one sample for every four luma columns but a row for every
                    // luma row, so only X is divided. X 10 gives a column offset of 2.
                    input = source.Planes[1] + (cropArea.Y * source.Pitches[1]) + (cropArea.X / 4);

                    for (int i = 0; i < cropArea.Height; i++)
                    {
                        RtlMoveMemory(
                            dest,
                            input,
                            result.Pitches[1]);

                        dest += result.Pitches[1];
                        input += source.Pitches[1];
                    }

                    dest = result.Planes[2];
                    input = source.Planes[2] + (cropArea.Y * source.Pitches[2]) + (cropArea.X / 4);

                    for (int i = 0; i < cropArea.Height; i++)
                    {
                        RtlMoveMemory(
                            dest,
                            input,
                            result.Pitches[2]);

                        dest += result.Pitches[2];
                        input += source.Pitches[2];
                    }

                    break;
                }

                case PixelAlignmentType.Y410:
                {
                    // https://learn.microsoft.com/en-us/windows/win32/medfound/10-bit-and-16-bit-yuv-video-formats#wmf-10-bit-formats
                    // https://learn.microsoft.com/en-us/windows/win32/medfound/recommended-formats-for-7-16-bit-processing#planar-yuv-formats-420-422-444

                    // The base Y plane
                    IntPtr dest = result.Planes[0];
                    // The luma plane is addressed at one byte per pixel with Width as its stride,
                    // in the same way as the 8-bit planar cases.
                    IntPtr input = source.Planes[0] + (cropArea.Y * source.Width) + cropArea.X;

                    for (int i = 0; i < cropArea.Height; i++)
                    {
                        RtlMoveMemory(
                            dest,
                            input,
                            cropArea.Width);

                        dest += cropArea.Width;
                        input += source.Width;
                    }

                    // The U plane
                    dest = result.Planes[1];
                    // Both chroma planes are addressed at a quarter of the size in each direction
                    // with a stride of Width / 4. Y 21, X 10 and Width 640 give (5 * 640) / 4 + 2
                    // = 802.
                    input = source.Planes[1] + (cropArea.Y / 4 * source.Width / 4) + cropArea.X / 4;

                    // Height / 4 rounds down, so a crop height that is not a multiple of four
                    // copies fewer chroma rows than a rounded-up count.
                    for (int i = 0; i < cropArea.Height / 4; i++)
                    {
                        RtlMoveMemory(
                            dest,
                            input,
                            cropArea.Width / 4);

                        dest += cropArea.Width / 4;
                        input += source.Width / 4;
                    }

                    // The V plane
                    dest = result.Planes[2];
                    input = source.Planes[2] + (cropArea.Y / 4 * source.Width / 4) + cropArea.X / 4;

                    for (int i = 0; i < cropArea.Height / 4; i++)
                    {
                        RtlMoveMemory(
                            dest,
                            input,
                            cropArea.Width / 4);

                        dest += cropArea.Width / 4;
                        input += source.Width / 4;
                    }

                    break;
                }

                case PixelAlignmentType.RGB24:
                {
                    IntPtr dest = result.Planes[0];
                    // Three bytes per pixel with a pitch stride, so Y 2, X 5 and pitch 1920 start
                    // at 3840 + 15 = 3855.
                    IntPtr input = source.Planes[0] + (cropArea.Y * source.Pitches[0]) + (cropArea.X * 3);

                    for (int i = 0; i < cropArea.Height; i++)
                    {
                        RtlMoveMemory(
                            dest,
                            input,
                            cropArea.Width * 3);

                        // Only Width * 3 bytes are written per row, and dest advances by the
                        // result's pitch, so any padding bytes in a result row are not written.
                        dest += result.Pitches[0];
                        input += source.Pitches[0];
                    }

                    break;
                }

                case PixelAlignmentType.BGRA:
                {
                    IntPtr dest = result.Planes[0];
                    // Four bytes per pixel; the offset and the loop both use the pitch.
                    IntPtr input = source.Planes[0] + (cropArea.Y * source.Pitches[0]) + (cropArea.X * 4);

                    for (int i = 0; i < cropArea.Height; i++)
                    {
                        RtlMoveMemory(
                            dest,
                            input,
                            cropArea.Width * 4);

                        dest += result.Pitches[0];
                        input += source.Pitches[0];
                    }

                    break;
                }

                case PixelAlignmentType.ABGR:
                {
                    IntPtr dest = result.Planes[0];
                    // This case uses the same four-byte arithmetic as BGRA, because only the byte
                    // order within a pixel differs and a crop moves whole pixels.
                    IntPtr input = source.Planes[0] + (cropArea.Y * source.Pitches[0]) + (cropArea.X * 4);

                    for (int i = 0; i < cropArea.Height; i++)
                    {
                        RtlMoveMemory(
                            dest,
                            input,
                            cropArea.Width * 4);

                        dest += result.Pitches[0];
                        input += source.Pitches[0];
                    }

                    break;
                }

                default:
                {
                    // The allocated result is not returned on this path, and the message carries
                    // the enum value, so the caller can tell which type has no cropping layout.
                    throw new InvalidOperationException(
                        "Unknown pixel alignment type " + source.PixelType);
                }
            }

            // The returned image owns its planes independently of the source, because every byte
            // in it was copied rather than referenced.
            return result;
        }
    }
}
