/*
 * Request packet that serializes only its type name and is reached through predefined static
 * instances.
 */
using System.Runtime.Serialization;

namespace Brarovo.Front.Api.AtolFiscalRegister
{
	[DataContract]
	public class AtolJsonRequest : AtolJsonPacket
	{
		[DataMember(Name = "type")] 
		public string RequestType;

		/// <summary>
		/// Private, so requests come only from static fields like the one below.
		/// </summary>
		private AtolJsonRequest(string requestType)
		{
			RequestType = requestType;
		}

		public static readonly AtolJsonRequest OpenCashDrawer = new AtolJsonRequest("openCashDrawer");
	}
}
