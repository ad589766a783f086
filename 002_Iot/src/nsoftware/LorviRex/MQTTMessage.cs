using System;
using System.ComponentModel;
using Iot.Messaging;

namespace nsoftware.LorviRex {
  /// <summary>
  /// Read-only view of a message in IncomingMessages or OutgoingMessages (QoS 1 and 2 messages
  /// that are not fully acknowledged).
  /// </summary>
  [TypeConverter(typeof(ExpandableObjectConverter))]
  public class MQTTMessage {
    private PublishPacket obj = null;

    /// <summary>
    /// Shares the passed packet without copying it.
    /// </summary>
    internal MQTTMessage(PublishPacket obj) {
      this.obj = obj;
    }

    internal PublishPacket Unwrap() {
      return obj;
    }

    /// <summary>
    /// The packet id of the message.
    /// </summary>
    public int PacketId {
      get { return obj.GetPacketId(); }
    }

    /// <summary>
    /// The topic of the message.
    /// </summary>
    public string Topic {
      get { return obj.GetTopic(); }
    }

    /// <summary>
    /// The QoS of the message.
    /// </summary>
    public int QOS {
      get { return obj.GetQos(); }
    }

    /// <summary>
    /// The payload of the message as UTF-8 text.
    /// </summary>
    public string Message {
      get { return EncodingHelper.BytesToString(obj.ReadPayload()); }
    }
  }
}
