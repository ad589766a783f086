/*
 * Tracks one session's flow-control counters, its channel numbers, and the messages and links it
 * owns. AdvanceWindow counts one outgoing transfer against the windows and ConsumeCredit one
 * incoming. AddMessage stamps each message with the next delivery id so that RemoveMessage and
 * FindMessage can look it up later. When the peer's incoming window runs out, every link in the
 * list is flagged through UpdateStateFlag.
 */
namespace Iot.Messaging {

/// <summary>
/// Session-level flow state. It holds the counters, the pending messages keyed by delivery id,
/// and the links attached to the session.
/// </summary>
internal sealed class MessageSegment : PacketBase {
	/// <summary>
	/// These -1 initial values are overwritten at once, because the constructor calls Reset.
	/// </summary>
	private long incomingWindow = -1L;

	private long outgoingWindow = -1L;

	private long remoteIncomingWindow = -1L;

	private long remoteOutgoingWindow = -1L;

	private string name = "";

	private long nextIncomingId = -1L;

	private long nextOutgoingId = -1L;

	private long handleMax = -1L;

	private int state = -1;

	private int remoteChannel = -1;

	private int channel = -1;

	private long nextDeliveryId = 0L;

	private NativeList messages = new NativeList();

	private NativeList links = new NativeList();
	public MessageSegment() {
		Reset();
	}

	public long GetIncomingWindow() {
		return incomingWindow;
	}

	public string GetName() {
		return name;
	}

	public long GetOutgoingWindow() {
		return outgoingWindow;
	}

	public int GetChannel() {
		return channel;
	}

	public long GetNextIncomingId() {
		return nextIncomingId;
	}

	public long GetNextOutgoingId() {
		return nextOutgoingId;
	}

	public long GetHandleMax() {
		return handleMax;
	}

	public long GetRemoteIncomingWindow() {
		return remoteIncomingWindow;
	}

	public int GetState() {
		return state;
	}

	public int GetRemoteChannel() {
		return remoteChannel;
	}

	public void SetIncomingWindow(long value) {
		incomingWindow = value;
	}

	public void SetName(string value) {
		name = value;
	}

	public void SetOutgoingWindow(long value) {
		outgoingWindow = value;
	}

	public void SetChannel(int value) {
		channel = value;
	}

	public void SetNextIncomingId(long value) {
		nextIncomingId = value;
	}

	public void SetHandleMax(long value) {
		handleMax = value;
	}

	public void SetRemoteIncomingWindow(long value) {
		remoteIncomingWindow = value;
	}

	public void SetRemoteOutgoingWindow(long value) {
		remoteOutgoingWindow = value;
	}

	public void SetState(int value) {
		state = value;
	}

	public void SetRemoteChannel(int value) {
		remoteChannel = value;
	}

	public void CopyFrom(MessageSegment other) {
		// Copies counters, name, state and channels only; nextDeliveryId, messages and links stay
		// as they were.
		incomingWindow = other.incomingWindow;
		outgoingWindow = other.outgoingWindow;
		remoteIncomingWindow = other.remoteIncomingWindow;
		remoteOutgoingWindow = other.remoteOutgoingWindow;
		name = other.name;
		nextIncomingId = other.nextIncomingId;
		nextOutgoingId = other.nextOutgoingId;
		handleMax = other.handleMax;
		state = other.state;
		remoteChannel = other.remoteChannel;
		channel = other.channel;
	}

	public void Reset() {
		// Both local windows start at 2014, handleMax at 262144 and ids at 0, while the remote
		// windows stay at -1 until set.
		incomingWindow = 2014L;
		outgoingWindow = 2014L;
		remoteIncomingWindow = -1L;
		remoteOutgoingWindow = -1L;
		name = "";
		nextIncomingId = 0L;
		nextOutgoingId = 0L;
		handleMax = 262144L;
		state = -1;
		remoteChannel = -1;
		channel = -1;
		nextDeliveryId = 0L;
		messages.Clear();
		links.Clear();
	}

	public void AdvanceWindow() {
		// Each call spends one unit of the peer's incoming window and of the local outgoing
		// window. When the peer's window drops to 0 or below, every attached link gets
		// UpdateStateFlag(1): with the window at 1, one call leaves 0 and flags the links, and
		// with the window still unset at -1 the first call already flags them.
		remoteIncomingWindow--;
		outgoingWindow--;
		nextOutgoingId++;
		if (remoteIncomingWindow > 0L) return; else {
			int index = 0;
			while (index < links.GetCount()) {
				GetLink(index).UpdateStateFlag(1);
				index++;
			}
		}
	}

	/// <summary>
	/// Lowers the incoming window and raises the next incoming id by one for each call.
	/// </summary>
	public void ConsumeCredit() {
		incomingWindow--;
		nextIncomingId++;
	}

	public long NextDeliveryId() {
		long current = nextDeliveryId;
		// The mask keeps the id non-negative: after long.MaxValue the unchecked add overflows, and
		// the mask brings it back to 0.
		nextDeliveryId = (nextDeliveryId + 1L) & 9223372036854775807L;
		return current;
	}

	/// <summary>
	/// Stamps the message with the next delivery id, so that RemoveMessage and FindMessage can
	/// locate it later.
	/// </summary>
	public void AddMessage(DataMessage message) {
		message.SetDeliveryId(NextDeliveryId());
		messages.Add(message);
	}

	/// <summary>
	/// An unknown delivery id is ignored.
	/// </summary>
	public void RemoveMessage(long deliveryId) {
		DataMessage message = FindMessage(deliveryId);
		if (message == null) return;
		messages.Remove(message);
	}

	public DataMessage FindMessage(long deliveryId) {
		// Linear scan; if two messages share an id, the one added first is returned.
		int index = 0;
		while (index < messages.GetCount()) {
			DataMessage message = (DataMessage)messages.GetItem(index);
			if (message.GetDeliveryId() == deliveryId) return message;
			index++;
		}
		return null;
	}

	public void AddLink(LinkState link) {
		links.Add(link);
	}

	public void RemoveLink(LinkState link) {
		links.Remove(link);
	}

	public int GetLinkCount() {
		return links.GetCount();
	}

	public LinkState GetLink(int index) {
		return (LinkState)links.GetItem(index);
	}

	/// <summary>
	/// Returns the first link whose remote handle equals the value, or null if none matches.
	/// </summary>
	public LinkState FindLinkByRemoteHandle(long remoteHandle) {
		int index = 0;
		while (index < links.GetCount()) {
			LinkState link = (LinkState)links.GetItem(index);
			if (link.GetRemoteHandle() == remoteHandle) return link;
			index++;
		}
		return null;
	}
}
}
