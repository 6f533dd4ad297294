/*
 * Reads a little-endian TIFF, takes the image size, sample depth, compression, photometric value
 * and first strip offset from its first directory, then decodes PackBits data one row at a time.
 * The calls must run in order: open, read_ifh, read_ifd, decode_ifd, then read_row repeatedly, and
 * close at the end. Each read_row fills the public row buffer. A PackBits run that crosses the end
 * of a row spills into next_row, and the next call starts with those bytes.
 */
using System;
using System.IO;

namespace bigpactif
{
	public class bigtif
	{
		private bool little_endian;

		/// <summary>
		/// Set by read_ifh; read_ifd, decode_ifd and move_to_start_image_data do nothing while it
		/// is false.
		/// </summary>
		private bool is_tif;

		private FileStream fs;

		private BinaryReader fin;

		private bool open_success;

		private string input_tiff_file_name;

		private unsafe image_file_header* ifh;

		/// <summary>
		/// One entry block, overwritten by each directory entry in turn.
		/// </summary>
		private unsafe image_file_directory* ifd;

		private uint image_width;

		private uint image_height;

		private uint strip_offset;

		private uint compression;

		private uint bits_per_sample;

		private uint photometric;

		/// <summary>
		/// Stream position of the next 12-byte directory entry.
		/// </summary>
		private uint file_pointer;

		private ushort entry_count;

		public string input_file
		{
			get
			{
				return input_tiff_file_name;
			}
			set
			{
				input_tiff_file_name = value;
			}
		}

		public uint height => image_height;

		public uint width => image_width;

		public long file_position => fin.BaseStream.Position;

		public long file_size => fin.BaseStream.Length;

		public byte[] row;

		public byte[] next_row;

		/// <summary>
		/// Count of spilled bytes waiting in next_row. uint.MaxValue means no row has been read
		/// since construction or close, so read_row first seeks to the strip.
		/// </summary>
		public uint next_row_overflow;

		public unsafe bigtif()
		{
			ifh = (image_file_header*)Module1.malloc(8u);
			ifd = (image_file_directory*)Module1.malloc(12u);
			next_row_overflow = uint.MaxValue;
		}

		public void open()
		{
			open_success = true;
			fs = new FileStream(input_tiff_file_name, FileMode.Open, FileAccess.Read, FileShare.Read, 128000);
			fin = new BinaryReader(fs);
		}

		public void close()
		{
			open_success = false;
			fin.Close();
			next_row_overflow = uint.MaxValue;
		}

		public unsafe void read_ifh()
		{
			// 73 and 73 are the ASCII letters of "II" (little-endian), and 77 and 77 are "MM"
			// (big-endian).
			byte[] byte_order = fin.ReadBytes(2);
			is_tif = true;
			if (byte_order[0] == 73 && byte_order[1] == 73)
			{
				little_endian = true;
			}
			else if (byte_order[0] == 77 && byte_order[1] == 77)
			{
				little_endian = false;
			}
			else
			{
				is_tif = false;
			}
			// BinaryReader always reads little-endian, so these values are right only for "II"
			// files.
			ifh->version = fin.ReadUInt16();
			ifh->first_ifd_offset = (int)fin.ReadUInt32();
			if (!little_endian)
			{
				Console.WriteLine("Haven't implemented big endian tiffs");
				is_tif = false;
			}
		}

		public unsafe void read_ifd()
		{
			if (is_tif)
			{
				// Only the first directory is read; any chained directories are ignored.
				fin.BaseStream.Seek(ifh->first_ifd_offset, SeekOrigin.Begin);
				entry_count = fin.ReadUInt16();
				// The entries follow their count; decode_ifd reads each from file_pointer.
				file_pointer = (uint)fin.BaseStream.Position;
			}
		}

		public unsafe void decode_ifd()
		{
			if (is_tif)
			{
				for (int index = 0; index < entry_count; index++)
				{
					// Each entry is read from file_pointer, since a strip offset array moves the stream
					// away.
					fin.BaseStream.Seek(file_pointer, SeekOrigin.Begin);
					ifd->tag = fin.ReadUInt16();
					ifd->type = fin.ReadUInt16();
					ifd->count = fin.ReadUInt32();
					ifd->value_offset = fin.ReadUInt32();
					file_pointer = file_pointer + 12;
					// Example: a SHORT width of 1000 has a value field of 0x000003E8, and the mask
					// keeps 1000.
					uint value = ifd->value_offset;
					uint size = 4u;
					// A SHORT (type 3) value sits in the low 16 bits of the value field.
					if (ifd->type == 3)
					{
						value = value & 0xFFFF;
						size = 2u;
					}
					switch (ifd->tag)
					{
						case 256:
							image_width = value;
							break;
						case 257:
							image_height = value;
							break;
						case 258:
							bits_per_sample = value;
							break;
						case 259:
							compression = value;
							break;
						case 262:
							photometric = value;
							break;
						case 273:
							strip_offset = value;
							// Offsets that don't fit in the four value bytes stand in an array that the
							// entry points at, and the first of them is taken.
							if (ifd->count * size > 4)
							{
								fin.BaseStream.Seek(ifd->value_offset, SeekOrigin.Begin);
								strip_offset = size == 2 ? fin.ReadUInt16() : fin.ReadUInt32();
							}
							break;
					}
				}
				row = new byte[image_width];
				// One PackBits run or literal writes at most 128 bytes, so no more can spill past a row.
				next_row = new byte[128];
			}
		}

		public void move_to_start_image_data()
		{
			if (is_tif)
			{
				// Zero means no strip tag was seen, so the stream stays where it is.
				if (strip_offset != 0)
				{
					fin.BaseStream.Seek(strip_offset, SeekOrigin.Begin);
				}
			}
		}

		public bool read_row()
		{
			// 32773 is the TIFF code for PackBits. Other compressions return false and leave row
			// unchanged.
			if (compression != 32773)
			{
				return false;
			}
			if (next_row_overflow == uint.MaxValue)
			{
				next_row_overflow = 0u;
				move_to_start_image_data();
			}
			for (uint index = 0u; index < next_row_overflow; index++)
			{
				row[index] = next_row[index];
			}
			uint column = next_row_overflow;
			next_row_overflow = 0u;
			try
			{
				while (column < image_width)
				{
					// PackBits header: 0..127 copies n+1 literal bytes, -1..-127 repeats the next
					// byte 1-n times, and -128 does nothing.
					sbyte header = fin.ReadSByte();
					int count = header;
					if (count < 0)
					{
						if (count == -128)
						{
							continue;
						}
						// Example: header -3 gives count 4, so the following byte is written four
						// times.
						count = 1 - count;
						byte value = fin.ReadByte();
						for (int k = 0; k < count; k++)
						{
							if (column < image_width)
							{
								row[column] = value;
								column = column + 1;
							}
							else
							{
								// The overflow count also becomes the starting column of the next
								// row.
								next_row[next_row_overflow] = value;
								next_row_overflow = next_row_overflow + 1;
							}
						}
						continue;
					}
					count = count + 1;
					// A short read at end of file makes literal[j] throw, and the catch handles
					// it.
					byte[] literal = fin.ReadBytes(count);
					for (int j = 0; j < count; j++)
					{
						if (column < image_width)
						{
							row[column] = literal[j];
							column = column + 1;
						}
						else
						{
							next_row[next_row_overflow] = literal[j];
							next_row_overflow = next_row_overflow + 1;
						}
					}
				}
				return true;
			}
			catch (Exception)
			{
				// On any failure, such as end of stream, the row is zeroed (black) and false is
				// returned.
				for (int i = 0; i < image_width; i++)
				{
					row[i] = 0;
				}
				return false;
			}
		}
	}
}
