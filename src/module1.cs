/*
 * Command-line converter that writes a binary PGM from a PackBits TIFF. It opens the input through
 * bigtif, parses its header and directory, then writes a P5 header. Each image row read from
 * bigtif is written out, and progress is printed every 100 rows. It also declares the C library
 * malloc used by bigtif.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security;
using bigpactif;

internal class Module1
{
	[DllImport("libc", CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	public static extern unsafe void* malloc(uint size);

	internal static int Main(string[] args)
	{
		if (args.Length != 2)
		{
			Console.WriteLine("Usage : pactif2pgm input_tif_file_name output_pgm_file");
			return -1;
		}
		if (!File.Exists(args[0]))
		{
			Console.WriteLine(args[0] + " does not exist");
			return -1;
		}

		bigtif tif = new bigtif();
		tif.input_file = args[0];
		tif.open();
		tif.read_ifh();
		// The order matters: read_ifh sets the first directory offset, read_ifd uses it, and
		// decode_ifd allocates row.
		tif.read_ifd();
		tif.decode_ifd();

		long fileSize = tif.file_size;
		Console.WriteLine("Dimension " + tif.height.ToString() + " rows x " + tif.width.ToString() + " cols");

		BinaryWriter output;
		try
		{
			output = new BinaryWriter(File.Open(args[1], FileMode.Create));
		}
		catch (Exception ex)
		{
			Console.WriteLine("Error on opening output file : " + ex.Message);
			return -1;
		}

		output.BaseStream.Seek(0L, SeekOrigin.Begin);
		// Gives the width, the height and a maximum value of 255, so one byte per pixel follows.
		// All of these characters are ASCII and are written as single bytes.
		char[] header = ("P5\n" + tif.width.ToString() + " " + tif.height.ToString() + "\n255\n").ToCharArray();
		output.Write(header);

		int rowCount = 0;
		int lastReadRow = 0;
		bool reading = true;
		for (uint rowIndex = 0u; rowIndex < tif.height; rowIndex++)
		{
			// After the first false from read_row, decoding stops and the remaining rows repeat
			// the zeroed buffer, so the output still has height rows.
			if (reading)
			{
				reading = tif.read_row();
				rowCount++;
				if (rowCount % 100 == 0)
				{
					// Progress is measured by input byte position, not by row count.
					long percent = tif.file_position * 100L / fileSize;
					Console.Write("\r% complete = " + percent.ToString() + " , current row = " + rowCount.ToString());
				}
				lastReadRow = rowCount;
			}
			else
			{
				rowCount++;
				if (rowCount % 100 == 0)
				{
					Console.Write("\rEOF !! Filling end of image with black strips after row " + lastReadRow.ToString());
				}
			}
			output.Write(tif.row);
		}

		tif.close();
		output.Close();
		return 0;
	}
}
