namespace bigpactif
{
	/// <summary>
	/// The TIFF file header after its two byte-order bytes.
	/// </summary>
	public struct image_file_header
	{
		public ushort version;

		public int first_ifd_offset;
	}

	/// <summary>
	/// One 12-byte entry of an image file directory.
	/// </summary>
	public struct image_file_directory
	{
		public ushort tag;

		public ushort type;

		public uint count;

		public uint value_offset;
	}
}
