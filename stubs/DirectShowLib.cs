// Stand-in for DirectShowLib: the DirectShow GUIDs and the VIDEOINFOHEADER2 (112 bytes) and
// BITMAPINFOHEADER (40 bytes) layouts that the media-type block is built from.
using System;
using System.Runtime.InteropServices;

namespace DirectShowLib
{
	public static class MediaType
	{
		public static readonly Guid Video = new Guid("73646976-0000-0010-8000-00aa00389b71");
	}

	public static class MediaSubType
	{
		public static readonly Guid RGB32 = new Guid("e436eb7e-524f-11ce-9f53-0020af0ba770");
	}

	public static class FormatType
	{
		public static readonly Guid VideoInfo2 = new Guid("f72a76a0-eb0a-11d0-ace4-0000c0cc16ba");
	}

	[StructLayout(LayoutKind.Sequential)]
	public struct Rect
	{
		public int Left, Top, Right, Bottom;
	}

	[StructLayout(LayoutKind.Sequential)]
	public struct BitmapInfoHeader
	{
		public int Size;
		public int Width;
		public int Height;
		public short Planes;
		public short BitCount;
		public int Compression;
		public int ImageSize;
		public int XPelsPerMeter;
		public int YPelsPerMeter;
		public int ClrUsed;
		public int ClrImportant;
	}

	[StructLayout(LayoutKind.Sequential)]
	public class VideoInfoHeader2
	{
		public Rect SrcRect;
		public Rect TargetRect;
		public int BitRate;
		public int BitErrorRate;
		public long AvgTimePerFrame;
		public int InterlaceFlags;
		public int CopyProtectFlags;
		public int PictAspectRatioX;
		public int PictAspectRatioY;
		public int ControlFlags;
		public int Reserved2;
		public BitmapInfoHeader BmiHeader;
	}
}
