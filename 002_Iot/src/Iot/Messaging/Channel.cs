/*
 * Holds the state of one messaging channel in plain fields that other code reads and writes
 * through getters and setters. Consumers live in a list searched linearly by tag. A bit set of
 * blocking flags changes only through UpdateStateFlags, and DescribeBlockReason turns bits 2 and 4
 * into text. Publish sequence numbers come from a counter starting at 1.
 */
using System;

namespace Iot.Messaging{
	/// <summary>
	/// Per-channel state: flow flag, mode, consumers, publish sequence numbers, the messages being
	/// sent and received, and the blocking flags that decide whether sending may proceed.
	/// </summary>
	internal sealed class Channel : PacketBase {
		
		bool flowActive=true;
		private int channelMode = 0;
		private String channelName="";
		private int channelId = 0;
		private int openState=-1;
		private String expectedReply = "";
		private NativeList consumersTable = new NativeList();
		private long nextSequence = 1;
		private MessageProperties outgoingMessage = null;
		private MessageProperties incomingMessage = null;
		private int contentState=0;
		
		
		int stateFlags=0;

		public bool IsFlowActive(){
		return flowActive;
		}

		public String GetChannelName(){
			return channelName;
		}
		public int GetChannelMode(){
			return channelMode;
		}
		public int GetChannelId(){
			return channelId;
		}
		
		public int GetOpenState(){
			return openState;
		}
		
		public String GetExpectedReply(){
			return this.expectedReply;
		}

		public void SetFlowActive(bool flowActive){
			this.flowActive=flowActive;
		}
		public void SetChannelName(String value){
			channelName=value;
		}
		public void SetChannelId(int value){
			channelId = value;
		}
		
		public void SetOpenState(int state){
			openState=state;
		}

		public void SetExpectedReply(String value){
			this.expectedReply = value;
		}

		/// <summary>
		/// Any mode outside 0 to 2 throws with code 202 and leaves the current mode unchanged.
		/// </summary>
		public void SetChannelMode(int value){
			if (value < 0 || value > 2) {
				throw new AmqpException(202, "Invalid channel mode; must be 0, 1, or 2.");
			}
			channelMode=value;
		}

		public void AddConsumer(String consumerTag, bool noack) {
			consumersTable.Add(new Consumer(consumerTag, noack));
		}
		public bool GetConsumerNoAck(String consumerTag) {
			int index = FindConsumerIndex(consumerTag);
			if (index >= 0) {
				return ((Consumer) consumersTable.GetItem(index)).GetNoAck();
			}
			throw new AmqpException(202, "No consumer with consumer tag '" + consumerTag + "' exists.");
		}

		/// <summary>
		/// Removes only the first consumer with this tag. It does nothing if no consumer matches.
		/// </summary>
		public void RemoveConsumer(String consumerTag) {
			int index = FindConsumerIndex(consumerTag);
			if (index >= 0) {
				consumersTable.RemoveItem(index);
			}
		}

		/// <summary>
		/// Returns the index of the first consumer whose tag equals the argument, or -1 if none
		/// does.
		/// </summary>
		public int FindConsumerIndex(String consumerTag) {
			for (int i = 0; i < consumersTable.GetCount(); ++i) {
				Consumer consumerData = (Consumer) consumersTable.GetItem(i);
				if (consumerData.GetTag().Equals(consumerTag)) {
					return i;
				}
			}
			return -1;
		}

		/// <summary>
		/// Returns the current value, then advances the counter. The mask keeps the counter
		/// non-negative, so after long.MaxValue is handed out it wraps to 0 rather than to a
		/// negative number.
		/// </summary>
		public long NextSequenceNumber() {
			long id = nextSequence;
			nextSequence = (nextSequence + 1) & 0x7fffffffffffffffL;
			return id;
		}

		/// <summary>
		/// Codes 1 and 2 set and clear bit 1, 3 and 4 set and clear bit 2, 6 and 5 set and clear
		/// bit 4; other codes change nothing. Returns true only when this call cleared the last set
		/// flag. For example, flags 2 with code 4 become 0, giving true, while flags 0 with code 2
		/// stay 0, giving false.
		/// </summary>
		public bool UpdateStateFlags(int state) {
			bool wasFree = HasNoStateFlags();
			if (state == 2) {
				stateFlags = (stateFlags & ~1);
			} else if (state == 1) {
				stateFlags = stateFlags | 1;
			} else if (state == 3) {
				stateFlags = stateFlags | 2;
			} else if (state == 4) {
				stateFlags = (stateFlags & ~2);
			} else if (state == 6) {
				stateFlags = stateFlags | 4;
			} else if (state == 5) {
				stateFlags = (stateFlags & ~4);
			}
			return HasNoStateFlags() && !wasFree;
		}

		public bool HasNoStateFlags() {
			return stateFlags == 0;
		}

		/// <summary>
		/// Only bits 2 and 4 add text; with bit 1 alone the message is just the opening phrase.
		/// </summary>
		public String DescribeBlockReason() {
			String message = "Operation would block;";
			if ((stateFlags & 2) == 2) {
				message = message + " a message is already being sent on channel '" + channelName + "'.";
			}
			if ((stateFlags & 4) == 4) {
				message = message + " the server is not currently accepting messages channel '" + channelName + "'.";
			}
			return message;
		}

		public MessageProperties GetOutgoingMessage() {
			return outgoingMessage;
		}

		public void SetOutgoingMessage(MessageProperties message) {
			outgoingMessage = message;
		}

		public MessageProperties GetIncomingMessage() {
			return incomingMessage;
		}

		public void SetIncomingMessage(MessageProperties message) {
			incomingMessage = message;
		}

		public int GetContentState() {
			return contentState;
		}

		public void SetContentState(int state) {
			contentState = state;
		}
		
		public bool IsGetNoAck(){
			return this.getNoAck;
		}

		public void SetGetNoAck(bool noAck){
			this.getNoAck=noAck;
		}
		private bool getNoAck=false;
	} //class
} // namespace
