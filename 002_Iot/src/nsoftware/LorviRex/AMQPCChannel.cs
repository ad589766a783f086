using System;
using System.Collections;
using System.Collections.Generic;
using Iot.Messaging;

namespace nsoftware.LorviRex {
	/// <summary>An open channel of the Amqpclassic component.</summary>
	public class AMQPCChannel {
		private Channel obj;

		internal AMQPCChannel(Channel obj) {
			this.obj = obj;
		}

		internal Channel Unwrap() {
			return obj;
		}

		/// <summary>The name the channel was created with.</summary>
		public string Name {
			get { return obj.GetChannelName(); }
		}

		/// <summary>Whether the channel accepts messages from the server (see SetChannelAccept).</summary>
		public bool Accept {
			get { return obj.IsFlowActive(); }
		}

		/// <summary>Whether the channel can send a message now.</summary>
		public bool ReadyToSend {
			get { return obj.HasNoStateFlags(); }
		}
	}

	/// <summary>
	/// A typed view over the connection's channel list. Items are wrapped on read; a read-only list
	/// refuses changes.
	/// </summary>
	public sealed class AMQPCChannelList : IEnumerable<AMQPCChannel> {
		private NativeList m_List;
		private bool readOnly;

		internal AMQPCChannelList(NativeList list, bool readOnly) {
			m_List = list;
			this.readOnly = readOnly;
		}

		public int Count { get { return m_List.Count; } }

		public bool IsReadOnly { get { return readOnly; } }

		public AMQPCChannel this[int index] {
			get { return new AMQPCChannel((Channel)m_List[index]); }
		}

		public IEnumerator<AMQPCChannel> GetEnumerator() {
			for (int i = 0; i < m_List.Count; i++) yield return this[i];
		}

		IEnumerator IEnumerable.GetEnumerator() {
			return GetEnumerator();
		}
	}
}
