/*
 * Collects runtime counters from the gRPC client and HTTP event sources and keeps their latest
 * readings as strings in static fields readable from anywhere. When a source with one of those two
 * names appears, the listener enables it with a one-second counter interval. Each "EventCounters"
 * event then carries counter dictionaries, whose "Name" is checked against the subscribed list.
 * The matching field is overwritten with the text GetRelevantMetric extracts, so only the latest
 * reading is kept.
 */
using System.Diagnostics.Tracing;

using Client.Common.Extensions;

namespace IxdeTec.Transmission.Client.Services
{
	public class GrpcEventListener : EventListener
	{
		/// <summary>
		/// Each holds the last reported value as text and stays empty until its first counter
		/// arrives.
		/// </summary>
		public static string CurrentGrpcCalls = "";
		public static string CurrentHttpRequests = "";
		public static string Http20RequestsQueueDuration = "";
		public static string OutgoingConnectionsEstablished = "";
		public static string IncomingConnectionsEstablished = "";
		public static string Http20ConnectionsCurrentTotal = "";
		
		string[] _subscribedEventNames = new string[]
		{
				// poll-based counters
				"total-calls",
				"current-calls",
				"current-requests",
				"http20-requests-queue-duration",

				// other-metrics
				"outgoing-connections-established",
				"incoming-connections-established",
				"http20-connections-current-total"
		};

		protected override void OnEventSourceCreated(EventSource source)
		{
			if (source.Name == "Grpc.Net.Client" || source.Name == "System.Net.Http")
			{
				// "EventCounterIntervalSec" set to "1" makes the source publish its counters once
				// per second.
				EnableEvents(source, EventLevel.Verbose, EventKeywords.All, new Dictionary<string, string>
				{
					["EventCounterIntervalSec"] = "1"
				});
			}
		}

		protected override void OnEventWritten(EventWrittenEventArgs eventData)
		{
			if (eventData.EventName == "EventCounters")
			{
				foreach (var payload in eventData.Payload)
				{
					if (payload is IDictionary<string, object> counter)
					{
						// Only proceed for named events
						if (counter.TryGetValue("Name", out var nameObj) && nameObj.In(_subscribedEventNames))
						{
							var (metricName, metricValue) = GetRelevantMetric(counter);

							switch (nameObj as string)
							{
								case "current-calls":
									CurrentGrpcCalls = metricValue;
									break;
								case "current-requests":
									CurrentHttpRequests = metricValue;
									break;
								case "http20-requests-queue-duration":
									Http20RequestsQueueDuration = metricValue;
									break;
								case "outgoing-connections-established":
									OutgoingConnectionsEstablished = metricValue;
									break;
								case "incoming-connections-established":
									IncomingConnectionsEstablished = metricValue;
									break;
								case "http20-connections-current-total":
									Http20ConnectionsCurrentTotal = metricValue;
									break;
							}
						}
					}
				}
			}
		}

		static (string metricName, string metricValue) GetRelevantMetric(IDictionary<string, object> eventPayload)
		{
			string name = "";
			string value = "";

			// The display name is read but only the value is used by the caller.
			if (eventPayload.TryGetValue("DisplayName", out var displayName))
			{
				name = displayName.ToString();
			}

			// NOTE: EventCounter has values for Mean (EventCounter), Increment (IncrementingNumericEventCounter, IncrementingPollingCounter)
			if (eventPayload.TryGetValue("Mean", out var mean) || eventPayload.TryGetValue("Increment", out mean))
			{
				value = mean.ToString();
			}

			return (name, value);
		}
	}
}
