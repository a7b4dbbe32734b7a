/*
 * Fetches the calendar items in a date range from Exchange Web Services over SOAP, logging in with
 * a user name and password. The public method builds an HTTPS binding with Basic authentication
 * and a client for the fixed Office 365 endpoint, then passes a calendar view to the private
 * overload. That overload sends one FindItem request against the mailbox's calendar folder and
 * reads only the first response message. A non-success response becomes an exception.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using Exchange365WS;

namespace ClientPlugins.Timelines.ExchangeCalendar.LegacyApi {
	public class ExchangeCalendarService {
		public static IEnumerable<CalendarItemType> GetCalendarItems(string username, string password, DateTime from, DateTime to) {
			Uri address = new Uri("https://outlook.office365.com/EWS/Exchange.asmx");
			// Transport mode sends the SOAP messages over HTTPS, and the credentials set below go
			// in an HTTP Basic authorization header.
			BasicHttpBinding binding = new BasicHttpBinding {
				Security = {
					Mode = BasicHttpSecurityMode.Transport,
					Transport = {
						ClientCredentialType = HttpClientCredentialType.Basic
					}
				}
			};
			EndpointAddress endpointAddress = new EndpointAddress(address);
			ExchangeServicePortTypeClient exchangeServicePortTypeClient = new ExchangeServicePortTypeClient(binding, endpointAddress);
			exchangeServicePortTypeClient.ClientCredentials.UserName.UserName = username;
			exchangeServicePortTypeClient.ClientCredentials.UserName.Password = password;
			// As the cloud calendar's request, at most 1000 items come back.
			CalendarViewType calendarView = new CalendarViewType {
				StartDate = from,
				EndDate = to,
				MaxEntriesReturned = 1000,
				MaxEntriesReturnedSpecified = true
			};
			// The client is closed after its call, or aborted when the call fails.
			try {
				IEnumerable<CalendarItemType> calendarItems = GetCalendarItems(exchangeServicePortTypeClient, calendarView);
				exchangeServicePortTypeClient.Close();
				return calendarItems;
			} catch {
				exchangeServicePortTypeClient.Abort();
				throw;
			}
		}

		private static IEnumerable<CalendarItemType> GetCalendarItems(ExchangeServicePortTypeClient client, CalendarViewType calendarView) {
			FindItemType findItemType = new FindItemType();
			// The folder id is created empty here; its Id is set to the calendar folder further
			// down through a cast.
			findItemType.ParentFolderIds = new DistinguishedFolderIdType[1] {
				new DistinguishedFolderIdType()
			};
			findItemType.ItemShape = new ItemResponseShapeType {
				BaseShape = DefaultShapeNamesType.AllProperties
			};
			// Shallow traversal looks only at items directly in the calendar folder, not in
			// subfolders.
			findItemType.Traversal = ItemQueryTraversalType.Shallow;
			findItemType.Item = calendarView;
			((DistinguishedFolderIdType)findItemType.ParentFolderIds[0]).Id = DistinguishedFolderIdNameType.calendar;
			FindItemRequest request = new FindItemRequest(null, null, null, null, DateTimePrecisionType.Seconds, null, findItemType);
			FindItemResponse findItemResponse = client.FindItem(request);
			// Only the first response message is checked, and only its code and text go into the
			// exception.
			if (findItemResponse.FindItemResponse1.ResponseMessages.Items[0].ResponseClass != ResponseClassType.Success) {
				throw new Exception($"{findItemResponse.FindItemResponse1.ResponseMessages.Items[0].ResponseCode}: {findItemResponse.FindItemResponse1.ResponseMessages.Items[0].MessageText}");
			}
			// If RootFolder.Item is not an ArrayOfRealItemsType, this cast throws
			// InvalidCastException.
			ArrayOfRealItemsType arrayOfRealItemsType = (ArrayOfRealItemsType)((FindItemResponseMessageType)findItemResponse.FindItemResponse1.ResponseMessages.Items[0]).RootFolder.Item;
			// Cast is lazy, so an item that is not a CalendarItemType throws only when the caller
			// enumerates, after the client is already closed; null Items gives an empty array.
			return ((arrayOfRealItemsType.Items != null) ? arrayOfRealItemsType.Items.Cast<CalendarItemType>() : new CalendarItemType[0]);
		}
	}
}
