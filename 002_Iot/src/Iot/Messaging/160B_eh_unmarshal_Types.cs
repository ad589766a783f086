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

		public String IsNull()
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
		private long linkHandle = -1L;
		private long linkCredit = -1L;
		private long deliveryCount = -1L;
		private long remoteCredit = -1L;
		private long peerDeliveryCount = -1L;
		private int pendingValue = -1;
		private int linkState = -1;
		private int linkRole = -1;
		private int settleMode = -1;
		private String linkName = "";
		private long maxMessageSize = -1L;
		private String sourceAddress = "";
		private String targetAddress = "";
		private int errorCode = -1;
		private long negotiatedSize = -1L;
		private bool attached = false;
		private DataMessage linkEndpoint = null;
		private MessageSegment sessionEndpoint = null;
		private int blockedFlags = 0;
		private int unsettledCount = 0;
		private long maxCredit = 1024L;
		private long outgoingBufferSize = 0L;

		#endregion

		public LinkState()
		{
			Reset();
		}

		public long GetLinkHandle() { return linkHandle; }
		public long GetLinkCredit() { return linkCredit; }
		public long GetDeliveryCount() { return deliveryCount; }
		public long GetRemoteCredit() { return remoteCredit; }
		public long GetPeerDeliveryCount() { return peerDeliveryCount; }
		public int GetLinkState() { return linkState; }
		public int GetSettleMode() { return settleMode; }
		public int GetLinkRole() { return linkRole; }
		public String GetLinkName() { return linkName; }
		public long GetMaxMessageSize() { return maxMessageSize; }
		public String GetSourceAddress() { return sourceAddress; }
		public String GetTargetAddress() { return targetAddress; }
		public int GetErrorCode() { return errorCode; }
		public long GetNegotiatedSize() { return negotiatedSize; }
		public bool IsAttached() { return attached; }
		public bool IsIdle() { return blockedFlags == 0; }
		/// <summary>
		/// Throws when no session endpoint is set, and Reset clears it.
		/// </summary>
		public String GetSessionName() { return sessionEndpoint.GetLabel(); }
		public long GetMaxCredit() { return maxCredit; }
		public long GetOutgoingBufferSize() { return outgoingBufferSize; }
		public DataMessage GetLinkEndpoint() { return linkEndpoint; }
		public MessageSegment GetSessionEndpoint() { return sessionEndpoint; }
		public int GetUnsettledCount() { return unsettledCount; }

		public void SetLinkHandle(long value) { linkHandle = value; }
		public void SetLinkCredit(long value) { linkCredit = value; }
		public void SetDeliveryCount(long value) { deliveryCount = value; }
		public void SetRemoteCredit(long value) { remoteCredit = value; }
		public void SetPeerDeliveryCount(long value) { peerDeliveryCount = value; }
		public void SetPendingValue(int value) { pendingValue = value; }
		public void SetLinkState(int value) { linkState = value; }
		public void SetSettleMode(int value) { settleMode = value; }
		public void SetLinkRole(int value) { linkRole = value; }
		public void SetLinkName(String value) { linkName = value; }
		public void SetMaxMessageSize(long value) { maxMessageSize = value; }
		public void SetSourceAddress(String value) { sourceAddress = value; }
		public void SetTargetAddress(String value) { targetAddress = value; }
		public void SetErrorCode(int value) { errorCode = value; }
		public void SetAttached(bool value) { attached = value; }
		public void SetOutgoingBufferSize(long value) { outgoingBufferSize = value; }
		public void SetLinkEndpoint(DataMessage value) { linkEndpoint = value; }
		public void SetSessionEndpoint(MessageSegment value) { sessionEndpoint = value; }
		public void SetUnsettledCount(int value) { unsettledCount = value; }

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
		/// Updates the blocking flags and returns true if the link just became idle.
		/// </summary>
		public bool UpdateStateFlag(int flag)
		{
			// While linkState is 1, the flags are frozen and the method always returns false.
			if (linkState == 1)
				return false;

			bool wasIdle = IsIdle();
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
				// Needs a session endpoint. The bit is set when the window is 0 or less.
				if (sessionEndpoint.GetWindow() > 0L)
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
			// Returns true only when the link moves from blocked to idle, not when it was already
			// idle.
			return IsIdle() && !wasIdle;
		}

		/// <summary>
		/// The endpoints, blocked flags and unsettled count are not copied. maxCredit is taken from
		/// the other link's current credit, not from its maxCredit.
		/// </summary>
		public void CopyFrom(LinkState other)
		{
			linkHandle = other.linkHandle;
			linkCredit = other.linkCredit;
			deliveryCount = other.deliveryCount;
			remoteCredit = other.remoteCredit;
			peerDeliveryCount = other.peerDeliveryCount;
			pendingValue = other.pendingValue;
			linkState = other.linkState;
			linkRole = other.linkRole;
			settleMode = other.settleMode;
			linkName = other.linkName;
			maxMessageSize = other.maxMessageSize;
			sourceAddress = other.sourceAddress;
			targetAddress = other.targetAddress;
			errorCode = other.errorCode;
			negotiatedSize = other.negotiatedSize;
			attached = other.attached;
			maxCredit = other.linkCredit;
			outgoingBufferSize = other.outgoingBufferSize;
		}

		public void Reset()
		{
			linkHandle = -1L;
			// Starts with 1024 credit, settle mode 2, a 1073741824-byte (1 GiB) message limit and
			// a 256 outgoing buffer.
			linkCredit = 1024L;
			deliveryCount = 0L;
			remoteCredit = -1L;
			peerDeliveryCount = -1L;
			pendingValue = -1;
			linkState = 0;
			linkRole = 0;
			settleMode = 2;
			linkName = "";
			maxMessageSize = 1073741824L;
			sourceAddress = "";
			targetAddress = "";
			errorCode = -1;
			negotiatedSize = 0L;
			attached = false;
			sessionEndpoint = null;
			linkEndpoint = null;
			blockedFlags = 0;
			unsettledCount = 0;
			maxCredit = 1024L;
			outgoingBufferSize = 256L;
		}

		/// <summary>
		/// Lists a reason for each blocked bit that is set; bit 4 adds no text. Needs a session
		/// endpoint when bit 2 is set.
		/// </summary>
		public String GetBlockedReason()
		{
			String reason = "Operation would block.";
			if ((blockedFlags & 2) == 2)
				reason = reason + " The outgoing window for session '" + sessionEndpoint.GetLabel() + "' has been consumed.";
			if ((blockedFlags & 1) == 1)
				reason = reason + " All credit for link '" + linkName + "' has been consumed.";
			if ((blockedFlags & 8) == 8)
				reason = reason + " A message is already being sent (or has not yet been settled) on link '" + linkName + "'.";
			return reason;
		}
	}
}
