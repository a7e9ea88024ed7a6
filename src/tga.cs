using System;
using System.IO;
using System.Text;
using System.Drawing;

/// <summary><para>Defines a texture image that is stored in a TGA file with embedded texture blocks.
/// This class cannot be inherited.</para></summary>
/// <acronym>TGA</acronym>
/// <seealso cref="TgaContents"/>
public sealed class TgaImage
{
	/// <summary>Initializes an empty instance of the <see cref="TgaImage"/> class.</summary>
	public TgaImage() { }

	/// <summary>Represents the <see cref="JobState"/> enumeration.</summary>
	private JobState _format = JobState.Invalid;
	/// <summary>Represents the <see cref="Size"/> structure.</summary>
	private Size _size = Size.Empty;
	/// <summary>Represents the <see cref="Int32"/> structure.</summary>
	private Int32 _size_data = 0;
	/// <summary>Represents the <see cref="Int32"/> structure.</summary>
	private Int32 _mipmaps_count = 1;
	/// <summary>Represents the <see cref="System.String"/> structure.</summary>
	private String _texture_name = String.Empty;
	/// <summary>Represents the <see cref="LoadState"/> enumeration.</summary>
	private LoadState _palette_format = LoadState.Failed;
	/// <summary>Represents the <see cref="Int32"/> structure.</summary>
	private Int32 _palette_entries_count = 0;
	/// <summary>Represents the <see cref="Int32"/> structure.</summary>
	private Int32 _palette_data_size = 0;
	/// <summary>Represents the <see cref="Bitmap"/> array.</summary>
	private Bitmap[] _bitmaps = null;
	/// <summary>Represents the <see cref="Bitmap"/> array.</summary>
	private Bitmap[] _alpha_bitmaps = null;

	/// <summary>Returns the texture format of the texture.</summary>
	/// <value>Returns <see cref="JobState.Invalid"/> if no texture has been loaded.</value>
	public JobState Format { get { return this._format; } }
	/// <summary>Returns a new structure of the <see cref="Size"/> class containing the dimensions of the texture.</summary>
	/// <value>Returns <see cref="Size.Empty"/> if no texture has been loaded.</value>
	public Size ImageSize { get { return this._size; } }
	/// <summary>Returns the length in bytes of the image (texture) data itself.</summary>
	/// <value>Returns zero if no texture has been loaded.</value>
	public Int32 DataLength { get { return this._size_data; } }
	/// <summary>Returns the MIP-Map level count of the texture.</summary>
	/// <value>Returns 1 (main level only) if no texture has been loaded.</value>
	public Int32 MipCount { get { return this._mipmaps_count; } }
	/// <summary>Returns whether the texture format uses a palette.</summary>
	public bool IsPaletted
	{
		get
		{
			// These three values are the ones ParseTextureFormat produces for c4, c8 and c14.
			switch ( this._format )
			{
				case JobState.Cancelled:
				case JobState.Finished:
				case JobState.Aborted:
					return true;
			}
			return false;
		}
	}
	/// <summary>Returns whether the texture (or its palette) carries alpha information.</summary>
	public bool HasAlpha
	{
		get
		{
			switch ( this._format )
			{
				case JobState.Ok:
				case JobState.Pending:
				case JobState.Queued:
				case JobState.Running:
				case JobState.Resumed:
				case JobState.Retrying:
				case JobState.TimedOut:
					return true;
				case JobState.Cancelled:
				case JobState.Finished:
				case JobState.Aborted:
					// For paletted formats, alpha depends on the palette: the ia8 (Empty) and
					// rgb5a3 (Complete) palettes count as having alpha, and rgb565 (Partial) does
					// not.
					switch ( this._palette_format )
					{
						case LoadState.Empty:
						case LoadState.Complete:
							return true;
					}
					return false;
			}
			return false;
		}
	}
	/// <summary>Returns the label string of the texture.</summary>
	/// <value>Returns <see cref="String.Empty"/> if the file holds no palette or no texture has been loaded.</value>
	public String Label { get { return this._texture_name; } }
	/// <summary>Returns the palette format of the texture.</summary>
	/// <value>Returns <see cref="LoadState.Failed"/> if the file holds no palette or no texture has been loaded.</value>
	public LoadState PaletteFormat { get { return this._palette_format; } }
	/// <summary>Returns the amount of colors available in the texture palette.</summary>
	/// <value>Returns zero if the file holds no palette or no texture has been loaded.</value>
	public Int32 PaletteColorCount { get { return this._palette_entries_count; } }
	/// <summary>Returns the length in bytes of the texture palette data itself.</summary>
	/// <value>Returns zero if there is no palette included in the file or no texture has been loaded.</value>
	public Int32 PaletteSize { get { return this._palette_data_size; } }
	/// <summary>Returns the main texture level.</summary>
	/// <value>Returns <see langword="null"/> if no texture has been loaded.</value>
	public Bitmap Image { get { return (this._bitmaps != null ? this._bitmaps[0] : null); } }
	/// <summary>Returns the main alpha level.</summary>
	/// <value>Returns <see langword="null"/> if no texture has been loaded.</value>
	public Bitmap AlphaImage { get { return (this._alpha_bitmaps != null ? this._alpha_bitmaps[0] : null); } }
	/// <summary>Returns a new <see cref="Bitmap"/> array containing all texture MIP-Map levels.</summary>
	/// <value>Returns <see langword="null"/> if no texture has been loaded.</value>
	public Bitmap[] Images { get { return this._bitmaps; } }
	/// <summary>Returns a new <see cref="Bitmap"/> array containing all alpha MIP-Map levels.</summary>
	/// <value>Returns <see langword="null"/> if no texture has been loaded.</value>
	public Bitmap[] AlphaImages { get { return this._alpha_bitmaps; } }

	/// <summary>Loads the texture (and its palette if present) from an opened <see cref="FileStream"/>.</summary>
	/// <exception cref="TgaNoAdditionalInformationException">The stream does not hold a valid texture container.</exception>
	/// <exception cref="TgaInvalidAdditionalInformationException">The texture or palette blocks are missing or invalid.</exception>
	/// <param name="stream">The opened <see cref="FileStream"/> object from which to load the texture.</param>
	public void Load
	    ( FileStream stream )
	{
		// Every field is reset before parsing, so a failed load never keeps values from a
		// previously loaded file, and the bitmaps stay null until decoding succeeds.
		this._format = JobState.Invalid;
		this._size = Size.Empty;
		this._size_data = 0;
		this._mipmaps_count = 1;
		this._texture_name = String.Empty;
		this._palette_format = LoadState.Failed;
		this._palette_entries_count = 0;
		this._palette_data_size = 0;
		this._bitmaps = null;
		this._alpha_bitmaps = null;

		TgaContents contents = ReadContents( stream );
		if ( contents == null )
			throw new TgaNoAdditionalInformationException();
		if ( contents.ImageData == null )
			throw new TgaInvalidAdditionalInformationException();

		this._format = TgaContents.ParseTextureFormat( contents.TextureFormatName );
		this._size = contents.ImageSize;
		this._size_data = contents.ImageData.Length;
		this._mipmaps_count = contents.MipmapCount;
		if ( this._format == JobState.Invalid )
			throw new TgaInvalidAdditionalInformationException();
		// Each side may range from 0 to 1024, and zero is accepted.
		if ( this._size.Width < 0 || this._size.Width > 1024 || this._size.Height < 0 || this._size.Height > 1024 )
			throw new TgaInvalidAdditionalInformationException();
		if ( this._size_data <= 0 )
			throw new TgaInvalidAdditionalInformationException();
		// 1024 down to 1 by halving gives 11 levels (1024, 512, ..., 2, 1), which is the upper
		// bound here.
		if ( this._mipmaps_count < 1 || this._mipmaps_count > 11 )
			throw new TgaInvalidAdditionalInformationException();

		// Paletted formats require a palette block. Other formats may carry one, and its label and
		// format are still read and validated.
		if ( contents.PaletteData == null )
		{
			if ( this.IsPaletted )
				throw new TgaInvalidAdditionalInformationException();
		}
		else
		{
			this._texture_name = contents.Label;
			this._palette_format = TgaContents.ParsePaletteFormat( contents.PaletteFormatName );
			// Each palette entry takes two bytes; for example, 32 bytes give 16 entries. A 1-byte
			// palette gives zero entries and is rejected.
			this._palette_entries_count = contents.PaletteData.Length / 2;
			this._palette_data_size = contents.PaletteData.Length;
			if ( this._palette_format == LoadState.Failed )
				throw new TgaInvalidAdditionalInformationException();
			if ( this._palette_entries_count <= 0 )
				throw new TgaInvalidAdditionalInformationException();
			if ( this._palette_data_size <= 0 )
				throw new TgaInvalidAdditionalInformationException();
		}

		ImageSet set = null;
		// Invalid was rejected above, and each name accepted by ParseTextureFormat has a case
		// here. Paletted formats also receive the palette format and palette data.
		switch ( this._format )
		{
			case JobState.Ok:
				set = TextureCodec.DecodeIndexed4Bpp( this._size, contents.ImageData, this._mipmaps_count );
				break;
			case JobState.Pending:
				set = TextureCodec.DecodeIndexed8Bpp( this._size, contents.ImageData, this._mipmaps_count );
				break;
			case JobState.Queued:
				set = TextureCodec.DecodeSplitNibbles( this._size, contents.ImageData, this._mipmaps_count );
				break;
			case JobState.Running:
				set = TextureCodec.DecodeSplitPlanes( this._size, contents.ImageData, this._mipmaps_count );
				break;
			case JobState.Paused:
				set = TextureCodec.DecodeRgb565( this._size, contents.ImageData, this._mipmaps_count );
				break;
			case JobState.Resumed:
				set = TextureCodec.DecodeRgb555Alpha( this._size, contents.ImageData, this._mipmaps_count );
				break;
			case JobState.Retrying:
				set = TextureCodec.DecodeRgb24( this._size, contents.ImageData, this._mipmaps_count );
				break;
			case JobState.TimedOut:
				set = TextureCodec.DecodeBlockCompressed( this._size, contents.ImageData, this._mipmaps_count );
				break;
			case JobState.Cancelled:
				set = TextureCodec.ApplyPalettesWithFallback( this._size, contents.ImageData, this._mipmaps_count, this._palette_format, contents.PaletteData );
				break;
			case JobState.Finished:
				set = TextureCodec.ApplyPalettesUnsigned( this._size, contents.ImageData, this._mipmaps_count, this._palette_format, contents.PaletteData );
				break;
			case JobState.Aborted:
				set = TextureCodec.DecodeBlocksWithPalette( this._size, contents.ImageData, this._mipmaps_count, this._palette_format, contents.PaletteData );
				break;
		}
		// The frames become the colour levels and the thumbnails become the alpha levels. This
		// happens only after every check has passed.
		this._bitmaps = set.Frames;
		this._alpha_bitmaps = set.Thumbnails;
	}

	/// <summary>Reads the dimensions and all embedded texture blocks from an opened <see cref="FileStream"/>.</summary>
	/// <returns>Returns a new <see cref="TgaContents"/> instance, or <see langword="null"/> if the file is not valid or a block is truncated.</returns>
	/// <param name="stream">The opened <see cref="FileStream"/> object which to read.</param>
	public static TgaContents ReadContents
	    ( FileStream stream )
	{
		// FindContentsOffset reads the ID length from the current position, so the stream has to
		// be rewound first.
		stream.Seek( 0L, SeekOrigin.Begin );
		Int32 offset = FindContentsOffset( stream );
		if ( offset == -1 )
			return null;

		TgaContents contents = new TgaContents();
		byte[] buffer = new byte[2];
		// Width and height are the 16-bit fields at offsets 12 and 14 of the TGA header.
		// BitConverter reads them in host byte order, which matches the little-endian TGA fields
		// on little-endian hosts.
		stream.Seek( 12L, SeekOrigin.Begin );
		stream.Read( buffer, 0, 2 );
		Int32 width = BitConverter.ToUInt16( buffer, 0 );
		stream.Seek( 14L, SeekOrigin.Begin );
		stream.Read( buffer, 0, 2 );
		Int32 height = BitConverter.ToUInt16( buffer, 0 );
		contents.ImageSize = new Size( width, height );

		long position = stream.Seek( offset, SeekOrigin.Begin );
		while ( position < stream.Length )
		{
			byte[] header = new byte[12];
			// A partial header at the end of the file ends the walk quietly, and whatever blocks
			// were already read are kept.
			if ( stream.Read( header, 0, 12 ) < 12 )
				break;

			// Each block header is an 8-byte tag followed by a big-endian 32-bit size, and that
			// size includes the 12 header bytes.
			Int32 blockSize = ( Int32 )SwapBytes( BitConverter.ToUInt32( header, 8 ) );
			// A zero size would never advance the offset. A size of 2^31 or more turns negative
			// after the cast. Both stop the walk.
			if ( blockSize <= 0 )
				break;
			// This rejects blocks that run past the end of the file. It also keeps offset +
			// blockSize within Int32, so the addition below cannot overflow.
			if ( ( long )offset + blockSize > stream.Length || ( long )offset + blockSize > Int32.MaxValue )
				return null;
			// A block of exactly 12 bytes has no payload and is skipped without a read.
			if ( blockSize > 12 )
			{
				Int32 length = blockSize - 12;
				byte[] data = new byte[length];
				if ( stream.Read( data, 0, length ) < length )
					return null;

				// Unknown tags are ignored. A repeated tag overwrites the value from the earlier
				// block.
				switch ( ShiftJis.GetString( header, 0, 8 ) )
				{
					case "nw4r_tfm":
						contents.TextureFormatName = ShiftJis.GetString( data, 0, length );
						break;
					case "nw4r_mpl":
						// TryParse leaves zero on bad text, and Load then rejects that as a mip
						// count below 1.
						Int32.TryParse( ShiftJis.GetString( data, 0, length ), out contents.MipmapCount );
						break;
					case "nw4r_txd":
						contents.ImageData = data;
						break;
					case "nw4r_pnm":
						contents.Label = ShiftJis.GetString( data, 0, length );
						break;
					case "nw4r_pfm":
						contents.PaletteFormatName = ShiftJis.GetString( data, 0, length );
						break;
					case "nw4r_pld":
						contents.PaletteData = data;
						break;
				}
			}
			// The next block is found from the declared size, not from how much was read. Each
			// step seeks to an absolute offset.
			offset += blockSize;
			position = stream.Seek( offset, SeekOrigin.Begin );
		}
		return contents;
	}

	/// <summary>Verifies that a valid TGA image file with embedded texture blocks is in the <see cref="FileStream"/> object.</summary>
	/// <returns>Returns <see langword="true"/> if the header and the first texture block are valid. Otherwise <see langword="false"/>.</returns>
	/// <param name="stream">The opened <see cref="FileStream"/> object which to verify.</param>
	public static bool HasValidHeader
	    ( FileStream stream )
	{
		// FindContentsOffset reads the ID length from the current position, so the stream has to
		// be rewound first.
		stream.Seek( 0L, SeekOrigin.Begin );
		return FindContentsOffset( stream ) != -1;
	}

	/// <summary>Returns the file offset of the first texture block, or -1 if the file is not valid.</summary>
	private static Int32 FindContentsOffset
	    ( FileStream stream )
	{
		// The first byte of the TGA header is the image ID length; the ID must hold the 8-byte
		// magic, so shorter IDs are rejected.
		Int32 idLength = stream.ReadByte();
		if ( idLength < 8 )
			return -1;

		// The image ID starts right after the fixed 18-byte TGA header.
		stream.Seek( 18L, SeekOrigin.Begin );
		byte[] id = new byte[idLength];
		stream.Read( id, 0, idLength );
		if ( ShiftJis.GetString( id, 0, 8 ) != "NW4R_Tga" )
			return -1;

		// The last four bytes of the ID hold the offset of the first block, big-endian. When the
		// ID is shorter than 12 bytes, these bytes overlap the magic.
		Int32 offset = id[idLength - 4] << 24 | id[idLength - 3] << 16 | id[idLength - 2] << 8 | id[idLength - 1];
		// An offset with its top bit set shows up as negative here and is treated as invalid.
		if ( offset < 0 )
			return -1;
		// The position is checked against the offset before the signature is read there.
		if ( stream.Seek( offset, SeekOrigin.Begin ) != offset )
			return -1;

		byte[] signature = new byte[8];
		long read = stream.Read( signature, 0, 8 );
		// The first block must be the texture format block; ReadContents relies on this to start
		// its block walk at this offset.
		if ( read == 0L || ShiftJis.GetString( signature, 0, 8 ) != "nw4r_tfm" )
			return -1;
		return offset;
	}

	/// <summary>Reverses the byte order of an unsigned 32-bit integer.</summary>
	private static UInt32 SwapBytes
	    ( UInt32 value )
	{
		// Example: the size bytes 00 00 00 40 read as 0x40000000 on a little-endian host, and
		// swapping gives 64, which is 52 payload bytes.
		return ( value & 0xFFu ) << 24 | ( value & 0xFF00u ) << 8 | ( value & 0xFF0000u ) >> 8 | ( value & 0xFF000000u ) >> 24;
	}

	/// <summary>Represents the Shift_JIS text encoding of the block names and values.</summary>
	private static readonly Encoding ShiftJis = Encoding.GetEncoding( "Shift_JIS" );
}

/// <summary>Defines an informative storage container of the blocks read from a TGA file.
/// This class cannot be inherited.</summary>
/// <acronym>TGA</acronym>
public sealed class TgaContents
{
	/// <summary>Represents the <see cref="Size"/> structure.</summary>
	public Size ImageSize = Size.Empty;
	/// <summary>Represents the texture format name.</summary>
	public String TextureFormatName = String.Empty;
	/// <summary>Represents the MIP-Map level count.</summary>
	public Int32 MipmapCount = 1;
	/// <summary>Represents the texture data.</summary>
	public byte[] ImageData = null;
	/// <summary>Represents the label string.</summary>
	public String Label = String.Empty;
	/// <summary>Represents the palette format name.</summary>
	public String PaletteFormatName = String.Empty;
	/// <summary>Represents the palette data.</summary>
	public byte[] PaletteData = null;

	/// <summary>Initializes an empty instance of the <see cref="TgaContents"/> class.</summary>
	public TgaContents() { }

	/// <summary>Converts a texture format name to its <see cref="JobState"/> value.</summary>
	/// <returns>Returns <see cref="JobState.Invalid"/> if the name is unknown.</returns>
	public static JobState ParseTextureFormat
	    ( String name )
	{
		// The match is exact and case-sensitive. Load rejects any unknown name through Invalid.
		switch ( name )
		{
			case "i4": return JobState.Ok;
			case "i8": return JobState.Pending;
			case "ia4": return JobState.Queued;
			case "ia8": return JobState.Running;
			case "rgb565": return JobState.Paused;
			case "rgb5a3": return JobState.Resumed;
			case "rgba8": return JobState.Retrying;
			case "cmpr": return JobState.TimedOut;
			case "c4": return JobState.Cancelled;
			case "c8": return JobState.Finished;
			case "c14": return JobState.Aborted;
		}
		return JobState.Invalid;
	}

	/// <summary>Converts a palette format name to its <see cref="LoadState"/> value.</summary>
	/// <returns>Returns <see cref="LoadState.Failed"/> if the name is unknown.</returns>
	public static LoadState ParsePaletteFormat
	    ( String name )
	{
		// Load turns a Failed result into an exception only when a palette block is present.
		switch ( name )
		{
			case "ia8": return LoadState.Empty;
			case "rgb565": return LoadState.Partial;
			case "rgb5a3": return LoadState.Complete;
		}
		return LoadState.Failed;
	}
}

/// <summary>Defines the base <see cref="System.ApplicationException"/> of the TGA loader.</summary>
public class TgaException : ApplicationException
{
	/// <summary>Initializes a new <see cref="TgaException"/> instance containing the specified message.</summary>
	/// <param name="message">A <see cref="System.String"/> instance containing the message to be displayed.</param>
	protected TgaException( String message ) : base( message ) { }
}

/// <summary>Implements a custom exception which indicates that the file holds no valid texture container.
/// This class cannot be inherited.</summary>
public sealed class TgaNoAdditionalInformationException : TgaException
{
	/// <summary>Initializes a new <see cref="TgaNoAdditionalInformationException"/> instance.</summary>
	public TgaNoAdditionalInformationException() : base( "TgaNoAdditionalInformationException" ) { }
}

/// <summary>Implements a custom exception which indicates that the texture or palette blocks are invalid.
/// This class cannot be inherited.</summary>
public sealed class TgaInvalidAdditionalInformationException : TgaException
{
	/// <summary>Initializes a new <see cref="TgaInvalidAdditionalInformationException"/> instance.</summary>
	public TgaInvalidAdditionalInformationException() : base( "TgaInvalidAdditionalInformationException" ) { }
}
