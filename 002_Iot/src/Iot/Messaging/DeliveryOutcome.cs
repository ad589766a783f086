using System;

namespace Iot.Messaging {
	/// <summary>
	/// Delivery outcome (accepted, rejected, released, modified or received).
	/// </summary>
	internal sealed class DeliveryOutcome: AmqpData
	{
		/// <summary>
		/// Maps the descriptor to an outcome kind: 36 gives 0, 37 gives 1, 38 gives 2, 39 gives 3,
		/// 35 gives 4, and any other descriptor gives -1. Kind 1 carries an error, and kind 3
		/// carries flags and annotations.
		/// </summary>
		public int GetOutcomeKind()
		{
			switch (GetDescriptorULong())
			{
				case 36:
					return 0;
				case 37:
					return 1;
				case 38:
					return 2;
				case 39:
					return 3;
				case 35:
					return 4;
				default:
					return -1;
			}
		}

		/// <summary>
		/// Encodes this outcome for sending over the wire.
		/// </summary>
		public override byte[] Encode()
		{
			// Builds the descriptor and fields from mOutcomeKind just before encoding. Kinds 0 and
			// 2 use type code 69 and carry no fields. Kind 4 and unknown kinds leave the current
			// contents unchanged.
			switch (mOutcomeKind)
			{
				case 0:
					SetDescriptor(AmqpData.CreateULong(36L));
					base.SetTypeCode(69);
					break;
				case 1:
					SetDescriptor(AmqpData.CreateULong(37L));
					base.SetTypeCode(192);
					// The rejected outcome puts its error condition and description into field 0.
					SetItem(new ErrorCondition(mErrorCondition, mErrorDescription), 0);
					break;
				case 2:
					SetDescriptor(AmqpData.CreateULong(38L));
					base.SetTypeCode(69);
					break;
				case 3:
					SetDescriptor(AmqpData.CreateULong(39L));
					base.SetTypeCode(192);
					SetItem(AmqpData.CreateBoolean(mDeliveryFailed), 0);
					SetItem(AmqpData.CreateBoolean(mUndeliverableHere), 1);
					// Annotations are added only when they are non-empty. They must parse as a
					// JSON map, or AmqpException 202 is thrown before any encoding.
					if (!EncodingHelper.IsNullOrEmpty(mMessageAnnotations))
					{
						AmqpData annotations = new AmqpData();
						annotations.FromJson(mMessageAnnotations);
						if (annotations.IsMap())
							SetItem(annotations, 2);
						else
							throw new AmqpException(202, "Invalid JSON supplied for modified message annotations.");
					}
					break;
			}
			return base.Encode();
		}

		/// <summary>
		/// Clears all request state and the handler flag. It also calls
		/// AmqpData.Reset, which clears the descriptor, type code and items.
		/// </summary>
		public void ResetOutcome()
		{
			Reset();
			mErrorCondition = "";
			mErrorDescription = "";
			mDeliveryFailed = false;
			mUndeliverableHere = false;
			mMessageAnnotations = "";
			mOutcomeKind = 0;
			mCanUseSetFunctions = false;
		}

		///<summary>
		/// Sets the error condition to send with a rejected message disposition.
		/// This function may only be called within a MessageIn event handler.
		/// </summary>
		/// <exception cref="AmqpException">Called outside of the MessageIn event handler.</exception>
		public void SetRejectErrorCondition(String errorCondition)
		{
			// Throws 606 unless SetInMessageHandler(true) has marked the call as being inside the
			// MessageIn handler.
			CheckCanSetProperty("RejectErrorCondition");
			mErrorCondition = errorCondition;
		}

		/// <summary>
		/// Sets the error description that will be sent with a rejected message disposition.
		/// This function may only be called within a MessageIn event handler.
		/// </summary>
		/// <exception cref="AmqpException">Called outside of the MessageIn event handler.</exception>
		public void SetRejectErrorDescription(String errorDescription)
		{
			CheckCanSetProperty("RejectErrorDescription");
			mErrorDescription = errorDescription;
		}

		/// <summary>
		/// Sets the DeliveryFailed flag sent with a modified message disposition.
		/// This function may only be called within a MessageIn event handler.
		/// </summary>
		/// <exception cref="AmqpException">Called outside of the MessageIn event handler.</exception>
		public void SetModifiedDeliveryFailed(bool deliveryFailed)
		{
			CheckCanSetProperty("ModifiedDeliveryFailed");
			mDeliveryFailed = deliveryFailed;
		}

		/// <summary>
		/// Sets the UndeliverableHere flag sent with a modified message disposition.
		/// This function may only be called within a MessageIn event handler.
		/// </summary>
		/// <exception cref="AmqpException">Called outside of the MessageIn event handler.</exception>
		public void SetModifiedUndeliverableHere(bool undeliverableHere)
		{
			CheckCanSetProperty("ModifiedUndeliverableHere");
			mUndeliverableHere = undeliverableHere;
		}

		/// <summary>
		/// Sets the message annotations (as JSON) sent with a modified message disposition.
		/// This function may only be called within a MessageIn event handler.
		/// </summary>
		/// <exception cref="AmqpException">Called outside of the MessageIn event handler.</exception>
		public void SetModifiedMessageAnnotations(String messageAnnotations)
		{
			CheckCanSetProperty("ModifiedMessageAnnotations");
			mMessageAnnotations = messageAnnotations;
		}

		/// <summary>
		/// Sets the outcome kind that will be encoded.
		/// </summary>
		public void SetOutcomeKind(int outcome)
		{
			mOutcomeKind = outcome;
		}

		/// <summary>
		/// Returns the rejection condition, or an empty string when this is not kind 1 or no error
		/// is present.
		/// </summary>
		public String GetRejectErrorCondition()
		{
			if (GetOutcomeKind() != 1)
				return "";
			ErrorCondition error = ErrorCondition.FromDescribedValue(GetItem(0));
			if (error == null)
				return "";
			return error.GetCondition();
		}

		/// <summary>
		/// Returns the rejection description; the same empty-string rules apply as for the
		/// condition.
		/// </summary>
		public String GetRejectErrorDescription()
		{
			if (GetOutcomeKind() != 1)
				return "";
			ErrorCondition error = ErrorCondition.FromDescribedValue(GetItem(0));
			if (error == null)
				return "";
			return error.GetDescription();
		}

		/// <summary>
		/// Reads field 0, the delivery-failed flag, only for the modified outcome (kind 3);
		/// otherwise returns false.
		/// </summary>
		public bool GetModifiedDeliveryFailed()
		{
			return GetOutcomeKind() == 3 ? BooleanOr(GetItem(0), false) : false;
		}

		/// <summary>
		/// Reads field 1, the undeliverable-here flag, only for kind 3; otherwise returns false.
		/// </summary>
		public bool GetModifiedUndeliverableHere()
		{
			return GetOutcomeKind() == 3 ? BooleanOr(GetItem(1), false) : false;
		}

		public String GetModifiedMessageAnnotations(bool pretty)
		{
			return GetOutcomeKind() == 3 && GetItem(2) != null ? GetItem(2).ToJson(pretty) : "";
		}

		/// <summary>
		/// Toggles whether the Set methods are allowed. Set it true on
		/// entering the MessageIn handler and false on leaving.
		/// </summary>
		public void SetInMessageHandler(bool isInMessageEventHandler)
		{
			mCanUseSetFunctions = isInMessageEventHandler;
		}

		private void CheckCanSetProperty(string errorPrefix)
		{
			if (!mCanUseSetFunctions)
				throw new AmqpException(606, errorPrefix + " cannot be set outside of the MessageIn event handler.");
		}

		#region Private Fields

		//State of Message Disposition Request
		private String mErrorCondition = "";
		private String mErrorDescription = "";
		private bool mDeliveryFailed = false;
		private bool mUndeliverableHere = false;
		private String mMessageAnnotations = "";
		private int mOutcomeKind = 0;
		private bool mCanUseSetFunctions = false;

		#endregion

		public DeliveryOutcome()
		{
		}
	}
}
