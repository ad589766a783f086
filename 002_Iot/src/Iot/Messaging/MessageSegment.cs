namespace Iot.Messaging {

/// <summary>
/// Session-level flow state. It holds the counters, the pending messages keyed by sequence number,
/// and the links attached to the session.
/// </summary>
internal sealed class MessageSegment : PacketBase {
	private long countdown = -1L;

	private long ticks = -1L;

	private long window = -1L;

	private long limit = -1L;

	private string label = "";

	private long credit = -1L;

	private long elapsed = -1L;

	private long maxSize = -1L;

	private int firstIndex = -1;

	private int lastIndex = -1;

	private int mode = -1;

	private long sequence = 0L;

	private NativeList messages = new NativeList();

	private NativeList sessions = new NativeList();
	public MessageSegment() {
		Reset();
	}

	public long GetCountdown() {
		return countdown;
	}

	public string GetLabel() {
		return label;
	}

	public long GetTicks() {
		return ticks;
	}

	public int GetMode() {
		return mode;
	}

	public long GetCredit() {
		return credit;
	}

	public long GetElapsed() {
		return elapsed;
	}

	public long GetMaxSize() {
		return maxSize;
	}

	public long GetWindow() {
		return window;
	}

	public int GetFirstIndex() {
		return firstIndex;
	}

	public int GetLastIndex() {
		return lastIndex;
	}

	public void SetCountdown(long value) {
		countdown = value;
	}

	public void SetLabel(string value) {
		label = value;
	}

	public void SetTicks(long value) {
		ticks = value;
	}

	public void SetMode(int value) {
		mode = value;
	}

	public void SetCredit(long value) {
		credit = value;
	}

	public void SetMaxSize(long value) {
		maxSize = value;
	}

	public void SetWindow(long value) {
		window = value;
	}

	public void SetLimit(long value) {
		limit = value;
	}

	public void SetFirstIndex(int value) {
		firstIndex = value;
	}

	public void SetLastIndex(int value) {
		lastIndex = value;
	}

	public void CopyFrom(MessageSegment other) {
		countdown = other.countdown;
		ticks = other.ticks;
		window = other.window;
		limit = other.limit;
		label = other.label;
		credit = other.credit;
		elapsed = other.elapsed;
		maxSize = other.maxSize;
		firstIndex = other.firstIndex;
		lastIndex = other.lastIndex;
		mode = other.mode;
	}

	public void Reset() {
		countdown = 2014L;
		ticks = 2014L;
		window = -1L;
		limit = -1L;
		label = "";
		credit = 0L;
		elapsed = 0L;
		maxSize = 262144L;
		firstIndex = -1;
		lastIndex = -1;
		mode = -1;
		sequence = 0L;
		messages.Clear();
		sessions.Clear();
	}

	/// <summary>
	/// Each transfer uses one unit of window. Once the window reaches 0 or below, every attached
	/// link gets state flag 1.
	/// </summary>
	public void AdvanceWindow() {
		window--;
		ticks--;
		elapsed++;
		if (window > 0L) return; else {
			int index = 0;
			while (index < sessions.Q()) {
				GetSession(index).UpdateStateFlag(1);
				index++;
			}
		}
	}

	/// <summary>
	/// Lowers countdown and raises credit by one for each call.
	/// </summary>
	public void ConsumeCredit() {
		countdown--;
		credit++;
	}

	/// <summary>
	/// Returns the current number and then increments, keeping the counter within 0 to
	/// long.MaxValue. After long.MaxValue the next number is 0.
	/// </summary>
	public long NextSequence() {
		long current = sequence;
		sequence = (sequence + 1L) & 9223372036854775807L;
		return current;
	}

	/// <summary>
	/// Stamps the message with the next sequence number, so that RemoveMessage and FindMessage can
	/// locate it later.
	/// </summary>
	public void AddMessage(DataMessage message) {
		message.SetSequenceNumberValue(NextSequence());
		messages.Add(message);
	}

	/// <summary>
	/// An unknown sequence number is ignored.
	/// </summary>
	public void RemoveMessage(long sequenceNumber) {
		DataMessage message = FindMessage(sequenceNumber);
		if (message == null) return;
		messages.Remove(message);
	}

	public DataMessage FindMessage(long sequenceNumber) {
		int index = 0;
		while (index < messages.Q()) {
			DataMessage message = (DataMessage)messages.J(index);
			if (message.GetSequenceNumber() == sequenceNumber) return message;
			index++;
		}
		return null;
	}

	public void AddSession(LinkState link) {
		sessions.Add(link);
	}

	public void RemoveSession(LinkState link) {
		sessions.Remove(link);
	}

	public int GetSessionCount() {
		return sessions.Q();
	}

	public LinkState GetSession(int index) {
		return (LinkState)sessions.J(index);
	}

	/// <summary>
	/// Returns the first link whose peer delivery count equals the value, or null if none matches.
	/// </summary>
	public LinkState FindSession(long value) {
		int index = 0;
		while (index < sessions.Q()) {
			LinkState link = (LinkState)sessions.J(index);
			if (link.GetPeerDeliveryCount() == value) return link;
			index++;
		}
		return null;
	}
}
}
