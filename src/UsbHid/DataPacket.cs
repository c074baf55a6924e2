/*
 * Holds one request and its reply with queue, send and receive times, and checks the reply header
 * against the request.
 */
using System;

namespace UsbHid
{
	/// <summary>
	/// Implements timestamps for a packet
	/// </summary>
	public class DataPacket
	{
		/// <summary>
		/// A negative value marks that no reply arrived in time.
		/// </summary>
		int responseTimeout;
		public DateTime TimeStampQueued;
		public DateTime TimeStampTransmitted;
		public DateTime TimeStampReceived;
		public Byte[] dataOut;
		public Byte[] dataIn;

		public DataPacket()
		{
			TimeStampQueued = DateTime.Now;
		}

		/// <summary>
		/// The byte arrays are copied into new arrays, so the copy shares no buffers with this
		/// packet.
		/// </summary>
		public DataPacket Copy()
		{
			DataPacket tmp = new DataPacket();

			tmp.TimeStampReceived = TimeStampReceived;
			tmp.TimeStampTransmitted = TimeStampTransmitted;
			tmp.TimeStampQueued = TimeStampQueued;
			tmp.ResponseTimeout = ResponseTimeout;

			if (dataIn != null)
			{
				tmp.dataIn = new byte[dataIn.Length];
				Array.Copy(dataIn, tmp.dataIn, dataIn.Length);
			}
			if (dataOut != null)
			{
				tmp.dataOut = new byte[dataOut.Length];
				Array.Copy(dataOut, tmp.dataOut, dataOut.Length);
			}
			return tmp;
		}

		public DataPacket(Byte[] msg, int responseTimeout)
		{
			dataOut = msg;
			this.responseTimeout = responseTimeout;
			TimeStampQueued = DateTime.Now;
		}
		public int ResponseTimeout
		{
			get { return responseTimeout; }
			set { responseTimeout = value; }
		}

		/// <summary>
		/// Checks in order: timeout, header size, matching command and offset, error flag, then
		/// length; a 7-byte reply with length byte 4 passes (4 + 3). A missing reply with no
		/// timeout also returns NoError.
		/// </summary>
		public CommunicationError CheckReply()
		{
			if (dataOut == null)
			{
				return CommunicationError.ReceivedDataUnexpected;
			}
			else
			{
				if (ResponseTimeout < 0)
				{
					return CommunicationError.ReadTimeout;
				}
				else if (dataIn != null)
				{
					if (dataIn.Length < 3)
					{
						return CommunicationError.BadHeaderSize;
					}
					if (dataIn[0] != dataOut[0])
					{
						return CommunicationError.WrongReplyCommand;
					}
					else if (dataIn[1] != dataOut[1])
					{
						return CommunicationError.WrongReplyOffset;
					}
					else if (dataIn[2] >= 128)
					{
						return CommunicationError.ReplyWithErrorSet;
					}
					else if (dataIn[2] < 128 && dataIn.Length != dataIn[2] + 3)
					{
						return CommunicationError.BadDataSize;
					}
				}
			}
			return CommunicationError.NoError;
		}
	}
}
