// Stand-in for the generated client of the Exchange web service (not served; the whole would outgrow
// its callers): only the members that the legacy calendar path touches. FindItem answers from the
// calendar file that the setting EWS_CALENDAR_FILE names, not over the network.
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.Text.Json;

namespace Exchange365WS;

/// <summary>
/// The binding and remote address are taken but never used here, whereas the generated WCF client
/// sends its calls to that endpoint over that binding.
/// </summary>
public class ExchangeServicePortTypeClient(Binding binding, EndpointAddress remoteAddress)
{
    public ClientCredentials ClientCredentials { get; } = new();

    /// <summary>
    /// The calendar items of the file that overlap the view's range; an error response when the
    /// credentials are not the file's.
    /// </summary>
    public FindItemResponse FindItem(FindItemRequest request)
    {
        var file = JsonSerializer.Deserialize<CalendarFile>(File.ReadAllText(Environment.GetEnvironmentVariable("EWS_CALENDAR_FILE")!),
            new JsonSerializerOptions { PropertyNameCaseInsensitive = true })!;
        ResponseMessageType message;
        if (ClientCredentials.UserName.UserName != file.UserName || ClientCredentials.UserName.Password != file.Password)
        {
            message = new ResponseMessageType
            {
                ResponseClass = ResponseClassType.Error,
                ResponseCode = "ErrorAccessDenied",
                MessageText = "The user name or password is not correct."
            };
        }
        else
        {
            // Only a calendar view is handled: any other view in the request makes this cast
            // throw, whereas the real client sends whatever view the request holds.
            var view = (CalendarViewType)request.FindItem.Item;
            var items = file.Items
                .Where(i => i.Start.ToUniversalTime() < view.EndDate.ToUniversalTime() && i.End.ToUniversalTime() > view.StartDate.ToUniversalTime())
                .Take(view.MaxEntriesReturnedSpecified ? view.MaxEntriesReturned : int.MaxValue)
                .Select(i => new CalendarItemType
                {
                    ItemId = new ItemIdType { Id = i.Id },
                    Subject = i.Subject,
                    Location = i.Location,
                    Categories = i.Categories,
                    Start = i.Start.ToUniversalTime(),
                    End = i.End.ToUniversalTime(),
                    IsAllDayEvent = i.IsAllDay
                })
                .ToArray<ItemType>();
            message = new FindItemResponseMessageType
            {
                ResponseClass = ResponseClassType.Success,
                ResponseCode = "NoError",
                RootFolder = new FindItemParentType { Item = new ArrayOfRealItemsType { Items = items.Length == 0 ? null : items } }
            };
        }
        return new FindItemResponse
        {
            FindItemResponse1 = new FindItemResponseType { ResponseMessages = new ArrayOfResponseMessagesType { Items = [message] } }
        };
    }

    private sealed class CalendarFile
    {
        public string UserName { get; set; } = "";
        public string Password { get; set; } = "";
        public List<CalendarFileItem> Items { get; set; } = new();
    }

    private sealed class CalendarFileItem
    {
        public string Id { get; set; } = "";
        public string Subject { get; set; } = "";
        public string? Location { get; set; }
        public string[]? Categories { get; set; }
        public DateTime Start { get; set; }
        public DateTime End { get; set; }
        public bool IsAllDay { get; set; }
    }
}

/// <summary>
/// Only findItem is kept; the other arguments, which the generated request carries as SOAP headers,
/// are dropped.
/// </summary>
public class FindItemRequest(object exchangeImpersonation, object mailboxCulture, object requestServerVersion, object timeZoneContext,
    DateTimePrecisionType dateTimePrecision, object managementRole, FindItemType findItem)
{
    public FindItemType FindItem { get; } = findItem;
}

public enum DateTimePrecisionType { Seconds }

public class FindItemType
{
    public object Item { get; set; }
    public BaseFolderIdType[] ParentFolderIds { get; set; }
    public ItemResponseShapeType ItemShape { get; set; }
    public ItemQueryTraversalType Traversal { get; set; }
}

public class CalendarViewType
{
    public DateTime StartDate { get; set; }
    public DateTime EndDate { get; set; }
    public int MaxEntriesReturned { get; set; }
    public bool MaxEntriesReturnedSpecified { get; set; }
}

public class BaseFolderIdType
{
}

public class DistinguishedFolderIdType : BaseFolderIdType
{
    public DistinguishedFolderIdNameType Id { get; set; }
}

public enum DistinguishedFolderIdNameType { calendar }

public class ItemResponseShapeType
{
    public DefaultShapeNamesType BaseShape { get; set; }
}

public enum DefaultShapeNamesType { AllProperties }

public enum ItemQueryTraversalType { Shallow }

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

public enum ResponseClassType { Success, Error }

public class ResponseMessageType
{
    public ResponseClassType ResponseClass { get; set; }
    public string ResponseCode { get; set; }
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
    public ItemType[]? Items { get; set; }
}

public class ItemIdType
{
    public string Id { get; set; }
}

public class ItemType
{
    public ItemIdType ItemId { get; set; }
    public string Subject { get; set; }
    public string[]? Categories { get; set; }
}

public class CalendarItemType : ItemType
{
    public DateTime Start { get; set; }
    public DateTime End { get; set; }
    public bool IsAllDayEvent { get; set; }
    public string? Location { get; set; }
}
