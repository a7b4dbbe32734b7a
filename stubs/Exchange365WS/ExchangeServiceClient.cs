// Plain stand-in for the generated client of the legacy calendar web service (namespace
// Exchange365WS), with only the types and members that LegacyApi/ExchangeCalendarService calls.
// FindItem calls no server: it answers from the calendar data file named by the environment
// variable EXCHANGE_WS_DATA (the local calendar server's format), with the default calendar's
// items in the calendar view's range, earliest first. The user name and password are not checked.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.Text.Json.Nodes;

namespace Exchange365WS
{
    public class ExchangeServicePortTypeClient
    {
        public ClientCredentials ClientCredentials { get; } = new ClientCredentials();

        /// <summary>
        /// The binding and the address are ignored here and no connection is made, unlike the
        /// generated client, which sends each call to that endpoint.
        /// </summary>
        public ExchangeServicePortTypeClient(Binding binding, EndpointAddress remoteAddress)
        {
        }

        /// <summary>There is no channel here, so closing or aborting the client lets go of nothing.</summary>
        public void Close()
        {
        }

        public void Abort()
        {
        }

        public FindItemResponse FindItem(FindItemRequest request)
        {
            var dataFile = Environment.GetEnvironmentVariable("EXCHANGE_WS_DATA");
            if (string.IsNullOrEmpty(dataFile) || !File.Exists(dataFile))
                throw new EndpointNotFoundException("The calendar web service cannot be reached: EXCHANGE_WS_DATA names no calendar data file.");
            var calendars = JsonNode.Parse(File.ReadAllText(dataFile))!["calendars"]!.AsArray();
            var calendar = calendars.FirstOrDefault(c => (bool?)c!["default"] == true) ?? calendars.FirstOrDefault();
            ResponseMessageType message;
            if (calendar == null)
            {
                message = new ResponseMessageType
                {
                    ResponseClass = ResponseClassType.Error, ResponseCode = ResponseCodeType.ErrorFolderNotFound, MessageText = "The calendar folder was not found."
                };
            }
            else
            {
                // The request's folder ids, item shape and traversal are not read here. The view's
                // range and its entry limit are the only inputs used.
                var view = (CalendarViewType)request.FindItem.Item;
                // Each item carries only the fields that ToCalendarItem sets, whatever base shape
                // the request asked for.
                var items = (calendar["events"]?.AsArray() ?? new JsonArray()).Select(e => ToCalendarItem(e!.AsObject()))
                    .Where(i => i.End > view.StartDate && i.Start < view.EndDate)
                    .OrderBy(i => i.Start)
                    .Take(view.MaxEntriesReturnedSpecified ? view.MaxEntriesReturned : int.MaxValue)
                    .ToArray();
                // As the service does, an empty view has no item array at all.
                message = new FindItemResponseMessageType
                {
                    ResponseClass = ResponseClassType.Success, ResponseCode = ResponseCodeType.NoError,
                    RootFolder = new FindItemParentType { Item = new ArrayOfRealItemsType { Items = items.Length == 0 ? null : items } }
                };
            }
            return new FindItemResponse
            {
                FindItemResponse1 = new FindItemResponseType { ResponseMessages = new ArrayOfResponseMessagesType { Items = new[] { message } } }
            };
        }

        /// <summary>The data file's times are clock times of this machine; a date is its midnight.</summary>
        private static CalendarItemType ToCalendarItem(JsonObject e) => new CalendarItemType
        {
            ItemId = new ItemIdType { Id = (string)e["id"] },
            Subject = (string)e["subject"],
            Location = (string)e["location"],
            Categories = e["categories"]?.AsArray().Select(c => (string)c).ToArray(),
            Start = DateTime.SpecifyKind(DateTime.Parse((string)e["start"]!, CultureInfo.InvariantCulture), DateTimeKind.Local),
            End = DateTime.SpecifyKind(DateTime.Parse((string)e["end"]!, CultureInfo.InvariantCulture), DateTimeKind.Local),
            IsAllDayEvent = (bool?)e["isAllDay"] ?? false
        };
    }

    public class FindItemRequest
    {
        public FindItemType FindItem { get; }

        /// <summary>The request's headers (impersonation, role, culture, version, time zone) are not used here.</summary>
        public FindItemRequest(object impersonation, object role, object culture, object serverVersion, DateTimePrecisionType dateTimePrecision, object timeZone, FindItemType findItem)
        {
            FindItem = findItem;
        }
    }

    public class FindItemType
    {
        public BaseFolderIdType[] ParentFolderIds { get; set; }
        public ItemResponseShapeType ItemShape { get; set; }
        public ItemQueryTraversalType Traversal { get; set; }
        public BasePagingType Item { get; set; }
    }

    public abstract class BaseFolderIdType
    {
    }

    public class DistinguishedFolderIdType : BaseFolderIdType
    {
        public DistinguishedFolderIdNameType Id { get; set; }
    }

    public enum DistinguishedFolderIdNameType
    {
        calendar
    }

    public class ItemResponseShapeType
    {
        public DefaultShapeNamesType BaseShape { get; set; }
    }

    public enum DefaultShapeNamesType
    {
        AllProperties
    }

    public enum ItemQueryTraversalType
    {
        Shallow
    }

    public enum DateTimePrecisionType
    {
        Seconds
    }

    public abstract class BasePagingType
    {
        public int MaxEntriesReturned { get; set; }
        public bool MaxEntriesReturnedSpecified { get; set; }
    }

    public class CalendarViewType : BasePagingType
    {
        public DateTime StartDate { get; set; }
        public DateTime EndDate { get; set; }
    }

    public class FindItemResponse
    {
        public FindItemResponseType FindItemResponse1 { get; set; }
    }

    public class FindItemResponseType
    {
        public ArrayOfResponseMessagesType ResponseMessages { get; set; }
    }

    public class ArrayOfResponseMessagesType
    {
        public ResponseMessageType[] Items { get; set; }
    }

    public enum ResponseClassType
    {
        Success,
        Error
    }

    public enum ResponseCodeType
    {
        NoError,
        ErrorFolderNotFound
    }

    public class ResponseMessageType
    {
        public ResponseClassType ResponseClass { get; set; }
        public ResponseCodeType ResponseCode { get; set; }
        public string MessageText { get; set; }
    }

    public class FindItemResponseMessageType : ResponseMessageType
    {
        public FindItemParentType RootFolder { get; set; }
    }

    public class FindItemParentType
    {
        public object Item { get; set; }
    }

    public class ArrayOfRealItemsType
    {
        public ItemType[] Items { get; set; }
    }

    public class ItemIdType
    {
        public string Id { get; set; }
    }

    public class ItemType
    {
        public ItemIdType ItemId { get; set; }
        public string Subject { get; set; }
        public string[] Categories { get; set; }
    }

    public class CalendarItemType : ItemType
    {
        public DateTime Start { get; set; }
        public DateTime End { get; set; }
        public bool IsAllDayEvent { get; set; }
        public string Location { get; set; }
    }
}
