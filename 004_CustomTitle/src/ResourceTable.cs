/*
 * Loads four index-addressed tables of ints, longs, floats and doubles from an embedded manifest
 * resource, and rebuilds typed arrays from byte buffers. The first use of Storage runs its static
 * constructor, which gets the resource name through a delegate to ResourceName, wraps the resource
 * stream with StreamUtil.jy and reads the tables in a fixed order. Deserialize wraps its bytes the
 * same way and passes them to ReadArray.
 */
using System;
using System.IO;
using System.Reflection;

internal class ResourceTable
{
	public static int GetInt(int index)
	{
		// If the stored count was not positive, Ints stays null and this call throws.
		return Storage.Instance.Ints[index];
	}

	public static long GetLong(int index)
	{
		return Storage.Instance.Longs[index];
	}

	public static float GetFloat(int index)
	{
		return Storage.Instance.Floats[index];
	}

	public static double GetDouble(int index)
	{
		return Storage.Instance.Doubles[index];
	}

	public static Array Deserialize(byte[] data)
	{
		using Stream stream = StreamUtil.jy(new MemoryStream(data));
		return Storage.ReadArray(stream);
	}

	public static string ResourceName()
	{
		// Each character is XORed with 0x84 in place, from the last index down to 0.
		char[] chars = "\u00ca\u00f2\u00eb\u00e5\u00c0".ToCharArray();
		int num = chars.Length;
		while (--num >= 0)
		{
			chars[num] = (char)(chars[num] ^ 0x84u);
		}
		return new string(chars);
	}

	private sealed class Storage
	{
		private static readonly ResourceNameProvider nameProvider;

		public static readonly Storage Instance;

		internal int[] Ints;

		internal long[] Longs;

		internal float[] Floats;

		internal double[] Doubles;

		static Storage()
		{
			// Assigned before Instance, because the private constructor calls nameProvider to
			// locate the resource.
			nameProvider = ResourceName;
			Instance = new Storage();
		}

		private Storage()
		{
			Stream stream = StreamUtil.jy(Assembly.GetExecutingAssembly().GetManifestResourceStream(nameProvider()));
			Load(stream);
		}

		private void Load(Stream stream)
		{
			BinaryReader binaryReader = new BinaryReader(stream);
			// Each table starts with a count XORed with its own constant. A non-positive count
			// leaves that table null, but the next count is still read. Elements fill from the
			// highest index down, so with a count of 3 the first stored value lands at index 2.
			int num = binaryReader.ReadInt32() ^ 345354141;
			if (num > 0)
			{
				Ints = new int[num];
				while (--num >= 0)
				{
					Ints[num] = binaryReader.ReadInt32() ^ 201414590;
				}
			}
			num = binaryReader.ReadInt32() ^ 178926916;
			if (num > 0)
			{
				Longs = new long[num];
				while (--num >= 0)
				{
					Longs[num] = binaryReader.ReadInt64() ^ 674450916L;
				}
			}
			num = binaryReader.ReadInt32() ^ 720473563;
			if (num > 0)
			{
				Floats = new float[num];
				while (--num >= 0)
				{
					// Floats and doubles are read as stored, with no mask.
					Floats[num] = binaryReader.ReadSingle();
				}
			}
			num = binaryReader.ReadInt32() ^ 2042140244;
			if (num > 0)
			{
				Doubles = new double[num];
				while (--num >= 0)
				{
					Doubles[num] = binaryReader.ReadDouble();
				}
			}
		}

		internal static Array ReadArray(Stream stream)
		{
			BinaryReader binaryReader = new BinaryReader(stream);
			// The layout is a masked element count, a type name, then a tag byte. Tags 1 and 2
			// return byte or char arrays and ignore the name.
			int num = binaryReader.ReadInt32() ^ 329279733;
			string text = binaryReader.ReadString();
			byte b = binaryReader.ReadByte();
			if (b == 1)
			{
				byte[] array = new byte[num];
				binaryReader.Read(array, 0, num);
				return array;
			}
			if (b == 2)
			{
				return binaryReader.ReadChars(num);
			}
			// Type.GetType throws if the name does not resolve.
			Array array2 = Array.CreateInstance(Type.GetType(text, throwOnError: true), num);
			ReadValues(b, array2, num, binaryReader);
			return array2;
		}

		private static void ReadValues(byte type, Array array, int count, BinaryReader reader)
		{
			for (int i = 0; i < count; i++)
			{
				object value;
				// Tags 3 to 13 map to BinaryReader reads. Any other tag throws
				// InvalidOperationException.
				switch (type)
				{
				case 3:
					value = reader.ReadBoolean();
					break;
				case 4:
					value = reader.ReadDouble();
					break;
				case 5:
					value = reader.ReadInt16();
					break;
				case 6:
					value = reader.ReadInt32();
					break;
				case 7:
					value = reader.ReadInt64();
					break;
				case 8:
					value = reader.ReadSByte();
					break;
				case 9:
					value = reader.ReadSingle();
					break;
				case 10:
					value = reader.ReadUInt16();
					break;
				case 11:
					value = reader.ReadUInt32();
					break;
				case 12:
					value = reader.ReadUInt64();
					break;
				case 13:
					value = reader.ReadDecimal();
					break;
				default:
					throw new InvalidOperationException();
				}
				// The boxed value must be storable in the element type built from the type name,
				// or SetValue throws.
				array.SetValue(value, i);
			}
		}
	}

	private delegate string ResourceNameProvider();
}
