/*
 * Groups two bitmap arrays, frames and thumbnails, each null until a caller assigns it.
 */
using System.Drawing;

public sealed class ImageSet
{
	public Bitmap[] Frames = null;

	public Bitmap[] Thumbnails = null;
}
