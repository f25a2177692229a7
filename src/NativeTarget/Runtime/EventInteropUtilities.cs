using System;
using System.Collections.Generic;
using NationalInstruments.DataTypes;

namespace NationalInstruments.NativeTarget.Runtime
{
	/// <summary>
	/// Utilities for interoping with native run-time engine events.
	/// </summary>
	public static class EventInteropUtilities
	{
		/// <summary>
		/// Event source for dynamic LabVIEW events.
		/// </summary>
		public const uint EventSourceId = 1000;

		/// <summary>
		/// Mask used to indicate a dynamic LabVIEW UI event.
		/// </summary>
		public const uint DynamicUIEventMask = 0x00400000;

		/// <summary>
		/// Event kind for an application level event.
		/// </summary>
		public const int EventKindApplicationEvent = 0;

		/// <summary>
		/// Event kind for a UI level event.
		/// </summary>
		public const int EventKindUIEvent = 1;

		/// <summary>
		/// Event kind for a registered static event.
		/// </summary>
		public const int EventKindRegisteredStaticEvent = 1000;

		/// <summary>
		/// Event kind for a non-UDR dynamic event.
		/// </summary>
		public const int EventKindNonUdrDynamicEvent = 1001;

		/// <summary>
		/// The ID of the LabVIEW predefined application event.
		/// </summary>
		public const uint ApplicationEventId = 1;

		/// <summary>
		/// Given an instance limit returns a native instance limit value. This
		/// preserves flags already set by older runtimes that might be used
		/// for future features.
		/// </summary>
		/// <param name="instanceLimit">The instance limit to convert.</param>
		/// <returns>Corresponding native instance limit value.</returns>
		public static int NativeInstanceLimitFromInstanceLimit(int instanceLimit)
		{
			// Bit 2 is always set and the limit sits from bit 8 up, so the low byte is left for
			// flags. For example, a limit of 3 gives 4 | (3 << 8) = 772.
			const int lossyLimitFlagMask = 4, lossyLimitValueShift = 8;
			return lossyLimitFlagMask | (instanceLimit << lossyLimitValueShift);
		}

		/// <summary>
		/// Converts an event code into a native event code. Native event codes are what the LabVIEW UI
		/// thread uses and it sometimes has namespace complications with other event codes.
		/// </summary>
		/// <param name="eventCode">The event code to convert</param>
		/// <param name="isFilterable">True if the event is a filter event</param>
		/// <param name="isNotifiable">True if the event is a notify event</param>
		/// <returns>The native event code</returns>
		public static uint NativeEventCodeFromEventCode(uint eventCode, bool isFilterable, bool isNotifiable)
		{
			// Does not work for the predefined static event.
			const uint notifyEventMask = 0x40000000;
			const uint filterEventMask = 0x80000000;
			
			// The top two bits carry the filter and notify flags. The event code itself must fit
			// in the lower 30 bits, or it will collide with them.
			uint nativeEventCode = eventCode;
			if (isFilterable)
			{
				// Bit 31 is set. A code that is both filterable and notifiable gets both top bits,
				// for example 5 becomes 0xC0000005.
				nativeEventCode |= filterEventMask;
			}
			if (isNotifiable)
			{
				nativeEventCode |= notifyEventMask;
			}
			return nativeEventCode;
		}

		/// <summary>
		/// Converts a native event code into an event code. Event codes are what the native event interop
		/// layer sends up and are also what the LabVIEW code is doing.
		/// </summary>
		/// <param name="nativeEventCode">The native event code to convert.</param>
		/// <returns>The event code</returns>
		public static uint EventCodeFromNativeEventCode(uint nativeEventCode)
		{
            // This clears the filter and notify bits set by NativeEventCodeFromEventCode, for
            // example 0xC0000005 becomes 5. Any other bits, such as DynamicUIEventMask, are kept.
            return 0x3FFFFFFF & nativeEventCode;
		}

		/// <summary>
		/// Returns the native event index for a particular dynamic event.
		/// </summary>
		/// <param name="dynamicEventIndex">The event index.</param>
		/// <param name="eventsAndClusters">List of events and clusters for the udr.</param>
		/// <param name="eventsOnly">List of events only for the udr.</param>
		/// <returns>Natively indexed event for the provided dynamic event.</returns>
		public static int NativeEventIndexFromEventIndex(
            int dynamicEventIndex,
			IList<NIType> eventsAndClusters,
            IList<NIType> eventsOnly)
		{
			// No need to convert if we're only passing events.
			if (eventsAndClusters.Count == eventsOnly.Count)
			{
				// When the lists have the same length they are taken to hold the same events in
				// the same order, so the index carries over directly and is only shifted to
				// 1-based.
				return dynamicEventIndex + 1; // Native events are 1-based
			}

			if (eventsOnly.Count <= dynamicEventIndex)
			{
				throw new ArgumentException("The specified events list does not contain this event");
			}

			// The event is looked up by type in the list that mixes events and clusters, so its
			// native position takes any clusters placed before it into account.
			var eventType = eventsOnly[dynamicEventIndex];
			int eventListIndex = eventsAndClusters.IndexOf(eventType);

			// Native events are 1-based
			if (eventListIndex < 0)
			{
				throw new ArgumentException("The specified eventsAndClusters list does not contain this event");
			}
			return eventListIndex + 1;
		}
	}
}
