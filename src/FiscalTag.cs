/*
 * Fiscal tags pair a numeric code with a value, and typed list helpers add int, string, bool,
 * double or byte-array values.
 */
using System.Collections.Generic;

namespace Brarovo.Front.Api.AtolFiscalRegister
{
	internal class FiscalTag
	{
		public int Code { get; set; }
		/// <summary>
		/// Held as object, so readers must test the runtime type to handle the value.
		/// </summary>
		public object Value { get; set; }

		public FiscalTag(int code, object value)
		{
			Code = code;
			Value = value;
		}
	}

	internal static class FiscalTagExtensions
	{
		/// <summary>
		/// Each overload appends one tag at the end and does not check for duplicate codes.
		/// </summary>
		public static void AddTag(this List<FiscalTag> tags, int code, int value)
		{
			tags.Add(new FiscalTag(code, value));
		}

		public static void AddTag(this List<FiscalTag> tags, int code, string value)
		{
			tags.Add(new FiscalTag(code, value));
		}

		public static void AddTag(this List<FiscalTag> tags, int code, bool value)
		{
			tags.Add(new FiscalTag(code, value));
		}

		public static void AddTag(this List<FiscalTag> tags, int code, double value)
		{
			tags.Add(new FiscalTag(code, value));
		}

		public static void AddTag(this List<FiscalTag> tags, int code, byte[] value)
		{
			tags.Add(new FiscalTag(code, value));
		}
	}
}
