using System.Collections;
using System;

namespace Iot.Messaging {
	/// <summary>
	/// Error condition carried by detach, end, close and rejected outcomes.
	/// </summary>
	internal sealed class ErrorCondition: AmqpData
	{
		public ErrorCondition() : base()
		{
			SetDescriptor(AmqpData.CreateULong(DescriptorCode));
			SetTypeCode(192);
		}

		/// <summary>
		/// The condition is written as a symbol and the description as a string.
		/// </summary>
		public ErrorCondition(String condition, String description) : base()
		{
			SetDescriptor(AmqpData.CreateULong(DescriptorCode));
			SetTypeCode(192);
			SetCondition(condition);
			SetDescription(description);
		}

		/// <summary>
		/// Returns null when field 0 is absent. The description getter returns an empty string
		/// instead.
		/// </summary>
		public String GetCondition()
		{
			return SymbolOr(GetItem(0), null);
		}

		public String GetDescription()
		{
			return StringOr(GetItem(1), "");
		}

		public Hashtable GetInfo()
		{
			return MapOr(GetItem(2));
		}

		public bool HasDescription()
		{
			return HasItem(1);
		}

		public bool HasInfo()
		{
			return HasItem(2);
		}

		public void SetCondition(String condition)
		{
			SetItem(AmqpData.CreateSymbol(condition), 0);
		}

		public void SetDescription(String description)
		{
			SetItem(AmqpData.CreateString(description), 1);
		}

		/// <summary>
		/// Returns null for a missing or null value, so callers must check for null before use.
		/// </summary>
		public static ErrorCondition FromDescribedValue(AmqpData value)
		{
			if (value == null || value.IsNull())
				return null;
			ErrorCondition error = new ErrorCondition();
			error.CopyFrom(value);
			return error;
		}

		public static long DescriptorCode = 29L;
	}

	/// <summary>
	/// Tracks the state of a single link: credit, delivery counts, windows and blocking.
	/// </summary>
	internal sealed class LinkState: PacketBase
	{
		#region Private Fields

		/// <summary>
		/// These fields start at -1 here, but the constructor runs Reset, which sets the working
		/// defaults.
		/// </summary>
		private long available = -1L;
		private long linkCredit = -1L;
		private long deliveryCount = -1L;
		private long handle = -1L;
		private long remoteHandle = -1L;
		private int channel = -1;
		private int role = -1;
		private int rcvSettleMode = -1;
		private int sndSettleMode = -1;
		private String linkName = "";
		private long maxMessageSize = -1L;
		private String sourceAddress = "";
		private String targetAddress = "";
		private int linkState = -1;
		private long initialDeliveryCount = -1L;
		private bool drain = false;
		private DataMessage sendingMessage = null;
		private MessageSegment session = null;
		private int blockedFlags = 0;
		private int receiveMode = 0;
		private long maxCredit = 1024L;
		private long creditThreshold = 0L;

		#endregion

		public LinkState()
		{
			Reset();
		}

		public long GetAvailable() { return available; }
		public long GetLinkCredit() { return linkCredit; }
		public long GetDeliveryCount() { return deliveryCount; }
		public long GetHandle() { return handle; }
		public long GetRemoteHandle() { return remoteHandle; }
		public int GetRole() { return role; }
		public int GetSndSettleMode() { return sndSettleMode; }
		public int GetRcvSettleMode() { return rcvSettleMode; }
		public String GetLinkName() { return linkName; }
		public long GetMaxMessageSize() { return maxMessageSize; }
		public String GetSourceAddress() { return sourceAddress; }
		public String GetTargetAddress() { return targetAddress; }
		public int GetLinkState() { return linkState; }
		public long GetInitialDeliveryCount() { return initialDeliveryCount; }
		public bool IsDrain() { return drain; }
		public bool IsReadyToSend() { return blockedFlags == 0; }
		/// <summary>
		/// Throws when no session is set, and Reset clears it.
		/// </summary>
		public String GetSessionName() { return session.GetName(); }
		public long GetMaxCredit() { return maxCredit; }
		public long GetCreditThreshold() { return creditThreshold; }
		public DataMessage GetSendingMessage() { return sendingMessage; }
		public MessageSegment GetSession() { return session; }
		public int GetReceiveMode() { return receiveMode; }

		public void SetAvailable(long value) { available = value; }
		public void SetLinkCredit(long value) { linkCredit = value; }
		public void SetDeliveryCount(long value) { deliveryCount = value; }
		public void SetHandle(long value) { handle = value; }
		public void SetRemoteHandle(long value) { remoteHandle = value; }
		public void SetChannel(int value) { channel = value; }
		public void SetRole(int value) { role = value; }
		public void SetSndSettleMode(int value) { sndSettleMode = value; }
		public void SetRcvSettleMode(int value) { rcvSettleMode = value; }
		public void SetLinkName(String value) { linkName = value; }
		public void SetMaxMessageSize(long value) { maxMessageSize = value; }
		public void SetSourceAddress(String value) { sourceAddress = value; }
		public void SetTargetAddress(String value) { targetAddress = value; }
		public void SetLinkState(int value) { linkState = value; }
		public void SetDrain(bool value) { drain = value; }
		public void SetCreditThreshold(long value) { creditThreshold = value; }
		public void SetSendingMessage(DataMessage value) { sendingMessage = value; }
		public void SetSession(MessageSegment value) { session = value; }
		public void SetReceiveMode(int value) { receiveMode = value; }

		public bool IsSendingInProgress()
		{
			return (blockedFlags & 8) == 8;
		}

		/// <summary>
		/// Sending one message uses one credit and adds one to the delivery count. For example,
		/// credit 1024 and count 0 become 1023 and 1. The credit flag is then rechecked.
		/// </summary>
		public void ConsumeCredit()
		{
			deliveryCount++;
			linkCredit--;
			UpdateStateFlag(0);
		}

		/// <summary>
		/// Same as ConsumeCredit, but leaves the blocked flags unchanged, so a link at zero credit
		/// keeps looking unblocked until the next check.
		/// </summary>
		public void ConsumeCreditWithoutFlag()
		{
			deliveryCount++;
			linkCredit--;
		}

		/// <summary>
		/// Updates the blocking flags and returns true if the link just became ready to send.
		/// </summary>
		public bool UpdateStateFlag(int flag)
		{
			// While role is 1 (receiver), the flags are frozen and the method always returns false.
			if (role == 1)
				return false;

			bool wasReady = IsReadyToSend();
			// Flag bits: 1 is out of credit, 2 is session window used up, 4 is set by 2 and
			// cleared by 3, and 8 is send in progress, set by 4 and cleared by 5. Flags 0 and 1
			// recompute their bit from the current numbers.
			if (flag == 0)
			{
				if (linkCredit > 0L)
					blockedFlags &= ~1;
				else
					blockedFlags |= 1;
			}
			else if (flag == 1)
			{
				// Needs a session. The bit is set when the window is 0 or less.
				if (session.GetRemoteIncomingWindow() > 0L)
					blockedFlags &= ~2;
				else
					blockedFlags |= 2;
			}
			else if (flag == 2)
			{
				blockedFlags |= 4;
			}
			else if (flag == 3)
			{
				blockedFlags &= ~4;
			}
			else if (flag == 4)
			{
				blockedFlags |= 8;
			}
			else if (flag == 5)
			{
				blockedFlags &= ~8;
			}
			// Returns true only when the link moves from blocked to ready to send, not when it was
			// already ready.
			return IsReadyToSend() && !wasReady;
		}

		/// <summary>
		/// The session, sending message, blocked flags and receive mode are not copied. maxCredit is taken from
		/// the other link's current credit, not from its maxCredit.
		/// </summary>
		public void CopyFrom(LinkState other)
		{
			available = other.available;
			linkCredit = other.linkCredit;
			deliveryCount = other.deliveryCount;
			handle = other.handle;
			remoteHandle = other.remoteHandle;
			channel = other.channel;
			role = other.role;
			rcvSettleMode = other.rcvSettleMode;
			sndSettleMode = other.sndSettleMode;
			linkName = other.linkName;
			maxMessageSize = other.maxMessageSize;
			sourceAddress = other.sourceAddress;
			targetAddress = other.targetAddress;
			linkState = other.linkState;
			initialDeliveryCount = other.initialDeliveryCount;
			drain = other.drain;
			maxCredit = other.linkCredit;
			creditThreshold = other.creditThreshold;
		}

		public void Reset()
		{
			available = -1L;
			// Starts with 1024 credit, settle mode 2, a 1073741824-byte (1 GiB) message limit and
			// a credit threshold of 256.
			linkCredit = 1024L;
			deliveryCount = 0L;
			handle = -1L;
			remoteHandle = -1L;
			channel = -1;
			role = 0;
			rcvSettleMode = 0;
			sndSettleMode = 2;
			linkName = "";
			maxMessageSize = 1073741824L;
			sourceAddress = "";
			targetAddress = "";
			linkState = -1;
			initialDeliveryCount = 0L;
			drain = false;
			session = null;
			sendingMessage = null;
			blockedFlags = 0;
			receiveMode = 0;
			maxCredit = 1024L;
			creditThreshold = 256L;
		}

		/// <summary>
		/// Lists a reason for each blocked bit that is set; bit 4 adds no text. Needs a session
		/// when bit 2 is set.
		/// </summary>
		public String GetBlockedReason()
		{
			String reason = "Operation would block.";
			if ((blockedFlags & 2) == 2)
				reason = reason + " The outgoing window for session '" + session.GetName() + "' has been consumed.";
			if ((blockedFlags & 1) == 1)
				reason = reason + " All credit for link '" + linkName + "' has been consumed.";
			if ((blockedFlags & 8) == 8)
				reason = reason + " A message is already being sent (or has not yet been settled) on link '" + linkName + "'.";
			return reason;
		}
	}
}
