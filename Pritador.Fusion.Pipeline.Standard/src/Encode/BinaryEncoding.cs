/*
 * Maps a lowercase encoding name to a .NET text encoding. Matching is exact and case-sensitive,
 * and any name not listed returns null.
 */
namespace Pritador.Fusion.Pipeline.Standard.Encode
{
	public static class BinaryEncoding
	{
		public static System.Text.Encoding? GetTextEncoding(string name)
		{
			return name switch
			{
				"ascii" => System.Text.Encoding.ASCII,
				"utf-8" => System.Text.Encoding.UTF8,
				// Little Endian with BOM
				"utf-16le" => System.Text.Encoding.Unicode,
				// Big Endian with BOM
				"utf-16be" => System.Text.Encoding.BigEndianUnicode,
				"utf-32" => System.Text.Encoding.UTF32,
				"latin" => System.Text.Encoding.Latin1,
				_ => null
			};
		}
	}
}
