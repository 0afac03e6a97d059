using System;
using System.Collections;
using System.Security.Principal;
using System.Xml.Serialization;
using System.Xml.Xsl;
using System.Xml.XPath;
using System.ComponentModel;
using JalviBex.Common;
using JalviBex.Management;

namespace JalviBex.Management
{
	/// <summary>
	/// Message Queue FSMA framework
	/// </summary> 
	[Serializable]
	public class FSMAException:System.Exception
	{
	//FSMA specfic error handling
        public  FSMAException(Status status) : base(
            DescrAttribute.FindEnumDesrc( status ).Description
            ) 
		{
		}

		// throws a FSMAStatus exception
		public static void ThrowStatus( FSMAException.Status status )
		{
			throw new FSMAException( status );
		}
			
		// checks status and converts errorcode exceptions
		public static void Check( uint status )
		{
			if( status!= (uint)FSMAException.Status.SUCCESS )
			{
				FSMAException.ThrowStatus( (FSMAException.Status)status );
			}
		}

		/// <summary>
		/// Management Frameworks errors
		/// </summary>
		public enum Status : uint
		{
			/// <summary>
			/// Client SDK errors
			/// </summary>
			MESSAGE_QUEUE_FULL            = 0x84000010,
			UNHANDLED_MESSAGE             = 0x8400000F,
			BUFFER_TOO_SMALL              = 0x8400000E,
			REPLY_ON_POSTED_MESSAGE       = 0x8400000D,
			TIMEOUT                       = 0x8400000C,
			RECIPIENT_NOT_REGISTRED       = 0x8400000B,
			SENDER_NOT_REGISTRED          = 0x8400000A,
			ALREADY_REGISTERED            = 0x84000009,
			CONNECTION_NOT_ESTABLISHED    = 0x84000008,
			TRANSPORT_ERROR               = 0x84000007,
			SERVER_NOT_RESPONDING          = 0x84000006,

			/// <summary>
			/// Error codes for general errors
			/// </summary>
			INCOMPATIBLE_API_VERSION     = 0x84000005,
			OUT_OF_MEMORY                = 0x84000004,
			INVALID_PARAMETER            = 0x84000003,
			ACCESS_DENIED                = 0x84000002,
			UNKNOWN_ERROR                = 0x84000001,
		/// <summary>
		/// success
		/// </summary>
			SUCCESS                      = 0x04000000,
		};
	}
}
