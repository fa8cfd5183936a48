/*
 * Fetches calendar items for a date range from an Exchange Web Services SOAP endpoint.
 * GetCalendarItems builds an HTTPS binding with basic credentials and a calendar view capped at
 * 1000 entries, then passes both to GetItems. GetItems runs a shallow FindItem on the calendar
 * folder and reads only the first response message. A non-success result throws with that
 * message's code and text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using Exchange365WS;

namespace ClientPlugins.Timelines.ExchangeCalendar.LegacyApi {
    public class ExchangeCalendarService {
        public static IEnumerable<CalendarItemType> GetCalendarItems(string username, string password, DateTime from, DateTime to) {
            Uri uri = new Uri("https://outlook.office365.com/EWS/exchange.asmx");
            BasicHttpBinding basicHttpBinding = new BasicHttpBinding();
            // Transport mode sends the call over HTTPS, and the Basic credential type sends the
            // user name and password set below with the request.
            basicHttpBinding.Security.Mode = BasicHttpSecurityMode.Transport;
            basicHttpBinding.Security.Transport.ClientCredentialType = HttpClientCredentialType.Basic;
            EndpointAddress address = new EndpointAddress(uri);
            ExchangeServicePortTypeClient exchangeServicePortTypeClient = new ExchangeServicePortTypeClient(basicHttpBinding, address);
            exchangeServicePortTypeClient.ClientCredentials.UserName.UserName = username;
            exchangeServicePortTypeClient.ClientCredentials.UserName.Password = password;
            var calendarView = new CalendarViewType {StartDate = from, EndDate = to};
            // Without the Specified flag set to true, the serializer omits MaxEntriesReturned and
            // the 1000 cap is not sent.
            calendarView.MaxEntriesReturned = 1000;
            calendarView.MaxEntriesReturnedSpecified = true;
            return GetItems(exchangeServicePortTypeClient, calendarView);
        }

        private static IEnumerable<CalendarItemType> GetItems(ExchangeServicePortTypeClient client, CalendarViewType calendarView) {
            // Shallow traversal lists only the items directly in the calendar folder, and
            // AllProperties requests the full property set of each item.
            FindItemType tr = new FindItemType {
                Item = calendarView,
                ParentFolderIds = new BaseFolderIdType[] {
                    new DistinguishedFolderIdType { Id = DistinguishedFolderIdNameType.calendar }, 
                },
                ItemShape = new ItemResponseShapeType {
                    BaseShape = DefaultShapeNamesType.AllProperties
                },
                Traversal = ItemQueryTraversalType.Shallow
            };
            FindItemResponse findItemRespose = client.FindItem(new FindItemRequest(null, null, null, null, DateTimePrecisionType.Seconds, null, tr));
            bool flag = findItemRespose.FindItemResponse1.ResponseMessages.Items[0].ResponseClass == ResponseClassType.Success;
            if (!flag) {
                throw new Exception(string.Format("Failed to get events for the calendar from {0} to {1}.\nReason: {2} {3}", (object) calendarView.StartDate, (object) calendarView.EndDate, (object) findItemRespose.FindItemResponse1.ResponseMessages.Items[0].ResponseCode, (object) findItemRespose.FindItemResponse1.ResponseMessages.Items[0].MessageText));
            }

            // These casts assume a successful reply holds a find-item message whose root folder
            // carries a plain item array.
            var rawItemsType = (ArrayOfRealItemsType) ((FindItemResponseMessageType) findItemRespose.FindItemResponse1.ResponseMessages.Items[0]).RootFolder.Item;
            // A null Items array means the range is empty and yields an empty array. Otherwise the
            // cast is deferred until the caller enumerates the result.
            return rawItemsType.Items == null ? new CalendarItemType[0] : rawItemsType.Items.Cast<CalendarItemType>();
        }
    }
}
