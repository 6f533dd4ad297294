using System;
using System.IO;
using System.Text;
using bigpactif;
using Xunit;

/// <summary>
/// Runs the program as Main runs it, on TIFF bytes built here; all tests swap Console in this one
/// class, so no two do at once.
/// </summary>
public class module1_tests
{
	private static string folder = Directory.CreateTempSubdirectory("pactif2pgm").FullName;

	// Builds a little-endian TIFF: its directory at 8, its PackBits data at 62, or at 68 behind a
	// three-SHORT StripOffsets array when offset_array is set.
	private static string make_tif(uint width, uint height, uint compression, byte[] data, bool offset_array = false)
	{
		MemoryStream stream = new MemoryStream();
		BinaryWriter writer = new BinaryWriter(stream);
		writer.Write("II"u8);
		writer.Write((ushort)42);
		writer.Write(8u);
		writer.Write((ushort)4);
		ushort type = (ushort)(offset_array ? 3 : 4);
		// A SHORT's unused high bytes are filled, so that only its low 16 bits can count.
		uint high = offset_array ? 0xABCD0000u : 0u;
		uint[] entries = { 256, type, 1, width | high, 257, type, 1, height | high, 259, 3, 1, compression, 273, type, offset_array ? 3u : 1u, 62 };
		for (int index = 0; index < entries.Length; index += 4)
		{
			writer.Write((ushort)entries[index]);
			writer.Write((ushort)entries[index + 1]);
			writer.Write(entries[index + 2]);
			writer.Write(entries[index + 3]);
		}
		writer.Write(0u);
		if (offset_array)
		{
			writer.Write(new byte[] { 68, 0, 0, 0, 0, 0 });
		}
		writer.Write(data);
		string file_name = Path.Combine(folder, Guid.NewGuid() + ".tif");
		File.WriteAllBytes(file_name, stream.ToArray());
		return file_name;
	}

	// Runs Main with the given arguments and returns what it printed.
	private static string run(out int result, params string[] args)
	{
		StringWriter printed = new StringWriter();
		TextWriter console = Console.Out;
		Console.SetOut(printed);
		try
		{
			result = Module1.Main(args);
		}
		finally
		{
			Console.SetOut(console);
		}
		return printed.ToString();
	}

	[Theory]
	// A run and a literal.
	[InlineData(4, 2, false, new byte[] { 253, 7, 3, 1, 2, 3, 4 }, new byte[] { 7, 7, 7, 7, 1, 2, 3, 4 })]
	// A file cut short inside a literal: that row and those after it are black.
	[InlineData(4, 3, false, new byte[] { 253, 7, 3, 1, 2 }, new byte[] { 7, 7, 7, 7, 0, 0, 0, 0, 0, 0, 0, 0 })]
	// A run of 7 in a 5-wide image goes on in the next row, and a -128 header adds nothing.
	[InlineData(5, 2, false, new byte[] { 250, 9, 128, 2, 1, 2, 3 }, new byte[] { 9, 9, 9, 9, 9, 9, 9, 1, 2, 3 })]
	// StripOffsets as an array that the entry points at, with SHORT width and height.
	[InlineData(4, 2, true, new byte[] { 253, 7, 3, 1, 2, 3, 4 }, new byte[] { 7, 7, 7, 7, 1, 2, 3, 4 })]
	public void converts_packbits_to_pgm(uint width, uint height, bool offset_array, byte[] data, byte[] pixels)
	{
		string output = Path.Combine(folder, Guid.NewGuid() + ".pgm");
		string printed = run(out int result, make_tif(width, height, 32773, data, offset_array), output);
		Assert.Equal(0, result);
		Assert.Contains("Dimension " + height + " rows x " + width + " cols", printed);
		byte[] header = Encoding.ASCII.GetBytes("P5\n" + width + " " + height + "\n255\n");
		Assert.Equal([.. header, .. pixels], File.ReadAllBytes(output));
	}

	[Fact]
	public void refuses_a_big_endian_file_with_an_empty_pgm()
	{
		string input = make_tif(4, 2, 32773, new byte[] { 253, 7, 253, 7 });
		byte[] bytes = File.ReadAllBytes(input);
		bytes[0] = bytes[1] = (byte)'M';
		File.WriteAllBytes(input, bytes);
		string output = Path.Combine(folder, Guid.NewGuid() + ".pgm");
		Assert.Contains("Haven't implemented big endian tiffs", run(out int result, input, output));
		Assert.Equal(0, result);
		Assert.Equal("P5\n0 0\n255\n", File.ReadAllText(output));
	}

	[Fact]
	public void refuses_wrong_arguments_a_missing_input_and_an_output_it_cannot_create()
	{
		Assert.Contains("Usage : pactif2pgm input_tif_file_name output_pgm_file", run(out int result, "one"));
		Assert.Equal(-1, result);
		string missing = Path.Combine(folder, "missing.tif");
		Assert.Contains(missing + " does not exist", run(out result, missing, "out.pgm"));
		Assert.Equal(-1, result);
		string input = make_tif(4, 1, 32773, new byte[] { 253, 7 });
		Assert.Contains("Error on opening output file : ", run(out result, input, Path.Combine(folder, "no", "out.pgm")));
		Assert.Equal(-1, result);
	}

	[Fact]
	public void read_row_decodes_only_packbits()
	{
		bigtif tif = new bigtif();
		tif.input_file = make_tif(4, 1, 1, new byte[] { 253, 7 });
		tif.open();
		tif.read_ifh();
		tif.read_ifd();
		tif.decode_ifd();
		Assert.False(tif.read_row());
		tif.close();
	}
}
