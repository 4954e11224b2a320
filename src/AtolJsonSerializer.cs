/*
 * Turns a packet into its JSON text, decoded as UTF-8.
 */
using System.IO;
using System.Runtime.Serialization.Json;
using System.Text;

namespace Brarovo.Front.Api.AtolFiscalRegister
{
	public static class AtolJsonSerializer
	{
		public static string Serialize(AtolJsonPacket request)
		{
			// The runtime type, not the declared base, selects the contract, so members of derived
			// packets get written.
			var memoryStream = new MemoryStream();

			(new DataContractJsonSerializer(request.GetType())).WriteObject(memoryStream, request);

			return Encoding.UTF8.GetString(memoryStream.ToArray());
		}
	}
}
