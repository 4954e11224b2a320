/*
 * Empty data-contract base type that the JSON serializer takes as input.
 */
using System.Runtime.Serialization;

namespace Brarovo.Front.Api.AtolFiscalRegister
{
	[DataContract]
	public class AtolJsonPacket
	{}
}
